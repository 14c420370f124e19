/*
 * Keeps two boolean flags and a device identifier in browser local storage through
 * Blazored.LocalStorage. Each setter writes storage first and then the in-memory copy. Each flag
 * getter reads storage only while its nullable cache is null and reuses the cached value after
 * that. GetDeviceId has no cache and reads storage on every call.
 */
using System;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using Microsoft.JSInterop;

namespace NotesOnline.Client.State
{
	public class DeviceState
	{
		private readonly ILocalStorageService _localStorageService;
		private readonly IJSRuntime _jSRuntime;
		/// <summary>
		/// Null means storage has not been read yet, which keeps "not loaded" apart from a loaded
		/// false.
		/// </summary>
		private bool? notesMigrated;
		private bool? afterLogin;

		public DeviceState(ILocalStorageService localStorageService, IJSRuntime jSRuntime)
		{
			_localStorageService = localStorageService;
			_jSRuntime = jSRuntime;
		}

		public async Task SetAfterLogin(bool value)
		{
			await _localStorageService.SetItemAsync("afterLogin", value);
			afterLogin = value;
		}

		public async Task<bool> GetAfterLogin()
		{
			if (afterLogin != null)
			{
				return (bool)afterLogin;
			}

			afterLogin =  await _localStorageService.GetItemAsync<bool>("afterLogin");
			return (bool)afterLogin;
		}

		public async Task<bool> GetNotesMigrated()
		{
			if (notesMigrated != null)
			{
				return (bool)notesMigrated;
			}

			notesMigrated =  await _localStorageService.GetItemAsync<bool>("notesMigrated");
			return (bool)notesMigrated;
		}

		public async Task SetNotesMigrated(bool value)
		{
			await _localStorageService.SetItemAsync("notesMigrated", value);
			notesMigrated = value;
		}

		public async Task<string> GetDeviceId()
		{
			var deviceId = await _localStorageService.GetItemAsync<string>("deviceId");

			// The first call on a browser creates and saves the id, and later calls return the
			// same stored string. Example: "A_" followed by a 36-character GUID such as "A_3f2b…".
			if (deviceId == null)
			{
				var newGuid = "A_" + Guid.NewGuid();
				await _localStorageService.SetItemAsync("deviceId", newGuid);

				return newGuid;
			}

			return deviceId;
		}
	}
}
