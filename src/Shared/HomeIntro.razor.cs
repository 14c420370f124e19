/*
 * Renders the home page's intro banner as one constant markup block with no parameters or state.
 * The banner holds a heading and a tagline over two decorative device panels.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace NotesOnline.Client.Shared
{
    public class HomeIntro : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The device panels carry d-none d-md-block, so under Bootstrap's utility classes they
            // are hidden below the medium breakpoint and shown from it up. The heading and tagline
            // stay visible at every width.
            builder.AddMarkupContent(0,
                "<div class=\"home-intro overflow-hidden text-center bg-light\">\r\n" +
                "    <div class=\"home-overlay py-5\">\r\n" +
                "        <div class=\"col-md-8 p-lg-5 mx-auto\">\r\n" +
                "            <h1 class=\"display-4 font-weight-normal\">Poznámky Online</h1>\r\n" +
                "            <p class=\"lead font-weight-normal intro-text\">Konec hledání. Vaše poznámky, vždy po ruce.</p>\r\n" +
                "        </div>\r\n" +
                "        <div class=\"product-device shadow-sm d-none d-md-block\"></div>\r\n" +
                "        <div class=\"product-device product-device-2 shadow-sm d-none d-md-block\"></div>\r\n" +
                "    </div>\r\n" +
                "</div>");
        }
    }
}
