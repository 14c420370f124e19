/*
 * Code-behind for one note list entry that deletes its note with an authorized PUT to the note's
 * ttl route and navigates to a note when clicked, reporting back to the parent only through
 * delegate and callback parameters. A flag set during deletion stops navigation until the delete
 * sequence ends.
 */
using Microsoft.AspNetCore.Components;
using NotesOnline.Client.Helper;
using NotesOnline.Client.State;
using NotesOnline.Shared.Notes;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace NotesOnline.Client.Shared
{
    public partial class NoteListItem : ComponentBase
    {
        /// <summary>
        /// While true, NavigateToNote returns early, so clicks made during a delete are ignored.
        /// </summary>
        private bool isSnackbarActive = false;

        [Parameter]
        public NoteListViewModel NoteListViewModel { get; set; }

        [Parameter]
        public Func<Task> ReloadNotes { get; set; }

        [Parameter]
        public Func<Task> AfterDeleteCheck { get; set; }

        [Parameter]
        public Action ClearNote { get; set; }

        [Parameter]
        public Action<string> ShowSnackbar { get; set; }

        [Parameter]
        public bool IsSelected { get; set; }

        [Parameter]
        public EventCallback<string> NoteIdChanged { get; set; }

        [Parameter]
        public Action<string> SetNoteId { get; set; }

        [Inject]
        private AuthHttpClientHelper authHttpClient { get; set; }

        [Inject]
        private DeviceState deviceState { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private HttpClient httpClient { get; set; }

        private async Task DeleteNote(string id)
        {
            Console.WriteLine("Deleting note, id: " + id);

            isSnackbarActive = true;

            try
            {
                await authHttpClient.AuthPutJsonAsync<object>("/api/notes/" + id + "/ttl", null);

                ClearNote();

                // The reload is started without awaiting, so it overlaps AfterDeleteCheck and the
                // snackbar; awaiting it last still surfaces any failure.
                var reloadTask = ReloadNotes();

                await AfterDeleteCheck();

                ShowSnackbar(id);

                await reloadTask;
            }
            finally
            {
                // Reset in finally so a failed request or callback does not leave navigation
                // blocked.
                isSnackbarActive = false;
            }
        }

        private async Task NavigateToNote(string id)
        {
            if (isSnackbarActive)
                return;

            Console.WriteLine("id:" + id);

            // The parent's callback is awaited before SetNoteId and navigation run.
            await NoteIdChanged.InvokeAsync(id);
            SetNoteId(id);
            navigationManager.NavigateTo("/" + id, false);
        }
    }
}
