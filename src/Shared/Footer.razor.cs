/*
 * Renders a static footer with contact and credit text as one fixed markup block; with no
 * parameters or state, it outputs the same HTML on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace NotesOnline.Client.Shared
{
    public class Footer : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence number 0 is enough because this is the only frame the component emits.
            builder.AddMarkupContent(0,
                "<footer class=\"footer pt-1 pb-1\">\r\n" +
                "    <div class=\"text-center\">\r\n" +
                "        podpora@notebook-service.example |\r\n" +
                "        © notebook-service.example |\r\n" +
                "        Developed by <a href=\"https://www.linkedin.com/in/jan-novak-example\" target=\"_blank\">Jan Novák</a>\r\n" +
                "    </div>\r\n" +
                "</footer>");
        }
    }
}
