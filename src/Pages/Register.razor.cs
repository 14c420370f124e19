/*
 * Renders a registration card with an optional SocialLogin block, plus email, password and
 * repeat-password fields. RegisterUser first compares the repeat field with the password locally
 * and, on a mismatch, only sets passwordMismatch without sending anything. Otherwise it sends the
 * credentials as headers to auth/user/register. A success status sets the after-login flag and
 * navigates to the root page, a non-success status sets invalidCredentials, and exceptions are
 * written to the console. As on the login page, a user who is already signed in is sent through
 * the sign-out endpoint after each render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using NotesOnline.Client.Helper;
using NotesOnline.Client.Shared;
using NotesOnline.Client.State;
using NotesOnline.Shared.Auth;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace NotesOnline.Client.Pages
{
    /// <summary>
    /// /register leaves ShowSocial at false. /register/true or /register/false sets it through the
    /// bool route constraint, and any other segment does not match this route.
    /// </summary>
    [Route("/register")]
    [Route("/register/{showSocial:bool}")]
    public class Register : ComponentBase
    {
        /// <summary>
        /// Holds the repeat-password field. It is kept outside the view model, so it is only
        /// compared on the client and never sent.
        /// </summary>
        private string passwordValidation;
        /// <summary>
        /// Set on a non-success response and never reset. Once set, it keeps showing its alert even
        /// after later mismatch submits.
        /// </summary>
        private bool invalidCredentials;
        /// <summary>
        /// Set when the two password fields differ and cleared as soon as a submit has matching
        /// passwords.
        /// </summary>
        private bool passwordMismatch;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CenteredBox>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(box =>
            {
                box.AddMarkupContent(2, "\r\n    ");
                box.AddMarkupContent(3, "<div class=\"d-flex justify-content-between mb-4\">\r\n        <h4 class=\"card-title\">Registrovat se</h4>\r\n    </div>\r\n    ");
                box.OpenComponent<SocialLogin>(4);
                // The same ShowSocial value also gates the separator rendered just below.
                box.AddAttribute(5, "Show", ShowSocial);
                box.CloseComponent();
                box.AddMarkupContent(6, "\r\n");
                if (ShowSocial)
                {
                    box.AddContent(7, "        ");
                    box.AddMarkupContent(8, "<p>nebo</p>\r\n        <hr>\r\n");
                }
                box.AddContent(9, "    ");

                box.OpenComponent<EditForm>(10);
                // Reuses LoginViewModel; only its Email and Password are bound here.
                box.AddAttribute(11, "Model", loginViewModel);
                box.AddAttribute(12, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, RegisterUser));
                box.AddAttribute(13, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.AddMarkupContent(14, "\r\n        ");
                    form.OpenElement(15, "div");
                    form.AddAttribute(16, "class", "form-group");
                    form.AddMarkupContent(17, "\r\n            ");
                    form.OpenElement(18, "input");
                    form.AddAttribute(19, "class", "form-control");
                    form.AddAttribute(20, "placeholder", "Email");
                    form.AddAttribute(21, "type", "email");
                    form.AddAttribute(22, "value", BindConverter.FormatValue(loginViewModel.Email));
                    form.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => loginViewModel.Email = value, loginViewModel.Email));
                    form.SetUpdatesAttributeName("value");
                    form.CloseElement();
                    form.AddMarkupContent(24, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(25, "\r\n        ");

                    form.OpenElement(26, "div");
                    form.AddAttribute(27, "class", "form-group");
                    form.AddMarkupContent(28, "\r\n            ");
                    form.OpenElement(29, "input");
                    form.AddAttribute(30, "class", "form-control");
                    form.AddAttribute(31, "placeholder", "Heslo (min. 6 znaků)");
                    form.AddAttribute(32, "type", "password");
                    form.AddAttribute(33, "value", BindConverter.FormatValue(loginViewModel.Password));
                    form.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => loginViewModel.Password = value, loginViewModel.Password));
                    form.SetUpdatesAttributeName("value");
                    form.CloseElement();
                    form.AddMarkupContent(35, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(36, "\r\n        ");

                    form.OpenElement(37, "div");
                    form.AddAttribute(38, "class", "form-group");
                    form.AddMarkupContent(39, "\r\n            ");
                    form.OpenElement(40, "input");
                    form.AddAttribute(41, "class", "form-control");
                    form.AddAttribute(42, "placeholder", "Heslo znovu");
                    form.AddAttribute(43, "type", "password");
                    form.AddAttribute(44, "value", BindConverter.FormatValue(passwordValidation));
                    form.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => passwordValidation = value, passwordValidation));
                    form.SetUpdatesAttributeName("value");
                    form.CloseElement();
                    form.AddMarkupContent(46, "\r\n        ");
                    form.CloseElement();
                    form.AddMarkupContent(47, "\r\n        ");

                    form.OpenElement(48, "div");
                    form.AddAttribute(49, "class", "row");
                    form.AddMarkupContent(50, "\r\n            ");
                    form.AddMarkupContent(51, "<div class=\"col-md-6\">\r\n                <div class=\"form-group\">\r\n                    <button type=\"submit\" class=\"btn btn-primary btn-block\">Registrovat se</button>\r\n                </div>\r\n            </div>\r\n");
                    // Both alerts can show at once. For example, a matching submit rejected by the
                    // server sets invalidCredentials, and a later mismatched submit then sets
                    // passwordMismatch while invalidCredentials stays true.
                    if (invalidCredentials)
                    {
                        form.AddContent(52, "                ");
                        form.AddMarkupContent(53, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                    Neplatný email nebo heslo (min. 6 znaků)\r\n                </div>\r\n");
                    }
                    if (passwordMismatch)
                    {
                        form.AddContent(54, "                ");
                        form.AddMarkupContent(55, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                    Zadaná hesla se neshodují\r\n                </div>\r\n");
                    }
                    form.AddContent(56, "        ");
                    form.CloseElement();
                    form.AddMarkupContent(57, "\r\n    ");
                }));
                box.CloseComponent();
                box.AddMarkupContent(58, "\r\n");
            }));
            builder.CloseComponent();
        }

        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        [Parameter] public bool ShowSocial { get; set; }

        /// <summary>
        /// Requests a render each time parameters are applied, such as ShowSocial taken from the
        /// route.
        /// </summary>
        protected override void OnParametersSet()
        {
            StateHasChanged();
        }

        /// <summary>
        /// The same signed-in check as the login page, except that the notes-migrated flag is not
        /// reset before signing out.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            var authState = await AuthenticationStateTask;

            if (authState.User.Identity.IsAuthenticated)
            {
                navigationManager.NavigateTo("auth/user/signout?redirectUri=login", forceLoad: true);
            }
        }

        private async Task RegisterUser()
        {
            // Plain string equality: two untouched fields are both null and two empty fields are
            // both empty, so either case passes and the request is still sent.
            if (passwordValidation != loginViewModel.Password)
            {
                passwordMismatch = true;
                return;
            }

            // Cleared before the request so the mismatch alert disappears on this render, whatever
            // the server answers.
            passwordMismatch = false;

            try
            {
                // The credentials travel as X-Email and X-Password headers through
                // HeaderValue.FromText, in the same form as the login request.
                var httpRequestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = navigationManager.ToAbsoluteUri("auth/user/register"),
                    Headers =
                    {
                        { "X-Email", HeaderValue.FromText(loginViewModel.Email) },
                        { "X-Password", HeaderValue.FromText(loginViewModel.Password) }
                    }
                };

                var response = await httpClient.SendAsync(httpRequestMessage);
                if (response.IsSuccessStatusCode)
                {
                    // Awaited before navigating; the client-side NavigateTo keeps DeviceState in
                    // memory.
                    await deviceState.SetAfterLogin(true);
                    navigationManager.NavigateTo("/", forceLoad: false);

                    // Returning here skips setting invalidCredentials for a successful
                    // registration.
                    return;
                }

                // Any non-success status is shown with the same combined message about the email
                // or the six-character password minimum.
                invalidCredentials = true;
            }
            catch (Exception ee)
            {
                // Only logged. Neither flag changes, so a failed request shows no alert to the
                // user.
                Console.WriteLine(ee);
            }
        }

        [Inject] private DeviceState deviceState { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private HttpClient httpClient { get; set; }

        /// <summary>
        /// Shared between the EditForm and the binders, so typed values persist across re-renders.
        /// </summary>
        private LoginViewModel loginViewModel = new LoginViewModel();
    }
}
