using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace NotesOnline.Client.Editor
{
    public partial class TextEditor
    {
        [Inject] private IJSRuntime jsRuntime { get; set; }

        [Parameter] public string Theme { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public string DebugLevel { get; set; }
        [Parameter] public bool ReadOnly { get; set; }
        [Parameter] public RenderFragment ToolbarContent { get; set; }
        [Parameter] public RenderFragment EditorContent { get; set; }

        private ElementReference toolbarElement;
        private ElementReference editorElement;

        // Quill owns the DOM inside both elements once it is created, so Blazor must not patch it.
        protected override bool ShouldRender() => false;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await jsRuntime.InvokeVoidAsync("textEditor.create", toolbarElement, editorElement, Theme, Placeholder, DebugLevel, ReadOnly);
            }
        }

        public async Task LoadHTMLContent(string html)
        {
            await jsRuntime.InvokeVoidAsync("textEditor.loadHtml", editorElement, html);
        }

        public Task<string> GetHTML()
        {
            // Read synchronously, so that the caller never gets HTML older than content loaded while it waited.
            return Task.FromResult(((IJSInProcessRuntime)jsRuntime).Invoke<string>("textEditor.getHtml", editorElement));
        }
    }
}
