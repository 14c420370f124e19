/*
 * A Blazor note editor that loads a note by id, by share key or as a blank page, mirrors the text
 * editor's HTML into Content and saves changes to the notes API. OnParametersSetAsync chooses the
 * load path, and PropagateNoteToEditorIfNeeded pushes the loaded note into the editor. A repeating
 * 150 ms timer polls the editor and compares SHA-1 hashes with the last synced values. On a change
 * it restarts a 400 ms save timer and a 1 s list-refresh timer. SaveNote compares against the last
 * saved hashes and calls CreateOrUpdateNote, which POSTs a note without an id and PUTs one with an
 * id. Title keyups restart their own 400 ms timer, which leads to the same create or update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NotesOnline.Client.Editor;
using NotesOnline.Client.Helper;
using NotesOnline.Client.State;
using NotesOnline.Shared.Formatters;
using NotesOnline.Shared.Notes;
using NotesOnline.Shared.Services;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace NotesOnline.Client.Shared
{
    public partial class NoteEditor : IDisposable
    {
        [Inject] private IJSRuntime jsRuntime { get; set; }
        [Inject] private AuthHttpClientHelper authHttpClient { get; set; }
        [Inject] private DeviceState deviceState { get; set; }
        [Inject] private ServerAuthenticationStateProvider authProvider { get; set; }
        [Inject] private HttpClient httpClient { get; set; }

        /// <summary>
        /// View model sent to and received from the server; a null Id means the note has not been
        /// created yet.
        /// </summary>
        private NoteDetailViewModel note = new NoteDetailViewModel();
        private bool largeView = false;
        /// <summary>
        /// Kept in step with the SavedChanges and UnsavedChanges script calls made next to each
        /// assignment.
        /// </summary>
        private bool noteSaved = true;
        public string Content { get; set; }
        public string Title { get; set; }
        private TextEditor Quill;
        /// <summary>
        /// Id of the note last pushed into the editor; a reload of the same id leaves in-progress
        /// edits in place.
        /// </summary>
        private string lastPropagatedNoteId;
        private bool sharedNote = false;
        private bool isEditKey = false;
        /// <summary>
        /// The saved hashes reflect what was last written to the server, while the synced hashes
        /// reflect what the polling timer last saw; a change is detected against the synced pair
        /// and a save is skipped against the saved pair.
        /// </summary>
        private string lastSavedContentHash;
        private string lastSavedTitleHash;
        private string lastSyncedTitleHash;
        private string lastSyncedContentHash;
        private Timer typingTimer;
        private Timer loadNotesTimer;
        private Timer copyNoteContentTimer;
        private Timer saveNoteTimer;
        /// <summary>
        /// Set while a POST is in flight so the typing timer and the save timer cannot both create
        /// the same note.
        /// </summary>
        private bool creatingNote;

        [Parameter] public string NoteId { get; set; }
        [Parameter] public EventCallback<string> NoteIdChanged { get; set; }

        [Parameter] public string NoteShareKey { get; set; }
        [Parameter] public EventCallback<string> NoteShareKeyChanged { get; set; }

        [Parameter] public Action CloseNoteNavigation { get; set; }
        [Parameter] public Func<Task> LoadNotes { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // One-shot; each title keyup restarts it, so it fires 400 ms after the last key.
            typingTimer = new Timer(400); // 400 millisecond typing interval
            typingTimer.Elapsed += TitleStoppedTyping;
            typingTimer.AutoReset = false;

            loadNotesTimer = new Timer(1000); // 1 second stop interval
            loadNotesTimer.Elapsed += RefreshNotes;
            loadNotesTimer.AutoReset = false;

            // The only repeating timer, and the only one started here; it runs for the component's
            // lifetime until Dispose.
            copyNoteContentTimer = new Timer(150); // 150 milisecond update interval
            copyNoteContentTimer.Elapsed += NoteContentSync;
            copyNoteContentTimer.AutoReset = true;
            copyNoteContentTimer.Start();

            // One-shot, restarted by NoteContentSync on each detected change, so a save runs 400
            // ms after the last edit.
            saveNoteTimer = new Timer(400); // 400 millisecond update interval
            saveNoteTimer.Elapsed += SaveNote;
            saveNoteTimer.AutoReset = false;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

        }

        protected override async Task OnParametersSetAsync()
        {
            // A NoteId takes precedence when both NoteId and NoteShareKey are set.
            if (!string.IsNullOrWhiteSpace(NoteId))
            {
                await LoadNoteByNoteId();
            }
            else if (!string.IsNullOrWhiteSpace(NoteShareKey))
            {
                try
                {
                    await LoadNoteByShareKey();
                }
                catch
                {
                    // Any failure while loading a shared note clears the editor state and hands
                    // navigation back to the parent.
                    Console.WriteLine("ex");
                    await NavigateAway();
                }
            }
            else
            {
                await LoadEmptyEditor();
            }

            StateHasChanged();
        }

        private async Task LoadEmptyEditor()
        {
            // The editor reference is still null before the first render, so it is skipped then.
            if (Quill != null)
            {
                await Quill.LoadHTMLContent("");
            }

            Console.WriteLine("Loading empty editor");
            Title = null;
            Content = null;
            note = new NoteDetailViewModel();
            sharedNote = false;
        }

        private async Task LoadNoteByNoteId()
        {
            Console.WriteLine($"Loading note content");
            note = await authHttpClient.AuthGetJsonAsync<NoteDetailViewModel>($"/api/notes/{NoteId}");

            PropagateNoteToEditorIfNeeded();

            sharedNote = false;
        }

        private async Task LoadNoteByShareKey()
        {
            note = await authHttpClient.AuthGetJsonAsync<NoteDetailViewModel>($"/api/notes/{NoteShareKey}");

            PropagateNoteToEditorIfNeeded();

            // Uses the plain client rather than the authenticated helper to ask whether the key
            // allows editing; UpdateNote only PUTs through a share key when this is true.
            isEditKey = await httpClient.GetFromJsonAsync<bool>($"/api/notes/checkeditkey/{NoteShareKey}");
            sharedNote = true;
        }

        private void TitleTypingKeyUp(KeyboardEventArgs e)
        {
            // Stop followed by Start restarts the countdown, which debounces the keystrokes.
            typingTimer.Stop();
            typingTimer.Start();

            loadNotesTimer.Stop();
            loadNotesTimer.Start();

            // With no visible text in the body the note always counts as unsaved. Otherwise the
            // hashes are compared with the last save, so typing a character and deleting it again
            // shows the note as saved.
            if (string.IsNullOrWhiteSpace(HtmlFormatter.RemoveHtmlTags(Content)))
            {
                noteSaved = false;
                // The keyup handler is synchronous, so the script call is queued through
                // InvokeAsync without awaiting it.
                InvokeAsync(async () => await jsRuntime.InvokeVoidAsync("UnsavedChanges"));
            }
            else
            {
                if (Title == null)
                {
                    var contentHash = HashService.GetSHA1Hash(Content);
                    if (lastSavedContentHash == contentHash)
                    {
                        noteSaved = true;
                        InvokeAsync(async () => await jsRuntime.InvokeVoidAsync("SavedChanges"));
                    }
                    else
                    {
                        noteSaved = false;
                        InvokeAsync(async () => await jsRuntime.InvokeVoidAsync("UnsavedChanges"));
                    }
                }
                else
                {
                    var contentHash = HashService.GetSHA1Hash(Content);
                    var titleHash = HashService.GetSHA1Hash(Title);
                    if (lastSavedContentHash == contentHash && lastSavedTitleHash == titleHash)
                    {
                        noteSaved = true;
                        InvokeAsync(async () => await jsRuntime.InvokeVoidAsync("SavedChanges"));
                    }
                    else
                    {
                        noteSaved = false;
                        InvokeAsync(async () => await jsRuntime.InvokeVoidAsync("UnsavedChanges"));
                    }
                }
            }
        }

        private void TitleStoppedTyping(object source, ElapsedEventArgs e)
        {
            // A note without an id is only created once its body has visible text, so a title on
            // its own creates nothing; the list is then reloaded to show the new note.
            if (note.Id == null)
            {
                if (!string.IsNullOrWhiteSpace(HtmlFormatter.RemoveHtmlTags(Content)))
                {
                    InvokeAsync(async () =>
                    {
                        await CreateNote();
                        await LoadNotes.Invoke();
                    });
                }
            }
            else
            {
                InvokeAsync(async () => await UpdateNote());
            }
        }

        private void RefreshNotes(object source, ElapsedEventArgs e)
        {
            // The list is only refreshed while a note id is set.
            if (NoteId != null)
            {
                InvokeAsync(async () =>
                {
                    await LoadNotes.Invoke();
                });
            }
        }

        /// <summary>
        /// CloseNote passes true because it clears and re-renders the state itself right after
        /// saving.
        /// </summary>
        private async Task UpdateNote(bool supressStateChange = false)
        {
            Console.WriteLine("Updating note");
            note.Title = Title;
            note.Content = Content;

            if (sharedNote)
            {
                // A view key is refused by the server, and its editor is read-only: nothing to save.
                if (isEditKey)
                {
                    await authHttpClient.AuthPutJsonAsync<NoteDetailViewModel>($"/api/notes/{NoteShareKey}", note);
                }
            }
            else
            {
                // An owned note is addressed by its id, whereas a shared note is addressed by its
                // share key.
                await authHttpClient.AuthPutJsonAsync<NoteDetailViewModel>($"/api/notes/{note.Id}", note);
            }

            noteSaved = true;
            await jsRuntime.InvokeVoidAsync("SavedChanges");

            if (!supressStateChange)
            {
                StateHasChanged();
            }

            // Records what was just written so SaveNote and TitleTypingKeyUp can detect that
            // nothing changed; a null title keeps the previous title hash.
            lastSavedContentHash = HashService.GetSHA1Hash(note.Content);

            if (note.Title != null)
            {
                lastSavedTitleHash = HashService.GetSHA1Hash(note.Title);
            }
        }

        private async Task CreateNote()
        {
            // A second caller returns here while the first POST is pending, so it continues to its
            // LoadNotes call without posting again.
            if (creatingNote)
            {
                return;
            }

            Console.WriteLine("Creating note");
            creatingNote = true;
            note.Title = Title;
            note.Content = Content;

            try
            {
                var response = await authHttpClient.AuthPostAsync("/api/notes", new StringContent(JsonConvert.SerializeObject(note), Encoding.UTF8, "application/json"));
                // A non-success status throws out to the caller, and the finally block clears
                // creatingNote so a later tick can retry.
                response.EnsureSuccessStatusCode();
                var noteDetailViewModel = JsonConvert.DeserializeObject<NoteDetailViewModel>(await response.Content.ReadAsStringAsync());

                note.Id = noteDetailViewModel.Id;
                NoteId = noteDetailViewModel.Id;

                // This makes the reload triggered by NoteIdChanged find a matching id, so it keeps
                // the editor's current content.
                lastPropagatedNoteId = note.Id;
            
                await NoteIdChanged.InvokeAsync(NoteId);

                lastSavedContentHash = HashService.GetSHA1Hash(note.Content);

                if (!string.IsNullOrWhiteSpace(note.Title))
                {
                    lastSavedTitleHash = HashService.GetSHA1Hash(note.Title);
                }

                await jsRuntime.InvokeVoidAsync("SavedChanges");

                noteSaved = true;
            }
            finally
            {
                creatingNote = false;
            }
        }

        private void PropagateNoteToEditorIfNeeded()
        {
            // The note is pushed when the editor shows nothing (no visible text and a null title)
            // or when a different note arrives. For example, switching from note A to note B
            // replaces the editor contents, while reloading A mid-typing leaves them.
            if ((string.IsNullOrWhiteSpace(HtmlFormatter.RemoveHtmlTags(Content)) && Title == null) || lastPropagatedNoteId != note.Id)
            {
                Content = note.Content;
                Title = note.Title;

                lastPropagatedNoteId = note.Id;

                // The synced hashes are set after loading so the next poll does not treat the
                // loaded content as a user edit and start a save.
                InvokeAsync(async () =>
                {
                    await Quill.LoadHTMLContent(Content);

                    lastSyncedContentHash = HashService.GetSHA1Hash(Content);
                    lastSyncedTitleHash = HashService.GetSHA1Hash(Title);
                });
            }
        }

        private void NoteContentSync(object source, ElapsedEventArgs e)
        {
            // Runs the editor interop off the timer callback; each tick reads the editor's current
            // HTML.
            Task.Run(async () =>
            {
                Content = await Quill.GetHTML();
                // With an empty title only the body is compared and the title hash is left as it
                // was; otherwise a change in either one counts.
                if (string.IsNullOrWhiteSpace(Title))
                {
                    if (lastSyncedContentHash != HashService.GetSHA1Hash(Content))
                    {
                        noteSaved = false;

                        Console.WriteLine("Setting content hash");
                        // Storing the new hash stops the same content from being reported again on
                        // the next 150 ms tick.
                        lastSyncedContentHash = HashService.GetSHA1Hash(Content);

                        await jsRuntime.InvokeVoidAsync("UnsavedChanges");
                        
                        saveNoteTimer.Stop();
                        saveNoteTimer.Start();

                        ResetLoadNotesTimer();

                        StateHasChanged();
                    }
                }
                else
                {
                    if (lastSyncedContentHash != HashService.GetSHA1Hash(Content) || lastSyncedTitleHash != HashService.GetSHA1Hash(Title))
                    {
                        noteSaved = false;

                        lastSyncedContentHash = HashService.GetSHA1Hash(Content);
                        lastSyncedTitleHash = HashService.GetSHA1Hash(Title);

                        await jsRuntime.InvokeVoidAsync("UnsavedChanges");

                        saveNoteTimer.Stop();
                        saveNoteTimer.Start();

                        ResetLoadNotesTimer();

                        StateHasChanged();
                    }
                }
            });
        }

        private void SaveNote(object source, ElapsedEventArgs e)
        {
            Task.Run(async () =>
            {
                // The editor is read again so the save uses its latest HTML rather than the last
                // polled copy.
                Content = await Quill.GetHTML();
                // Compared against the saved hashes, so a change that was typed and then reverted
                // triggers no request.
                if (string.IsNullOrWhiteSpace(Title))
                {
                    if (lastSavedContentHash != HashService.GetSHA1Hash(Content))
                    {
                        await CreateOrUpdateNote();
                    }
                }
                else
                {
                    if (lastSavedContentHash != HashService.GetSHA1Hash(Content) || lastSavedTitleHash != HashService.GetSHA1Hash(Title))
                    {
                        await CreateOrUpdateNote();
                    }
                }

                // This runs whether or not a request was needed, so the indicator returns to saved
                // after every save tick.
                noteSaved = true;
                await jsRuntime.InvokeVoidAsync("SavedChanges");

                StateHasChanged();
            });
        }

        private void ResetLoadNotesTimer()
        {
            loadNotesTimer.Stop();
            loadNotesTimer.Start();
        }

        private async Task CreateOrUpdateNote()
        {
            // Without an id and without visible body text there is nothing to create, and the call
            // returns early.
            if (note.Id == null)
            {
                if (string.IsNullOrWhiteSpace(HtmlFormatter.RemoveHtmlTags(Content)))
                {
                    return;
                }
                else
                {
                    await CreateNote();
                    await LoadNotes.Invoke();
                }
            }
            else
            {
                await UpdateNote();
            }
        }

        private async Task CloseNote()
        {
            // Saves before clearing anything, and suppresses the re-render because the state is
            // reset just below.
            await UpdateNote(true);

            await Quill.LoadHTMLContent("");
            Console.WriteLine("Cleaned editor");

            this.NoteId = null;
            Content = null;
            Title = null;
            note = new NoteDetailViewModel();

            isEditKey = false;
            sharedNote = false;
            NoteShareKey = null;

            // The hashes are cleared so the next note's change detection does not compare against
            // this note.
            lastSavedContentHash = null;
            lastSavedTitleHash = null;
            lastSyncedContentHash = null;
            lastSyncedTitleHash = null;

            // Stopped so a pending list refresh does not fire after the editor has closed.
            loadNotesTimer.Stop();

            // Reports the null id and share key back through two-way binding before the parent's
            // navigation callback runs.
            await NoteIdChanged.InvokeAsync(NoteId);
            await NoteShareKeyChanged.InvokeAsync(NoteShareKey);

            Console.WriteLine("Navigating away");
            CloseNoteNavigation();
        }

        private async Task NavigateAway()
        {
            // Performs the same reset as CloseNote, but skips the save and leaves the editor's
            // HTML as it is.
            this.NoteId = null;
            Content = null;
            Title = null;
            note = new NoteDetailViewModel();

            isEditKey = false;
            sharedNote = false;
            NoteShareKey = null;

            lastSavedContentHash = null;
            lastSavedTitleHash = null;
            lastSyncedContentHash = null;
            lastSyncedTitleHash = null;

            loadNotesTimer.Stop();

            await NoteIdChanged.InvokeAsync(NoteId);
            await NoteShareKeyChanged.InvokeAsync(NoteShareKey);

            Console.WriteLine("Navigating away");
            CloseNoteNavigation();
        }

        private void ChangeLargeView()
        {
            this.largeView = !this.largeView;
            StateHasChanged();
        }

        public void Dispose()
        {
            // Releases all four timers, including the repeating content-polling timer.
            typingTimer.Dispose();
            loadNotesTimer.Dispose();
            copyNoteContentTimer.Dispose();
            saveNoteTimer.Dispose();
        }
    }
}
