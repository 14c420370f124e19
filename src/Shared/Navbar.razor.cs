/*
 * Renders a navigation bar by building the render tree by hand, with no Razor markup.
 * BuildRenderTree picks the nav CSS class and id. When ForceFixedNavbar is set, it uses the plain
 * class directly. Otherwise an AuthorizeView gives authorized users the plain class and everyone
 * else the fixed-top class with id "sticky-navbar". Inside the bar, a second AuthorizeView shows
 * either a login link or a user menu. The menu's sign-out clears a device flag, then forces a full
 * page load of the sign-out route.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using NotesOnline.Client.State;

namespace NotesOnline.Client.Shared;

public class Navbar : ComponentBase
{
    /// <summary>
    /// The two class strings differ only by "fixed-top", which pins the bar to the top of the
    /// viewport.
    /// </summary>
    private const string NavbarClass = "navbar navbar-expand-lg navbar-light bg-light";
    private const string FixedNavbarClass = "navbar fixed-top navbar-expand-lg navbar-light bg-light";
    /// <summary>
    /// The data-target and aria-controls here must match the "navbarSupportedContent" id set on the
    /// collapse div in BuildNavbar, or the toggler will not open the menu.
    /// </summary>
    private const string ToggleButtonMarkup =
        "<button class=\"navbar-toggler\" type=\"button\" data-toggle=\"collapse\" data-target=\"#navbarSupportedContent\" aria-controls=\"navbarSupportedContent\" aria-expanded=\"false\" aria-label=\"Toggle navigation\">" +
        "<span class=\"navbar-toggler-icon\"></span>" +
        "</button>";

    [Parameter]
    public bool ForceFixedNavbar { get; set; }
    [Parameter]
    public Action NavigateToHomePage { get; set; }

    [Inject]
    private DeviceState deviceState { get; set; }
    [Inject]
    private NavigationManager navigationManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ForceFixedNavbar)
        {
            // The region scopes sequence numbers, so BuildNavbar's own numbering starting at 0
            // cannot collide with the numbers used further down in this method.
            builder.OpenRegion(0);
            BuildNavbar(builder, NavbarClass, null);
            builder.CloseRegion();
            return;
        }

        // The AuthenticationState context is ignored here; only which branch AuthorizeView picks
        // matters.
        builder.OpenComponent<AuthorizeView>(1);
        builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context =>
            navbarBuilder => BuildNavbar(navbarBuilder, NavbarClass, null)));
        builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)(context =>
            navbarBuilder => BuildNavbar(navbarBuilder, FixedNavbarClass, "sticky-navbar")));
        builder.CloseComponent();
    }

    private void BuildNavbar(RenderTreeBuilder builder, string navClass, string navId)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", navClass);
        // When navId is null, sequence 2 is simply skipped, which is valid because each sequence
        // number is tied to a fixed call site.
        if (navId != null)
        {
            builder.AddAttribute(2, "id", navId);
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container d-flex justify-content-between");
        builder.AddMarkupContent(5, ToggleButtonMarkup);

        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToHomePage));
        builder.AddAttribute(8, "class", "navbar-brand d-flex align-items-center cursor-pointer");
        builder.AddMarkupContent(9, "<strong>Poznámky online</strong>");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "collapse navbar-collapse");
        builder.AddAttribute(12, "id", "navbarSupportedContent");
        builder.OpenElement(13, "ul");
        builder.AddAttribute(14, "class", "navbar-nav ml-auto");
        builder.OpenElement(15, "li");
        builder.AddAttribute(16, "class", "nav-item dropdown");

        builder.OpenComponent<AuthorizeView>(17);
        // The BuildLoginLink method group converts directly to a RenderFragment, so no extra
        // lambda is needed.
        builder.AddAttribute(18, "NotAuthorized", (RenderFragment<AuthenticationState>)(authContext =>
            BuildLoginLink));
        builder.AddAttribute(19, "Authorized", (RenderFragment<AuthenticationState>)(authContext =>
            menuBuilder => BuildUserMenu(menuBuilder, authContext)));
        builder.CloseComponent();

        // These five closes match, innermost first, the li, ul, collapse div, container div and
        // nav opened above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildLoginLink(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavLink>(0);
        builder.AddAttribute(1, "class", "nav-link");
        builder.AddAttribute(2, "href", "login");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(0, "Přihlásit se")));
        builder.CloseComponent();
    }

    private void BuildUserMenu(RenderTreeBuilder builder, AuthenticationState authContext)
    {
        // The claim value is lowercased before comparing. For example, "False" becomes "false" and
        // shows the menu, while "true" or a missing claim (null) falls through to the login link.
        var isAnonymous = authContext.User.Claims.FirstOrDefault(c => c.Type == "IsAnonymous")?.Value.ToLower();
        if (isAnonymous != "false")
        {
            // A region again isolates the reused BuildLoginLink numbering from the sequence
            // numbers below.
            builder.OpenRegion(0);
            BuildLoginLink(builder);
            builder.CloseRegion();
            return;
        }

        builder.OpenComponent<NavLink>(1);
        builder.AddAttribute(2, "class", "nav-link dropdown-toggle");
        builder.AddAttribute(3, "href", "#");
        builder.AddAttribute(4, "id", "navbarDropdown");
        builder.AddAttribute(5, "role", "button");
        builder.AddAttribute(6, "data-toggle", "dropdown");
        builder.AddAttribute(7, "aria-haspopup", "true");
        builder.AddAttribute(8, "aria-expanded", "false");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, authContext.User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value)));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "dropdown-menu");
        builder.AddAttribute(12, "aria-labelledby", "navbarDropdown");
        builder.OpenElement(13, "a");
        builder.AddAttribute(14, "class", "dropdown-item cursor-pointer");
        // Wrapping SignOut as Func<Task> makes the EventCallback await the async method rather
        // than fire and forget it.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SignOut)));
        builder.AddMarkupContent(16, "Odhlásit se");
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task SignOut()
    {
        // Odstraníme příznak, že poznámky jsou migrované na uživatele po
        // odhlášení uživatele.
        await deviceState.SetNotesMigrated(false);  
        // The flag reset above is awaited before this line. forceLoad then bypasses client-side
        // routing, so the server handles the sign-out route and the app reloads.
        navigationManager.NavigateTo("auth/user/signout", forceLoad: true);
    }
}
