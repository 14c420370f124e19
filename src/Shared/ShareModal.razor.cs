using Microsoft.AspNetCore.Components;

namespace NotesOnline.Client.Shared
{
    public partial class ShareModal
    {
        [Inject] private NavigationManager navigationManager { get; set; }

        [Parameter] public string Id { get; set; }
        [Parameter] public string ReadKey { get; set; }
        [Parameter] public string EditKey { get; set; }

        private string ShareLink(string key) => navigationManager.BaseUri + "s/" + key;
    }
}
