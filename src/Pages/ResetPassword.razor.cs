/*
 * Runs a two-step password reset page: it collects an email and posts it to auth/forgotpassword,
 * then collects the emailed code and a new password entered twice and posts them to
 * auth/resetpassword. The render tree is built by hand, and BuildPageContent picks what to show
 * from the success and emailSent flags. The two submit handlers set those flags, and Blazor
 * re-renders after each handler completes. forgotPassword keeps the email for both steps, because
 * the second request and the step-two header reuse it.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using NotesOnline.Client.Helper;
using NotesOnline.Client.Shared;
using NotesOnline.Client.State;
using NotesOnline.Shared.Auth;

namespace NotesOnline.Client.Pages
{
	[Route("/resetpassword")]
	public class ResetPassword : ComponentBase
	{
		[Inject]
		NavigationManager navigationManager { get; set; }

		[Inject]
		System.Net.Http.HttpClient httpClient { get; set; }

		/// <summary>
		/// Bound to the step-one email input. It stays populated after emailSent flips, so
		/// ChangePassword can send this address and BuildResetPasswordForm can display it.
		/// </summary>
		private ForgotPasswordModel forgotPassword = new ForgotPasswordModel();
		/// <summary>
		/// Only Code and NewPassword are bound here. Its Email is never set by the form, because
		/// ChangePassword builds a new model that takes the email from forgotPassword.
		/// </summary>
		private ResetPasswordModel resetPassword = new ResetPasswordModel();
		/// <summary>
		/// Value of the confirm-password input. It is kept outside the model and compared with
		/// resetPassword.NewPassword by string value in ChangePassword.
		/// </summary>
		private string passwordValidation;

		/// <summary>
		/// emailSent and success decide which block renders; the other three flags only add alerts.
		/// passwordMismatch is cleared only after a successful reset, so its alert can still show
		/// next to the invalidCredentials alert.
		/// </summary>
		private bool invalidEmail = false;
		private bool emailSent = false;
		private bool invalidCredentials = false;
		private bool passwordMismatch = false;
		private bool success = false;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Wraps the whole page in CenteredBox and hands it BuildPageContent as its
			// ChildContent fragment.
			builder.OpenComponent<CenteredBox>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildPageContent);
			builder.CloseComponent();
		}

		private void BuildPageContent(RenderTreeBuilder builder)
		{
			// Every sequence number is fixed to its place in the source and rises through the
			// tree, because the renderer diffs frames by these numbers across renders. Any new
			// element needs its own unused numbers and must not take over existing ones.
			builder.AddMarkupContent(2, "\r\n    ");
			builder.AddMarkupContent(3, "<div class=\"d-flex justify-content-between mb-4\">\r\n        <h4 class=\"card-title\">Obnovení hesla</h4>\r\n    </div>\r\n");

			// success is checked before emailSent, so after a reset both forms disappear even
			// though emailSent is still true.
			if (success)
			{
				builder.AddContent(4, "        ");
				builder.OpenElement(5, "div");
				builder.AddAttribute(6, "class", "alert alert-success");
				builder.AddAttribute(7, "role", "alert");
				builder.AddMarkupContent(8, "\r\n            Heslo změněno. ");
				builder.OpenComponent<NavLink>(9);
				builder.AddAttribute(10, "href", "login");
				builder.AddAttribute(11, "ChildContent", (RenderFragment)(linkBuilder => linkBuilder.AddMarkupContent(12, "Přihlásit se")));
				builder.CloseComponent();
				builder.AddMarkupContent(13, "\r\n        ");
				builder.CloseElement();
				builder.AddMarkupContent(14, "\r\n");
			}
			else if (!emailSent)
			{
				builder.AddContent(15, "        ");
				builder.OpenComponent<EditForm>(16);
				builder.AddAttribute(17, "Model", forgotPassword);
				// OnSubmit runs on every submit without DataAnnotations validation, so
				// SendVerificationEmail does all of its own checking.
				builder.AddAttribute(18, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, new Func<Task>(SendVerificationEmail)));
				// Ignores the EditContext and returns the method group as a RenderFragment, so the
				// form body is rebuilt from the current fields on every render.
				builder.AddAttribute(19, "ChildContent", (RenderFragment<EditContext>)(context => BuildForgotPasswordForm));
				builder.CloseComponent();
				builder.AddMarkupContent(36, "\r\n");
			}
			else
			{
				builder.AddContent(37, "        ");
				builder.OpenComponent<EditForm>(38);
				builder.AddAttribute(39, "Model", resetPassword);
				builder.AddAttribute(40, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, new Func<Task>(ChangePassword)));
				builder.AddAttribute(41, "ChildContent", (RenderFragment<EditContext>)(context => BuildResetPasswordForm));
				builder.CloseComponent();
				builder.AddMarkupContent(96, "\r\n");
			}
		}

		private void BuildForgotPasswordForm(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(20, "\r\n            ");
			builder.OpenElement(21, "div");
			builder.AddAttribute(22, "class", "form-group");
			builder.AddMarkupContent(23, "\r\n                ");
			builder.OpenElement(24, "input");
			builder.AddAttribute(25, "class", "form-control");
			builder.AddAttribute(26, "placeholder", "Email");
			builder.AddAttribute(27, "type", "text");
			builder.AddAttribute(28, "value", BindConverter.FormatValue(forgotPassword.Email));
			// The binder writes the input back to forgotPassword.Email on the change event, which
			// fires on blur or Enter and not on each keystroke.
			builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => forgotPassword.Email = value, forgotPassword.Email));
			// Tells the renderer that the onchange handler updates the value attribute, so the
			// browser keeps the user's text instead of taking an old value from the tree.
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.AddMarkupContent(30, "\r\n            ");
			builder.CloseElement();
			builder.AddMarkupContent(31, "\r\n            ");
			builder.AddMarkupContent(32, "<div class=\"row\">\r\n                <div class=\"col-md-6\">\r\n                    <div class=\"form-group\">\r\n                        <button type=\"submit\" class=\"btn btn-primary btn-block\">Obnovit heslo</button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n");

			// Set only by SendVerificationEmail, when the format check fails or the POST throws.
			if (invalidEmail)
			{
				builder.AddContent(33, "                ");
				builder.AddMarkupContent(34, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                    Neplatný email\r\n                </div>\r\n");
			}

			builder.AddContent(35, "        ");
		}

		private void BuildResetPasswordForm(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(42, "\r\n            ");
			builder.OpenElement(43, "div");
			builder.AddAttribute(44, "class", "row");
			builder.AddMarkupContent(45, "\r\n                ");
			builder.OpenElement(46, "p");
			builder.AddContent(47, "Na email ");
			builder.OpenElement(48, "b");
			// AddContent HTML-encodes the text, unlike AddMarkupContent, so any email text appears
			// literally.
			builder.AddContent(49, forgotPassword.Email);
			builder.CloseElement();
			builder.AddMarkupContent(50, " Vám byl odeslán ověřovací kód");
			builder.CloseElement();
			builder.AddMarkupContent(51, "\r\n            ");
			builder.CloseElement();
			builder.AddMarkupContent(52, "\r\n            <hr>\r\n            ");

			builder.OpenElement(53, "div");
			builder.AddAttribute(54, "class", "form-group");
			builder.AddMarkupContent(55, "\r\n                ");
			builder.OpenElement(56, "input");
			builder.AddAttribute(57, "class", "form-control");
			builder.AddAttribute(58, "placeholder", "Ověřovací kód");
			builder.AddAttribute(59, "type", "text");
			builder.AddAttribute(60, "value", BindConverter.FormatValue(resetPassword.Code));
			builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => resetPassword.Code = value, resetPassword.Code));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.AddMarkupContent(62, "\r\n            ");
			builder.CloseElement();
			builder.AddMarkupContent(63, "\r\n            ");

			builder.OpenElement(64, "div");
			builder.AddAttribute(65, "class", "form-group");
			builder.AddMarkupContent(66, "\r\n                ");
			builder.OpenElement(67, "input");
			builder.AddAttribute(68, "class", "form-control");
			builder.AddAttribute(69, "placeholder", "Nové heslo (min. 6 znaků)");
			builder.AddAttribute(70, "type", "password");
			builder.AddAttribute(71, "value", BindConverter.FormatValue(resetPassword.NewPassword));
			builder.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, value => resetPassword.NewPassword = value, resetPassword.NewPassword));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.AddMarkupContent(73, "\r\n            ");
			builder.CloseElement();
			builder.AddMarkupContent(74, "\r\n            ");

			builder.OpenElement(75, "div");
			builder.AddAttribute(76, "class", "form-group");
			builder.AddMarkupContent(77, "\r\n                ");
			builder.OpenElement(78, "input");
			builder.AddAttribute(79, "class", "form-control");
			builder.AddAttribute(80, "placeholder", "Nové heslo znovu");
			builder.AddAttribute(81, "type", "password");
			builder.AddAttribute(82, "value", BindConverter.FormatValue(passwordValidation));
			// The confirm field binds to the plain passwordValidation field, not to the model.
			builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, value => passwordValidation = value, passwordValidation));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.AddMarkupContent(84, "\r\n            ");
			builder.CloseElement();
			builder.AddMarkupContent(85, "\r\n            ");

			builder.OpenElement(86, "div");
			builder.AddAttribute(87, "class", "row");
			builder.AddMarkupContent(88, "\r\n                ");
			builder.AddMarkupContent(89, "<div class=\"col-md-6\">\r\n                    <div class=\"form-group\">\r\n                        <button type=\"submit\" class=\"btn btn-primary btn-block\">Změnit heslo</button>\r\n                    </div>\r\n                </div>\r\n");

			// Both alerts can render together, because the two flags are independent.
			if (invalidCredentials)
			{
				builder.AddContent(90, "                    ");
				builder.AddMarkupContent(91, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                        Neplatný ověřovací kód nebo heslo\r\n                    </div>\r\n");
			}

			if (passwordMismatch)
			{
				builder.AddContent(92, "                    ");
				builder.AddMarkupContent(93, "<div class=\"alert alert-danger col-12\" role=\"alert\">\r\n                        Zadaná hesla se neshodují\r\n                    </div>\r\n");
			}

			builder.AddContent(94, "            ");
			builder.CloseElement();
			builder.AddMarkupContent(95, "\r\n        ");
		}

		/// <summary>
		/// Step one. The email is checked locally first, and only a well-formed address is posted.
		/// Once the POST completes, emailSent switches the page to step two. If the call throws,
		/// invalidEmail is set and the page stays on step one.
		/// </summary>
		private async Task SendVerificationEmail()
		{
			if (IsValidEmail(forgotPassword.Email))
			{
				try
				{
					await httpClient.PostAsJsonAsync("auth/forgotpassword", new ForgotPasswordModel() { Email = forgotPassword.Email });

					emailSent = true;
					invalidEmail = false;
				}
				catch
				{
					invalidEmail = true;
				}
			}
			else
			{
				invalidEmail = true;
			}
		}

		private async Task ChangePassword()
		{
			// Runs before the empty check. If neither password field was touched, both are null
			// and count as equal, and the whitespace check below then rejects them.
			if (passwordValidation != resetPassword.NewPassword)
			{
				passwordMismatch = true;
				return;
			}

			// A whitespace-only code or password gets the same alert as a refusal from the server,
			// and no request is sent.
			if (string.IsNullOrWhiteSpace(resetPassword.Code) || string.IsNullOrWhiteSpace(resetPassword.NewPassword))
			{
				invalidCredentials = true;
				return;
			}

			try
			{
				var response = await httpClient.PostAsJsonAsync("auth/resetpassword", new ResetPasswordModel()
				{
					Code = resetPassword.Code,
					Email = forgotPassword.Email,
					NewPassword = resetPassword.NewPassword
				});
				// Any non-2xx reply becomes an HttpRequestException, which the catch below turns
				// into invalidCredentials. Only a 2xx reply reaches success.
				response.EnsureSuccessStatusCode();

				invalidCredentials = false;
				passwordMismatch = false;
				// Makes BuildPageContent replace the form with the success alert and its login
				// link on the next render.
				success = true;
			}
			catch
			{
				invalidCredentials = true;
			}
		}

		private void CheckEnterPressed(KeyboardEventArgs args, Func<Task> func)
		{
			if (args.Key == "Enter")
			{
				InvokeAsync(async () => { await func(); });
			}
		}

		private bool IsValidEmail(string email)
		{
			try
			{
				var addr = new System.Net.Mail.MailAddress(email);
				return addr.Address == email;
			}
			catch
			{
				// Null, empty or malformed input makes the MailAddress constructor throw, which is
				// reported here as invalid.
				return false;
			}
		}
	}
}
