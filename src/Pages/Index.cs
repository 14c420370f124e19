/*
 * Renders the notes home page as a hand-built render tree: a navbar, an intro for anonymous users,
 * a NoteEditor bound two-way to NoteId and ShareKey, and, unless a share key is in the route, a
 * searchable note list with a sign-up invitation, then feature markup, an undo snackbar and a
 * footer. The list is fetched by LoadNotes on init, after a 150 ms pause in typing, after undo, on
 * close and after a post-login note migration. A counter lets only the newest request's result
 * replace the list. List items report deletes through ShowSnackbar, which starts a 3.5 s auto-hide
 * timer and remembers the id for UndoDelete. Both timers are created in OnInitializedAsync and
 * released in Dispose.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using NotesOnline.Client.Helper;
using NotesOnline.Client.Shared;
using NotesOnline.Client.State;
using NotesOnline.Shared.Notes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Timers;

namespace NotesOnline.Client.Pages
{
    /// <summary>
    /// "/" sets neither parameter, "/{noteId}" fills NoteId, and "/s/{shareKey}" fills ShareKey; a
    /// non-null ShareKey hides the list, search and invitation sections.
    /// </summary>
    [Route("/")]
    [Route("/{noteId}")]
    [Route("/s/{shareKey}")]
    public class Index : ComponentBase, IDisposable
    {

        [Inject]
        private AuthHttpClientHelper authHttpClient { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private ServerAuthenticationStateProvider authProvider { get; set; }

        [Inject]
        private DeviceState deviceState { get; set; }

        [Inject]
        private ILocalStorageService localStorage { get; set; }

        [Inject]
        private HttpClient httpClient { get; set; }

        /// <summary>
        /// The list being shown; LoadNotes replaces it whole, and only with the result of the
        /// newest request.
        /// </summary>
        private List<NoteListViewModel> notes = new List<NoteListViewModel>();
        /// <summary>
        /// Kept current by the input's oninput binder, so the debounced LoadNotes reads the latest
        /// text; null is sent as an empty search.
        /// </summary>
        private string searchContent;
        private bool showSnackbar = false;
        /// <summary>
        /// Set by ShowSnackbar from a list item's delete; only the most recent id is kept, and
        /// UndoDelete reads it.
        /// </summary>
        private string lastDeletedId = null;
        private Timer snackBarTimer;
        private Timer searchTypingTimer;
        /// <summary>
        /// Incremented at the start of every LoadNotes call, so a response can tell whether a newer
        /// request began while it was in flight.
        /// </summary>
        private int lastSearchNumber = 0;

        [Parameter]
        public string NoteId { get; set; }
        [Parameter]
        public string ShareKey { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so the diff can match frames between renders; the
        /// snackbar's two branches use separate ranges (53–60 and 61–69).
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "header");
            builder.OpenComponent<Navbar>(1);
            // The navbar's home action runs CloseNote, which clears the open note and returns to
            // "/".
            builder.AddAttribute(2, "NavigateToHomePage", new Action(CloseNote));
            builder.AddAttribute(3, "ForceFixedNavbar", ShareKey != null);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(4, "main");
            builder.AddAttribute(5, "role", "main");
            if (ShareKey == null)
            {
                builder.OpenComponent<AuthorizeView>(6);
                // The intro appears only through AuthorizeView's NotAuthorized slot, so signed-in
                // users never see it; the authentication context is ignored.
                builder.AddAttribute(7, "NotAuthorized", new RenderFragment<AuthenticationState>(context => RenderHomeIntro));
                builder.CloseComponent();
            }

            builder.OpenComponent<NoteEditor>(8);
            // The editor gets LoadNotes so it can refresh the list, and the Changed callbacks
            // write its new id or share key back into this page's parameters.
            builder.AddAttribute(9, "LoadNotes", new Func<Task>(LoadNotes));
            builder.AddAttribute(10, "CloseNoteNavigation", new Action(CloseNote));
            builder.AddAttribute(11, "NoteId", NoteId);
            builder.AddAttribute(12, "NoteIdChanged", EventCallback.Factory.Create<string>(this, value => { NoteId = value; }));
            builder.AddAttribute(13, "NoteShareKey", ShareKey);
            builder.AddAttribute(14, "NoteShareKeyChanged", EventCallback.Factory.Create<string>(this, value => { ShareKey = value; }));
            builder.CloseComponent();

            // Sections from here to the invitation appear only without a share key, so someone
            // opening a shared link sees just the editor.
            if (ShareKey == null)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "bg-light note-list-container");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "container");
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "row");
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "col-lg-6 offset-lg-3 col-md-8 offset-md-2");
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "bg-light text-center overflow-hidden");

                builder.OpenComponent<AuthorizeView>(25);
                builder.AddAttribute(26, "NotAuthorized", new RenderFragment<AuthenticationState>(context => RenderDeviceOnlyNotice));
                builder.CloseComponent();

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "input-group mt-4 mb-3");
                builder.AddMarkupContent(29,
                    "<div class=\"input-group-prepend\">" +
                    "<span class=\"input-group-text\" id=\"basic-addon1\"><span class=\"oi oi-magnifying-glass\"></span></span>" +
                    "</div>");
                builder.OpenElement(30, "input");
                // Each keyup restarts the debounce timer; the search itself runs later from
                // SearchStoppedTyping.
                builder.AddAttribute(31, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchTypingKeyUp));
                builder.AddAttribute(32, "type", "text");
                builder.AddAttribute(33, "class", "form-control shadow-sm");
                builder.AddAttribute(34, "placeholder", "Hledat v poznámkách");
                builder.AddAttribute(35, "aria-label", "Username");
                builder.AddAttribute(36, "aria-describedby", "basic-addon1");
                // Together with the oninput binder and SetUpdatesAttributeName, this hand-writes a
                // binding that updates on every keystroke instead of on change.
                builder.AddAttribute(37, "value", BindConverter.FormatValue(searchContent));
                builder.AddAttribute(38, "oninput", EventCallback.Factory.CreateBinder(this, value => { searchContent = value; }, searchContent));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "list-group text-left mb-4 shadow-sm");
                // An empty list shows a "no notes" placeholder row instead of nothing.
                if (!notes.Any())
                {
                    builder.AddMarkupContent(41,
                        "<div class=\"list-group-item list-group-item-action note-list-item\">" +
                        "<div class=\"d-flex w-100 justify-content-between\"></div>" +
                        "<p class=\"mb-1\"><i>Žádné poznámky</i></p>" +
                        "</div>");
                }
                foreach (var note in notes)
                {
                    // Each item gets callbacks to reload, select, clear or report a delete;
                    // IsSelected marks the item whose Id equals the current NoteId.
                    builder.OpenComponent<NoteListItem>(42);
                    builder.AddAttribute(43, "NoteListViewModel", note);
                    builder.AddAttribute(44, "ReloadNotes", new Func<Task>(LoadNotes));
                    builder.AddAttribute(45, "SetNoteId", new Action<string>(SetNoteId));
                    builder.AddAttribute(46, "AfterDeleteCheck", new Func<Task>(CloseCurrentNoteIfDeleted));
                    builder.AddAttribute(47, "ShowSnackbar", new Action<string>(ShowSnackbar));
                    builder.AddAttribute(48, "IsSelected", note.Id == NoteId);
                    builder.AddAttribute(49, "ClearNote", new Action(ClearNote));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The account invitation, like the intro, is shown only to users who are not
                // signed in.
                builder.OpenComponent<AuthorizeView>(50);
                builder.AddAttribute(51, "NotAuthorized", new RenderFragment<AuthenticationState>(context => RenderAccountInvitation));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(52,
                "<div class=\"bg-dark pt-4 pb-1\">" +
                "<div class=\"container\">" +
                "<div class=\"row text-center text-white\">" +
                "<div class=\"col-lg-4\">" +
                "<img src=\"img/geo_white.png\" alt=\"Generic placeholder image\" class=\"footer-img\">" +
                "<h2>Přístup kdekoliv</h2>" +
                "<p>Doma, v práci, ve škole či na cestách. Snadné vytváření poznámek, které jsou vždy po ruce odkudkoliv.</p>" +
                "</div>" +
                "<div class=\"col-lg-4\">" +
                "<img src=\"img/search.png\" alt=\"Generic placeholder image\" class=\"footer-img\">" +
                "<h2>Vyhledávání v obsahu</h2>" +
                "<p>V poznámkách se nikdy neztratíte. Díky nejmodernějšímu textovému vyhledávání naleznete i roky staré informace během okamžiku. Optimalizováno pro češtinu i slovenštinu.</p>" +
                "</div>" +
                "<div class=\"col-lg-4\">" +
                "<img src=\"img/share.png\" alt=\"Generic placeholder image\" class=\"footer-img\">" +
                "<h2>Sdílení pomocí URL</h2>" +
                "<p>Nákupní seznam či tajná informace? Snadné sdílení poznámek s libovolným počtem lidí pomocí bezpečného odkazu na vlastní URL adrese.</p>" +
                "</div>" +
                "</div>" +
                "</div>" +
                "</div>");
            builder.CloseElement();

            // The snackbar element is rendered in both states; only the snackbar-hidden class
            // differs, so hiding it keeps the same markup in the DOM.
            if (showSnackbar)
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "id", "snackbar");
                builder.AddContent(55, "Poznámka smazána.");
                builder.OpenElement(56, "button");
                builder.AddAttribute(57, "type", "button");
                // The undo button is wired the same way in both branches, so it works whenever it
                // can be clicked.
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(UndoDelete)));
                builder.AddAttribute(59, "class", "btn btn-dark undo-button");
                builder.AddContent(60, "Vrátit");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "id", "snackbar");
                builder.AddAttribute(63, "class", "snackbar-hidden");
                builder.AddContent(64, "Poznámka smazána.");
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(UndoDelete)));
                builder.AddAttribute(68, "class", "btn btn-dark undo-button");
                builder.AddContent(69, "Vrátit");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenComponent<Footer>(70);
            builder.CloseComponent();
        }

        /// <summary>
        /// Content for the first NotAuthorized slot.
        /// </summary>
        private void RenderHomeIntro(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HomeIntro>(0);
            builder.CloseComponent();
        }

        /// <summary>
        /// Tells anonymous users their notes belong to this device and links to the login page.
        /// </summary>
        private void RenderDeviceOnlyNotice(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mt-3");
            builder.AddMarkupContent(2, "<span class=\"oi oi-monitor device-icon\"></span>");
            builder.AddMarkupContent(3, "<h2 class=\"display-6\">Na tomto zařízení</h2>");
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "lead");
            builder.AddContent(6, "Pro přístup kdekoliv ");
            builder.OpenComponent<NavLink>(7);
            builder.AddAttribute(8, "href", "login");
            // Link text is passed as a ChildContent fragment because NavLink renders its content
            // from that parameter.
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(0, "se přihlašte")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Anonymous-only block with links to registration and login.
        /// </summary>
        private void RenderAccountInvitation(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "bg-white pt-4 pb-4 conversion");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "container");
            builder.AddMarkupContent(4,
                "<div class=\"row pb-3\">" +
                "<div class=\"col-12 text-center\">" +
                "<h2 class=\"featurette-heading\">Moje poznámky, <span class=\"text-muted\">vždy po ruce.</span></h2>" +
                "</div>" +
                "</div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row text-center text-white");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-12");
            builder.OpenElement(9, "span");

            builder.OpenComponent<NavLink>(10);
            builder.AddAttribute(11, "class", "btn btn-primary btn-lg mx-3 shadow");
            // Registration is opened through the "register/true" route.
            builder.AddAttribute(12, "href", "register/true");
            builder.AddAttribute(13, "role", "button");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(0, "Vytvořit účet")));
            builder.CloseComponent();

            builder.OpenComponent<NavLink>(15);
            builder.AddAttribute(16, "class", "btn btn-secondary btn-lg mx-3 shadow");
            builder.AddAttribute(17, "href", "login");
            builder.AddAttribute(18, "role", "button");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddContent(0, "Přihlásit se")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// AutoReset is false so each timer fires once per Start, which both the debounce and the
        /// snackbar auto-hide rely on; Elapsed runs on a thread-pool thread, not the renderer's.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            snackBarTimer = new Timer(3500);
            snackBarTimer.Elapsed += SnackbarTimeElapsed;
            snackBarTimer.AutoReset = false;
            searchTypingTimer = new Timer(150);
            searchTypingTimer.Elapsed += SearchStoppedTyping;
            searchTypingTimer.AutoReset = false;
            await LoadNotes();
        }

        /// <summary>
        /// On the first render it re-announces authentication state so AuthorizeView sections
        /// re-evaluate; on every render it checks the device's after-login flag.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if(firstRender)
            {
                authProvider.NotifyAuthenticationStateChanged();
            }

            bool afterLogin = await deviceState.GetAfterLogin();
            if (afterLogin)
            {
                // The flag is cleared before any network call, so the migration check runs at most
                // once per login even if later steps fail.
                await deviceState.SetAfterLogin(false);

                Console.WriteLine("Checking migration");
                bool notesMigrated = await deviceState.GetNotesMigrated();
                // Migration is needed only when this device's notes have not yet been moved and
                // the user is actually authenticated.
                bool actionNeeded = !notesMigrated;

                if (actionNeeded)
                {
                    actionNeeded = (await authProvider.GetAuthenticationStateAsync()).User.Identity.IsAuthenticated;
                }
                if (actionNeeded)
                {
                    string deviceId = await deviceState.GetDeviceId();
                    // The user id comes from the NameIdentifier claim and is null when the claim
                    // is missing.
                    string userId = (await authProvider.GetAuthenticationStateAsync()).User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;

                    // Asks the server to move notes stored under this device id to the user's
                    // account.
                    var moveResponse = await httpClient.PostAsJsonAsync("/api/notes/move", new MoveNotesViewModel()
                    {
                        DeviceId = deviceId,
                        UserId = userId
                    });

                    // Only a success status marks the device as migrated; after a failure the flag
                    // stays false, so the move is tried again after the next login.
                    if (moveResponse.IsSuccessStatusCode)
                    {
                        await deviceState.SetNotesMigrated(true);
                    }
                    // Reloads whether or not the move succeeded, so the list reflects the server's
                    // current state.
                    await LoadNotes();
                }
            }
        }

        /// <summary>
        /// Declared async without any await, so it runs synchronously and re-renders whenever route
        /// parameters change.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            StateHasChanged();
        }

        /// <summary>
        /// Debounce: keys at 0, 100 and 200 ms each restart the 150 ms timer, so one search fires
        /// at about 350 ms.
        /// </summary>
        private void SearchTypingKeyUp(KeyboardEventArgs e)
        {
            searchTypingTimer.Stop();
            searchTypingTimer.Start();
        }

        /// <summary>
        /// The timer fires off the renderer's context, so the reload is marshalled through
        /// InvokeAsync and not awaited.
        /// </summary>
        private void SearchStoppedTyping(Object source, ElapsedEventArgs e)
        {
            InvokeAsync(async () =>
            {
                await LoadNotes();
            });
        }

        /// <summary>
        /// Example: call A takes number 5 and call B takes 6; if A's response arrives after B
        /// started, 6 ≠ 5 and A's result is dropped.
        /// </summary>
        private async Task LoadNotes()
        {
            Console.WriteLine("Loading list of notes, searchContent: " + searchContent);
            lastSearchNumber++;
            int lastSearchNumberBeforeStart = lastSearchNumber;
            // The search text is URI-escaped, so spaces and symbols cannot break the query string.
            var result = await authHttpClient.AuthGetJsonAsync<List<NoteListViewModel>>($"/api/notes?searchContent={Uri.EscapeDataString(searchContent ?? string.Empty)}");

            if (lastSearchNumber == lastSearchNumberBeforeStart)
            {
                notes = result;
                StateHasChanged();
            }

        }

        /// <summary>
        /// Reloads the list after a list item's delete check; the extra StateHasChanged re-renders
        /// even when LoadNotes dropped its result.
        /// </summary>
        private async Task CloseCurrentNoteIfDeleted()
        {
            await LoadNotes();
            StateHasChanged();
        }

        /// <summary>
        /// Unlike CloseNote, this only clears both parameters, with no reload, re-render or
        /// navigation.
        /// </summary>
        private void ClearNote()
        {
            NoteId = null;
            ShareKey = null;
        }

        /// <summary>
        /// Clears the open note, schedules a reload without waiting for it, re-renders, then
        /// navigates to "/" so the URL no longer names a note or share key.
        /// </summary>
        private void CloseNote()
        {
            NoteId = null;
            ShareKey = null;
            InvokeAsync(async () =>
            {
                await LoadNotes();
            });
            StateHasChanged();
            navigationManager.NavigateTo("/");
        }
        /// <summary>
        /// Runs on the timer's thread once 3500 ms pass without another delete.
        /// </summary>
        private void SnackbarTimeElapsed(Object source, ElapsedEventArgs e)
        {
            HideSnackbar();
        }
        /// <summary>
        /// Restarting the timer means a second delete within 3.5 s extends the display, and the
        /// undo then applies only to that latest id.
        /// </summary>
        public void ShowSnackbar(string id)
        {
            showSnackbar = true;
            StateHasChanged();
            snackBarTimer.Stop();
            snackBarTimer.Start();
            lastDeletedId = id;
        }
        public void HideSnackbar()
        {
            showSnackbar = false;
            StateHasChanged();
        }
        /// <summary>
        /// Does nothing if no delete was reported; otherwise it sends a PUT with no body to the
        /// note's removettl endpoint, hides the snackbar and reloads the list.
        /// </summary>
        private async Task UndoDelete()
        {
            if (lastDeletedId == null)
                return;

            await authHttpClient.AuthPutJsonAsync<object>($"/api/notes/{lastDeletedId}/removettl", null);
            showSnackbar = false;
            await LoadNotes();
            StateHasChanged();
        }

        /// <summary>
        /// Selecting a list item sets NoteId and re-renders so the editor and IsSelected flags
        /// follow; the URL is not changed.
        /// </summary>
        private void SetNoteId(string id)
        {
            NoteId = id;
            Console.WriteLine("realoading state, noteid: " + NoteId);
            StateHasChanged();
        }

        /// <summary>
        /// Disposing both timers stops their Elapsed callbacks from reaching a removed component.
        /// </summary>
        public void Dispose()
        {
            snackBarTimer.Dispose();
            searchTypingTimer.Dispose();
        }
    }
}
