using Microsoft.AspNetCore.Components;

namespace NotesOnline.Client.Shared
{
    public partial class CenteredBox
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
    }
}
