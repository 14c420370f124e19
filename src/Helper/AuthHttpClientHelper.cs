/*
 * Wraps HttpClient GET, PUT and POST calls so that requests from signed-out users carry a deviceId
 * query parameter. Each method first asks ServerAuthenticationStateProvider for the state, which
 * costs one GET to auth/user before every real request. Authenticated requests go out unchanged,
 * because the server identifies those users itself. The device id comes from DeviceState once per
 * helper instance and is reused after that.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using NotesOnline.Client.State;

namespace NotesOnline.Client.Helper
{
	public class AuthHttpClientHelper
	{
		private readonly ServerAuthenticationStateProvider _authProvider;
		private readonly HttpClient _httpClient;
		private readonly DeviceState _deviceState;
		/// <summary>
		/// Null until the first signed-out request loads it. After that it is kept for the life of
		/// this helper instance.
		/// </summary>
		string deviceId;

		public AuthHttpClientHelper(ServerAuthenticationStateProvider authProvider, HttpClient httpClient, DeviceState deviceState)
		{
			_authProvider = authProvider;
			_httpClient = httpClient;
			_deviceState = deviceState;
		}

		public async Task<T> AuthGetJsonAsync<T>(string url)
		{
			var authState = await _authProvider.GetAuthenticationStateAsync();

			// True only when the provider built the identity with the "serverauth" type, that is,
			// when auth/user reported IsAuthenticated.
			if (authState.User.Identity.IsAuthenticated)
			{
				return await _httpClient.GetFromJsonAsync<T>(url);
			}
			else
			{
				if (deviceId == null)
				{
					deviceId = await _deviceState.GetDeviceId();
				}

				Console.WriteLine("DeviceId: " + deviceId);

				// Example: "notes?page=2" becomes "notes?page=2&deviceId=A_…", and "notes" becomes
				// "notes?deviceId=A_…".
				if (url.Contains("?"))
				{
					// GetFromJsonAsync throws HttpRequestException on a non-success status, so
					// callers get an exception instead of a default value.
					return await _httpClient.GetFromJsonAsync<T>(url + $"&deviceId={deviceId}");
				}
				else
				{
					return await _httpClient.GetFromJsonAsync<T>(url + $"?deviceId={deviceId}");
				}
			}
		}

		public async Task AuthPutJsonAsync<T>(string url, T content)
		{
			var authState = await _authProvider.GetAuthenticationStateAsync();

			if (authState.User.Identity.IsAuthenticated)
			{
				using var response = await _httpClient.PutAsJsonAsync(url, content);
				response.EnsureSuccessStatusCode();
			}
			else
			{
				if (deviceId == null)
				{
					deviceId = await _deviceState.GetDeviceId();
				}

				Console.WriteLine("DeviceId: " + deviceId);
				// Only AuthGetJsonAsync checks for an existing query string. Here and in the other
				// methods the id is always added after "?", so the url passed in must not already
				// contain a query.
				using var response = await _httpClient.PutAsJsonAsync(url + $"?deviceId={deviceId}", content);
				response.EnsureSuccessStatusCode();
			}
		}

		/// <summary>
		/// Returns the raw response, so the caller decides how to treat its status. The JSON PUT
		/// and POST variants return nothing and throw HttpRequestException on a non-success status.
		/// </summary>
		public async Task<HttpResponseMessage> AuthPostAsync(string url, HttpContent content)
		{
			var authState = await _authProvider.GetAuthenticationStateAsync();

			if (authState.User.Identity.IsAuthenticated)
			{
				return await _httpClient.PostAsync(url, content);
			}
			else
			{
				if (deviceId == null)
				{
					deviceId = await _deviceState.GetDeviceId();
				}

				Console.WriteLine("DeviceId: " + deviceId);
				return await _httpClient.PostAsync(url + $"?deviceId={deviceId}", content);
			}
		}

		public async Task AuthPostJsonAsync(string url, object content)
		{
			var authState = await _authProvider.GetAuthenticationStateAsync();

			if (authState.User.Identity.IsAuthenticated)
			{
				using var response = await _httpClient.PostAsJsonAsync(url, content);
				response.EnsureSuccessStatusCode();
			}
			else
			{
				if (deviceId == null)
				{
					deviceId = await _deviceState.GetDeviceId();
				}

				Console.WriteLine("DeviceId: " + deviceId);
				using var response = await _httpClient.PostAsJsonAsync(url + $"?deviceId={deviceId}", content);
				response.EnsureSuccessStatusCode();
			}
		}

		public async Task<HttpResponseMessage> AuthPutAsync(string url, HttpContent content)
		{
			var authState = await _authProvider.GetAuthenticationStateAsync();

			if (authState.User.Identity.IsAuthenticated)
			{
				return await _httpClient.PutAsync(url, content);
			}
			else
			{
				if (deviceId == null)
				{
					deviceId = await _deviceState.GetDeviceId();
				}

				Console.WriteLine("DeviceId: " + deviceId);
				return await _httpClient.PutAsync(url + $"?deviceId={deviceId}", content);
			}
		}
	}
}
