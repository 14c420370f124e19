/*
 * Builds the Blazor authentication state by fetching UserInfo from auth/user on every call, with
 * no caching, and turning it into a ClaimsPrincipal. An authenticated user gets email, id and
 * IsAnonymous claims under the "serverauth" authentication type. Anyone else gets an identity with
 * no authentication type, which reads as signed out. The public NotifyAuthenticationStateChanged
 * lets callers trigger a fresh server fetch.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using NotesOnline.Shared.Auth;

namespace NotesOnline.Client.State
{
	public class ServerAuthenticationStateProvider : AuthenticationStateProvider
	{
		private readonly HttpClient _httpClient;
		private readonly ILocalStorageService _localStorageService;
		private readonly IJSRuntime _jSRuntime;

		public ServerAuthenticationStateProvider(HttpClient httpClient, ILocalStorageService localStorageService, IJSRuntime jSRuntime)
		{
			_httpClient = httpClient;
			_localStorageService = localStorageService;
			_jSRuntime = jSRuntime;
		}

		public override async Task<AuthenticationState> GetAuthenticationStateAsync()
		{
			var userInfo = await _httpClient.GetFromJsonAsync<UserInfo>("auth/user");
			ClaimsPrincipal principal = GetClaimsPrincipalForUserInfo(userInfo);

			return new AuthenticationState(principal);
		}

		private ClaimsPrincipal GetClaimsPrincipalForUserInfo(UserInfo userInfo)
		{
			// Example: IsAuthenticated true with IsAnonymousUser false gives the claim IsAnonymous
			// with value "False", since bool.ToString is capitalised.
			ClaimsIdentity identity = userInfo.IsAuthenticated
				? new ClaimsIdentity(new[]
				{
					new Claim(ClaimTypes.Email, userInfo.Email),
					new Claim(ClaimTypes.NameIdentifier, userInfo.Id),
					new Claim("IsAnonymous", userInfo.IsAnonymousUser.ToString())
				},
				authenticationType: "serverauth")
				: new ClaimsIdentity();


			if (userInfo?.Id != null && userInfo?.Email != null)
			{
				// Passes the id and email to a page-level JavaScript function. The call is not
				// awaited, so building the principal does not wait for it.
				_jSRuntime.InvokeVoidAsync("LogRocketIdentify", userInfo.Id, userInfo.Email);
			}

			return new ClaimsPrincipal(identity);
		}

		/// <summary>
		/// Hands the still-pending fetch task to the base notifier, so subscribers receive the
		/// fresh server result once it completes.
		/// </summary>
		public void NotifyAuthenticationStateChanged() =>
			NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());

	}
}
