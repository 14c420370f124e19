/*
 * Renders a sign-in card inside CenteredBox with a register link, a SocialLogin block and an
 * EditForm bound to loginViewModel. On submit, LoginUser sends the email and password as request
 * headers to auth/user/signin. A success status sets the after-login flag on DeviceState and moves
 * to the root page inside the running app. A failure sets invalidCredentials so the next render
 * shows an alert. After every render, OnAfterRenderAsync checks the cascaded authentication state
 * and sends an already signed-in user through the sign-out endpoint, which redirects back to this
 * page.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using NotesOnline.Client.Helper;
using NotesOnline.Client.Shared;
using NotesOnline.Client.State;
using NotesOnline.Shared.Auth;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace NotesOnline.Client.Pages
{
    [Route("/login")]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Set only when the server rejects a sign-in and never cleared here, so once the alert
        /// appears it stays for the lifetime of the component instance. It also decides whether the
        /// reset-link column keeps its text-right class.
        /// </summary>
        private bool invalidCredentials;

        /// <summary>
        /// The first argument of each builder call is a sequence number that Blazor's diffing uses
        /// to match frames between renders. Numbers inside the conditional alert are reserved even
        /// when that branch is skipped, so new content needs unused numbers rather than reuse of
        /// existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CenteredBox>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(box =>
            {
                box.AddMarkupContent(2, "\r\n    ");
                box.OpenElement(3, "div");
                box.AddAttribute(4, "class", "d-flex justify-content-between mb-4");
                box.AddMarkupContent(5, "\r\n        ");
                box.AddMarkupContent(6, "<h4 class=\"card-title\">Přihlášení</h4>\r\n        ");
                box.OpenComponent<NavLink>(7);
                box.AddAttribute(8, "href", "register");
                box.AddAttribute(9, "class", "btn btn-outline-primary");
                box.AddAttribute(10, "ChildContent", (RenderFragment)(registerLink => registerLink.AddContent(11, "Registrovat se")));
                box.CloseComponent();
                box.AddMarkupContent(12, "\r\n    ");
                box.CloseElement();
                box.AddMarkupContent(13, "\r\n    ");

                // Show is always true on this page, while Register drives the same component from
                // a route segment.
                box.OpenComponent<SocialLogin>(14);
                box.AddAttribute(15, "Show", true);
                box.CloseComponent();
                box.AddMarkupContent(16, "\r\n    <hr>\r\n    ");

                // OnSubmit, not OnValidSubmit, is wired, so LoginUser runs on every submit and no
                // model validation gates the request.
                box.OpenComponent<EditForm>(17);
                box.AddAttribute(18, "Model", loginViewModel);
                box.AddAttribute(19, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, LoginUser));
                box.AddAttribute(20, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.AddMarkupContent(21, "\r\n        ");
                    form.OpenElement(22, "div");
                    form.AddAttribute(23, "class", "form-group");
                    form.AddMarkupContent(24, "\r\n            ");
                    form.OpenElement(25, "input");
                    form.AddAttribute(26, "class", "form-control");
                    form.AddAttribute(27, "placeholder", "Email");
                    form.AddAttribute(28, "type", "email");
                    // Hand-written two-way binding: value is formatted from the model, the
                    // onchange binder writes the typed string back, and SetUpdatesAttributeName
                    // tells the renderer that the browser changes value itself.
                    form.AddAttribute(29, "value", BindConverter.FormatValue(loginViewModel.Email));
                    form.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => loginViewModel.Email = value, loginViewModel.Email));
                    form.SetUpdatesAttributeName("value");
                    form.CloseElement();
                    form.AddMarkupContent(31, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(32, "\r\n        ");

                    form.OpenElement(33, "div");
                    form.AddAttribute(34, "class", "form-group");
                    form.AddMarkupContent(35, "\r\n            ");
                    form.OpenElement(36, "input");
                    form.AddAttribute(37, "class", "form-control");
                    form.AddAttribute(38, "placeholder", "Heslo");
                    form.AddAttribute(39, "type", "password");
                    form.AddAttribute(40, "value", BindConverter.FormatValue(loginViewModel.Password));
                    form.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => loginViewModel.Password = value, loginViewModel.Password));
                    form.SetUpdatesAttributeName("value");
                    form.CloseElement();
                    form.AddMarkupContent(42, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(43, "\r\n        ");

                    form.OpenElement(44, "div");
                    form.AddAttribute(45, "class", "row");
                    form.AddMarkupContent(46, "\r\n            ");
                    form.AddMarkupContent(47, "<div class=\"col-md-6\">\r\n                <div class=\"form-group\">\r\n                    <button type=\"submit\" class=\"btn btn-primary btn-block\">Přihlásit se</button>\r\n                </div>\r\n            </div>\r\n");
                    // The alert sits in the same row as the submit and reset columns, and col-12
                    // makes it take the full row width between them.
                    if (invalidCredentials)
                    {
                        form.AddContent(48, "                ");
                        form.AddMarkupContent(49, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                    Neplatný email nebo heslo\r\n                </div>\r\n");
                    }
                    form.AddContent(50, "            ");
                    form.OpenElement(51, "div");
                    // With invalidCredentials false the class is "col-md-6 text-right"; with true
                    // it is "col-md-6 " and the reset link is no longer right-aligned.
                    form.AddAttribute(52, "class", "col-md-6 " + (invalidCredentials ? "" : "text-right"));
                    form.AddMarkupContent(53, "\r\n                ");
                    form.OpenComponent<NavLink>(54);
                    form.AddAttribute(55, "class", "small");
                    form.AddAttribute(56, "href", "resetpassword");
                    form.AddAttribute(57, "ChildContent", (RenderFragment)(resetLink => resetLink.AddMarkupContent(58, "Zapomenuté heslo?")));
                    form.CloseComponent();
                    form.AddMarkupContent(59, "\r\n            ");
                    form.CloseElement();
                    form.AddMarkupContent(60, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(61, "\r\n    ");
                }));
                box.CloseComponent();
                box.AddMarkupContent(62, "\r\n");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Supplied by an ancestor as a cascading value and awaited on each render to read the
        /// current user.
        /// </summary>
        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        /// <summary>
        /// firstRender is ignored, so the check repeats after every render, including the one
        /// triggered by a failed sign-in. For a signed-in user, SetNotesMigrated(false) is awaited
        /// before navigating so the flag is stored before the full page load leaves the app.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            var authState = await AuthenticationStateTask;

            if (authState.User.Identity.IsAuthenticated)
            {
                await deviceState.SetNotesMigrated(false);
                // forceLoad makes the browser request the server endpoint instead of using client
                // routing, and redirectUri=login brings the user back here after sign-out.
                navigationManager.NavigateTo("auth/user/signout?redirectUri=login", forceLoad: true);
            }
        }

        /// <summary>
        /// Builds a GET request carrying the credentials in the X-Email and X-Password headers,
        /// each passed through HeaderValue.FromText. Any non-success status counts as bad
        /// credentials. Blazor re-renders after the event callback completes, which is what makes
        /// the alert appear. Exceptions from SendAsync are not caught in this method.
        /// </summary>
        private async Task LoginUser()
        {
            var httpRequestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = navigationManager.ToAbsoluteUri("auth/user/signin"),
                Headers =
                    {
                        { "X-Email", HeaderValue.FromText(loginViewModel.Email) },
                        { "X-Password", HeaderValue.FromText(loginViewModel.Password) }
                    }
            };

            var response = await httpClient.SendAsync(httpRequestMessage);
            if (response.IsSuccessStatusCode)
            {
                // The flag is awaited before navigating, and NavigateTo without forceLoad keeps
                // the in-memory client state, including DeviceState.
                await deviceState.SetAfterLogin(true);
                navigationManager.NavigateTo("/", forceLoad: false);
            }
            else
            {
                invalidCredentials = true;
            }
        }

        [Inject] private DeviceState deviceState { get; set; }
        [Inject] private ILocalStorageService localStorage { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private HttpClient httpClient { get; set; }

        /// <summary>
        /// A single instance is shared by the EditForm and both input binders for the component's
        /// lifetime, so typed values survive re-renders.
        /// </summary>
        private LoginViewModel loginViewModel = new LoginViewModel();
    }
}
