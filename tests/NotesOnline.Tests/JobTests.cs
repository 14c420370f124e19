/*
 * End-to-end tests that drive the notes client in headless Chromium through Playwright and check
 * what the page shows after each user action. The tests share helpers built on CSS-selector
 * constants. WriteNoteAsync is the usual setup step, and the others build on it: CloseNoteAsync,
 * OpenNoteAsync and ShareLinksAsync expect a note already written, and SignInAsync expects the
 * sign-in form to be on screen. Some tests use page routes to fail chosen API calls and then check
 * that the client recovers. Each test creates its own notes and accounts, with unique titles or
 * addresses, so the tests need no shared data.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;
using static Microsoft.Playwright.Assertions;

namespace NotesOnline.Tests;

/// <summary>One test for each job of the client, through the running app in headless Chromium.</summary>
[Collection("app")]
public class JobTests
{
    /// <summary>
    /// Matches the note title box by its placeholder text, so a change to that placeholder in the
    /// app breaks every test that writes a note.
    /// </summary>
    private const string TitleInput = "input[placeholder='(Nadpis)']";
    /// <summary>
    /// The Quill editing surface; it has to be clicked to take focus before Keyboard.TypeAsync can
    /// write into it.
    /// </summary>
    private const string Editor = ".ql-editor";
    private const string EditorLabel = ".note-editor label";
    /// <summary>
    /// Only list entries that contain a delete button count as notes, so placeholder rows such as
    /// the empty-list message are not counted by ToHaveCountAsync.
    /// </summary>
    private const string NoteItems = ".note-list-item:has(.delete-note)";
    private const string SearchInput = "input[placeholder='Hledat v poznámkách']";

    /// <summary>
    /// Collection fixture shared by every test in the "app" collection and injected by xUnit
    /// through the constructor; it supplies the browser, the base URL, new pages and accounts.
    /// </summary>
    private readonly AppFixture app;

    public JobTests(AppFixture app)
    {
        this.app = app;
    }

    /// <summary>
    /// Writes a new note and returns only after the list shows its content and the editor label
    /// shows the saved state, so callers can rely on the note already being stored.
    /// </summary>
    private static async Task WriteNoteAsync(IPage page, string title, string content)
    {
        await page.FillAsync(TitleInput, title);
        await page.ClickAsync(Editor);
        await page.Keyboard.TypeAsync(content);
        // Filtering by title makes this wait for this note's own list entry, not for any entry
        // that happens to hold the same text.
        await Expect(page.Locator(NoteItems).Filter(new() { HasText = title })).ToContainTextAsync(content);
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Změny uloženy");
    }

    private static async Task CloseNoteAsync(IPage page)
    {
        // The response wait is set up around the click, so the list refetch with a searchContent
        // query that closing causes cannot finish before the wait starts.
        await page.RunAndWaitForResponseAsync(() => page.ClickAsync(".hide-note"), r => r.Url.Contains("/api/notes?searchContent="));
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Nová poznámka");
        // A fixed half-second pause follows the refetch before control goes back to the caller.
        await page.WaitForTimeoutAsync(500);
    }

    /// <summary>
    /// Opens a listed note by clicking its heading, then waits for the URL to end in a 36-character
    /// id made of hex digits and hyphens and for the title box to load.
    /// </summary>
    private static async Task OpenNoteAsync(IPage page, string title)
    {
        await page.Locator(NoteItems).Filter(new() { HasText = title }).Locator("h5").ClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("/[0-9a-f-]{36}$"));
        await Expect(page.Locator(TitleInput)).ToHaveValueAsync(title);
    }

    /// <summary>
    /// Opens the share dialog with the button named "Url" and returns the read-only link and the
    /// edit link, in that order.
    /// </summary>
    private static async Task<(string Read, string Edit)> ShareLinksAsync(IPage page)
    {
        await page.GetByRole(AriaRole.Button, new() { Name = "Url" }).ClickAsync();
        await Expect(page.Locator("#shareModal")).ToBeVisibleAsync();
        return (await page.InputValueAsync("#shareReadLink"), await page.InputValueAsync("#shareEditLink"));
    }

    private static async Task SignInAsync(IPage page, string email, string password)
    {
        await page.FillAsync("input[placeholder='Email']", email);
        await page.FillAsync("input[placeholder='Heslo']", password);
        await page.ClickAsync("button[type=submit]");
    }

    [Fact]
    public async Task HomePageSignedOutShowsEverySection()
    {
        // A context is built here, not taken from app.NewPageAsync, so that the console listener
        // is attached before the first navigation and also catches errors raised during the
        // initial load.
        var context = await app.Browser.NewContextAsync(new() { BaseURL = app.BaseUrl });
        var page = await context.NewPageAsync();
        var errors = new List<string>();
        page.Console += (_, message) => { if (message.Type == "error") errors.Add(message.Text); };
        await page.GotoAsync("");

        await Expect(page.Locator("nav")).ToContainTextAsync("Přihlásit se");
        await Expect(page.Locator(".home-intro")).ToContainTextAsync("Konec hledání.");
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Nová poznámka");
        await Expect(page.Locator(".ql-toolbar")).ToBeVisibleAsync();
        await Expect(page.Locator(SearchInput)).ToBeVisibleAsync();
        await Expect(page.GetByText("Žádné poznámky")).ToBeVisibleAsync();
        await Expect(page.GetByText("Na tomto zařízení")).ToBeVisibleAsync();
        await Expect(page.GetByText("Vytvořit účet")).ToBeVisibleAsync();
        await Expect(page.GetByText("Vyhledávání v obsahu")).ToBeVisibleAsync();
        await Expect(page.Locator("footer")).ToContainTextAsync("Developed by");
        await Expect(page.Locator("#snackbar")).ToBeHiddenAsync();
        // Any console error logged while the page loaded fails the test.
        Assert.Empty(errors);
    }

    [Fact]
    public async Task TypingANewNoteCreatesAndListsIt()
    {
        var page = await app.NewPageAsync();
        // The first request whose URL contains /api/notes?deviceId= gets a 500 response, and only
        // that one (Times = 1); later requests reach the server.
        await page.RouteAsync(url => url.Contains("/api/notes?deviceId="), route => route.FulfillAsync(new() { Status = 500 }), new() { Times = 1 });
        await page.FillAsync(TitleInput, "Nákup");
        await page.ClickAsync(Editor);
        // Typing the first word sets off the request that fails.
        await page.RunAndWaitForResponseAsync(() => page.Keyboard.TypeAsync("mléko"), r => r.Status == 500);
        // The POST wait is created before the next keystrokes so its response cannot be missed;
        // the test then checks that the client creates the note after the earlier failure.
        var created = page.WaitForResponseAsync(r => r.Request.Method == "POST" && r.Url.Contains("/api/notes?"));

        await page.Keyboard.TypeAsync(" a chléb");

        await Expect(page.Locator(NoteItems).Filter(new() { HasText = "Nákup" })).ToContainTextAsync("mléko a chléb");
        Assert.True((await created).Ok);
        // The list entry has to show today's date in the dd.MM.yyyy pattern taken from the local
        // clock.
        await Expect(page.Locator(NoteItems)).ToContainTextAsync(DateTime.Now.ToString("dd.MM.yyyy"));
    }

    [Fact]
    public async Task OpenedNoteIsEditedAndSaved()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Úkoly", "zavolat domů");

        await OpenNoteAsync(page, "Úkoly");
        await Expect(page.Locator(Editor)).ToHaveTextAsync("zavolat domů");
        await page.ClickAsync(Editor);
        await page.Keyboard.PressAsync("End");
        // Every PUT to /api/notes/ now gets a 500, while other methods fall through to the server,
        // so loading works but saving fails.
        await page.RouteAsync(url => url.Contains("/api/notes/"), route => route.Request.Method == "PUT" ? route.FulfillAsync(new() { Status = 500 }) : route.FallbackAsync());
        await page.RunAndWaitForResponseAsync(() => page.Keyboard.TypeAsync(" a"), r => r.Status == 500);
        await page.WaitForTimeoutAsync(500);
        // After a failed save the label must stay on the saving text and must not claim the
        // changes were saved.
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Ukládání...");
        // Once the routes are removed, the next edit has to save both the earlier unsaved " a" and
        // the new " uklidit", which the reload below confirms.
        await page.UnrouteAllAsync();
        await page.Keyboard.TypeAsync(" uklidit");

        await Expect(page.Locator(NoteItems)).ToContainTextAsync("zavolat domů a uklidit");
        await page.ReloadAsync();
        await Expect(page.Locator(Editor)).ToHaveTextAsync("zavolat domů a uklidit");
        await Expect(page.Locator(TitleInput)).ToHaveValueAsync("Úkoly");
    }

    [Fact]
    public async Task ClosingANoteSavesItAndEmptiesTheEditor()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Výlet", "batoh");
        await OpenNoteAsync(page, "Výlet");
        await page.ClickAsync(Editor);
        await page.Keyboard.PressAsync("End");
        await page.Keyboard.TypeAsync(" a mapa");
        // The short pause lets the edit register before the close, since closing has to save it.
        await page.WaitForTimeoutAsync(300);

        await CloseNoteAsync(page);

        await Expect(page).ToHaveURLAsync(app.BaseUrl);
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Nová poznámka");
        // The editor is empty again after closing, and the list keeps the appended text, so the
        // close saved the edit.
        await Expect(page.Locator(Editor)).ToHaveTextAsync("");
        await Expect(page.Locator(NoteItems)).ToContainTextAsync("batoh a mapa");
    }

    [Fact]
    public async Task SearchListsOnlyMatchesWithTheMatchInBold()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Jablečný koláč", "mouka a cukr");
        await CloseNoteAsync(page);
        await WriteNoteAsync(page, "Nákup", "koupit jablka");
        await CloseNoteAsync(page);
        await WriteNoteAsync(page, "Schůzka", "v pondělí");

        // The upper-case query must match "Jablečný" and "jablka" regardless of case; of the three
        // notes only these two should remain.
        await page.Locator(SearchInput).PressSequentiallyAsync("JABL");

        await Expect(page.Locator(NoteItems)).ToHaveCountAsync(2);
        // The bold highlight keeps the case of the note text, "Jabl" in the title and "jabl" in
        // the content, not the case of the query.
        await Expect(page.Locator(NoteItems + " h5 b.search-highlight")).ToHaveTextAsync("Jabl");
        await Expect(page.Locator(NoteItems + " p b.search-highlight")).ToHaveTextAsync("jabl");

        // PressSequentiallyAsync adds to the existing text, so the query becomes "JABLxyz", which
        // matches no note.
        await page.Locator(SearchInput).PressSequentiallyAsync("xyz");
        await Expect(page.GetByText("Žádné poznámky")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task DeletedNoteComesBackWithUndo()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Smazat", "pryč");
        var snackbar = page.Locator("#snackbar");

        await page.ClickAsync(".delete-note");
        await Expect(page.GetByText("Žádné poznámky")).ToBeVisibleAsync();
        await Expect(snackbar).ToBeVisibleAsync();
        await Expect(snackbar).ToContainTextAsync("Poznámka smazána.");
        // The undo action in the snackbar has to bring the deleted note back into the list.
        await page.ClickAsync("text=Vrátit");
        await Expect(page.Locator(NoteItems)).ToContainTextAsync("pryč");

        await page.ClickAsync(".delete-note");
        await Expect(snackbar).ToBeVisibleAsync();
        // The second delete is left alone, and the snackbar must disappear by itself within the
        // longer 10-second timeout.
        await Expect(snackbar).ToBeHiddenAsync(new() { Timeout = 10000 });
    }

    [Fact]
    public async Task UrlButtonShowsTheShareLinks()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Sdílená", "pro všechny");

        var (read, edit) = await ShareLinksAsync(page);

        // Each link is the base URL followed by "s/" and a key of word characters; this relies on
        // BaseUrl ending with a slash, as the "login" concatenation elsewhere does too.
        Assert.Matches($"^{Regex.Escape(app.BaseUrl)}s/\\w+$", read);
        Assert.Matches($"^{Regex.Escape(app.BaseUrl)}s/\\w+$", edit);
        // Read access and edit access must use different keys.
        Assert.NotEqual(read, edit);
    }

    [Fact]
    public async Task ViewLinkShowsTheNoteReadOnly()
    {
        var owner = await app.NewPageAsync();
        await WriteNoteAsync(owner, "Jen ke čtení", "neměnit");
        var (read, _) = await ShareLinksAsync(owner);

        // The shared link is opened in a page of its own, so the viewer does not reuse the owner's
        // page.
        var viewer = await app.NewPageAsync(read);

        await Expect(viewer.Locator(EditorLabel)).ToContainTextAsync("Pouze zobrazení");
        await Expect(viewer.Locator("p.lead")).ToContainTextAsync("Nepřihlášený uživatel s Vámi sdílí poznámku");
        await Expect(viewer.Locator(Editor)).ToHaveTextAsync("neměnit");
        // The title box has to be read-only through its DOM readOnly property, and the search box
        // must not be rendered at all.
        await Expect(viewer.Locator(TitleInput)).ToHaveJSPropertyAsync("readOnly", true);
        await Expect(viewer.Locator(SearchInput)).ToHaveCountAsync(0);
        await viewer.ClickAsync(".hide-note");
        await Expect(viewer).ToHaveURLAsync(app.BaseUrl);

        // An unknown share key sends the viewer back to the home page.
        await viewer.GotoAsync("s/neznamyklic");
        await Expect(viewer).ToHaveURLAsync(app.BaseUrl);
    }

    [Fact]
    public async Task EditLinkSavesIntoTheOwnersNote()
    {
        var owner = await app.NewPageAsync();
        await WriteNoteAsync(owner, "Společná", "první řádek");
        var (_, edit) = await ShareLinksAsync(owner);

        var editor = await app.NewPageAsync(edit);
        await Expect(editor.Locator(Editor)).ToHaveTextAsync("první řádek");
        await editor.ClickAsync(Editor);
        await editor.Keyboard.PressAsync("End");
        // The wait ends only on a successful PUT whose body holds the typed text, so the owner's
        // reload below cannot run before the edit is stored.
        await editor.RunAndWaitForResponseAsync(
            () => editor.Keyboard.TypeAsync(" a dalsi"),
            r => r.Request.Method == "PUT" && r.Request.PostData.Contains(" a dalsi") && r.Ok);

        await owner.ReloadAsync();
        await Expect(owner.Locator(NoteItems)).ToContainTextAsync("první řádek a dalsi");
    }

    [Fact]
    public async Task LargeViewWidensAndNarrowsTheEditor()
    {
        var page = await app.NewPageAsync();
        // The first direct child div of the editor carries the Bootstrap large-screen column width
        // that expand and compress switch between.
        var column = page.Locator(".note-editor > div").First;

        await page.ClickAsync(".fa-expand");
        await Expect(column).ToHaveClassAsync(new Regex("col-lg-10"));
        await page.ClickAsync(".fa-compress");
        await Expect(column).ToHaveClassAsync(new Regex("col-lg-6"));
    }

    [Fact]
    public async Task RegisterSignsInOrShowsWhatIsWrong()
    {
        var page = await app.NewPageAsync("register/true");
        // A new address per run, from a GUID in N format (32 hex digits, no hyphens), keeps
        // registration from clashing with accounts made by earlier runs.
        var email = $"new{Guid.NewGuid():N}@example.com";
        await Expect(page.GetByText("Přihlásit se přes Google")).ToBeVisibleAsync();
        await page.FillAsync("input[placeholder='Email']", email);
        await page.FillAsync("input[placeholder='Heslo (min. 6 znaků)']", "heslo123");
        await page.FillAsync("input[placeholder='Heslo znovu']", "heslo124");
        await page.ClickAsync("button[type=submit]");
        await Expect(page.Locator(".alert")).ToHaveTextAsync("Zadaná hesla se neshodují");

        // A three-character password falls below the six-character minimum named in the
        // placeholder.
        await page.FillAsync("input[placeholder='Heslo (min. 6 znaků)']", "abc");
        await page.FillAsync("input[placeholder='Heslo znovu']", "abc");
        await page.ClickAsync("button[type=submit]");
        await Expect(page.Locator(".alert")).ToHaveTextAsync("Neplatný email nebo heslo (min. 6 znaků)");

        // A password with a space and accented letters is accepted; signing in with it from a
        // fresh page below shows it was stored unchanged.
        await page.FillAsync("input[placeholder='Heslo (min. 6 znaků)']", "heslo čeřich");
        await page.FillAsync("input[placeholder='Heslo znovu']", "heslo čeřich");
        await page.ClickAsync("button[type=submit]");
        await Expect(page).ToHaveURLAsync(app.BaseUrl);
        await Expect(page.Locator("nav")).ToContainTextAsync(email);

        var elsewhere = await app.NewPageAsync("login");
        await SignInAsync(elsewhere, email, "heslo čeřich");
        await Expect(elsewhere.Locator("nav")).ToContainTextAsync(email);
    }

    [Fact]
    public async Task SignInRefusesAWrongPairAndAcceptsTheRightOne()
    {
        // The test relies on accounts from app.RegisterAsync accepting the password "heslo123",
        // which is used here and in the tests that follow.
        var email = await app.RegisterAsync();
        var page = await app.NewPageAsync("login");

        await SignInAsync(page, email, "spatne1");
        await Expect(page.Locator(".alert")).ToHaveTextAsync("Neplatný email nebo heslo");

        await SignInAsync(page, email, "heslo123");
        await Expect(page).ToHaveURLAsync(app.BaseUrl);
        await Expect(page.Locator("nav")).ToContainTextAsync(email);
    }

    [Fact]
    public async Task NotesWrittenSignedOutMoveToTheAccount()
    {
        var email = await app.RegisterAsync();
        var page = await app.NewPageAsync();
        // The note is written while signed out; after signing in it has to appear in the account's
        // list.
        await WriteNoteAsync(page, "Z tohoto zařízení", "přenést");

        await page.GotoAsync("login");
        await SignInAsync(page, email, "heslo123");

        await Expect(page.Locator("nav")).ToContainTextAsync(email);
        await Expect(page.Locator(NoteItems)).ToContainTextAsync("Z tohoto zařízení");
    }

    [Fact]
    public async Task SignOutFromTheNavbar()
    {
        var page = await app.NewPageAsync(null);
        // Registering through the page context's APIRequest shares that context's cookies, so the
        // page is signed in before it first loads.
        var email = await app.RegisterAsync(page.Context.APIRequest);
        await page.GotoAsync("");

        await page.ClickAsync("#navbarDropdown");
        await page.ClickAsync("text=Odhlásit se");

        await Expect(page).ToHaveURLAsync(app.BaseUrl);
        await Expect(page.Locator("nav")).ToContainTextAsync("Přihlásit se");
        await Expect(page.Locator("nav")).Not.ToContainTextAsync(email);
    }

    [Fact]
    public async Task RegisterPageWhileSignedInSignsOutToTheLoginPage()
    {
        var page = await app.NewPageAsync(null);
        await app.RegisterAsync(page.Context.APIRequest);

        await page.GotoAsync("register");

        await Expect(page).ToHaveURLAsync(app.BaseUrl + "login");
        await Expect(page.Locator(".card-title")).ToHaveTextAsync("Přihlášení");
        // The same context's cookies are sent to auth/user, which confirms that opening the
        // register page signed the session out.
        var user = await (await page.Context.APIRequest.GetAsync("auth/user")).JsonAsync();
        Assert.False(user.Value.GetProperty("isAuthenticated").GetBoolean());
    }

    [Fact]
    public async Task PasswordResetWithTheMailedCode()
    {
        var email = await app.RegisterAsync();
        var page = await app.NewPageAsync("login");
        await page.ClickAsync("text=Zapomenuté heslo?");

        await page.FillAsync("input[placeholder='Email']", "neplatny");
        await page.ClickAsync("button[type=submit]");
        await Expect(page.Locator(".alert")).ToHaveTextAsync("Neplatný email");
        await page.FillAsync("input[placeholder='Email']", email);
        await page.ClickAsync("button[type=submit]");

        await page.FillAsync("input[placeholder='Ověřovací kód']", "000000");
        await page.FillAsync("input[placeholder='Nové heslo (min. 6 znaků)']", "noveheslo");
        await page.FillAsync("input[placeholder='Nové heslo znovu']", "jineheslo");
        await page.ClickAsync("button[type=submit]");
        await Expect(page.Locator(".alert")).ToHaveTextAsync("Zadaná hesla se neshodují");
        await page.FillAsync("input[placeholder='Nové heslo znovu']", "noveheslo");
        await page.ClickAsync("button[type=submit]");
        // Playwright locators are strict, so First selects one element in case more than one alert
        // is present.
        await Expect(page.Locator(".alert").First).ToHaveTextAsync("Neplatný ověřovací kód nebo heslo");

        // The code read through app.LastMailedCode for this address, together with the matching
        // passwords already filled in, has to be accepted.
        await page.FillAsync("input[placeholder='Ověřovací kód']", app.LastMailedCode(email));
        await page.ClickAsync("button[type=submit]");
        await Expect(page.Locator(".alert-success")).ToContainTextAsync("Heslo změněno.");
        // The link inside the success alert leads to the sign-in form that SignInAsync then fills
        // in.
        await page.ClickAsync(".alert-success a");
        await SignInAsync(page, email, "noveheslo");
        await Expect(page.Locator("nav")).ToContainTextAsync(email);
    }

    [Fact]
    public async Task OutsideSignInIsAnsweredByItsStandIn()
    {
        var page = await app.NewPageAsync("register/true");

        await page.ClickAsync("text=Přihlásit se přes Google");

        // Clicking the Google sign-in button ends on the local login page with that button shown
        // again.
        await Expect(page).ToHaveURLAsync(app.BaseUrl + "login");
        await Expect(page.GetByText("Přihlásit se přes Google")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task EachBrowserSeesOnlyItsOwnNotes()
    {
        var first = await app.NewPageAsync();
        // The test relies on each page from app.NewPageAsync having its own device identity, so
        // one page's notes never show on the other after a reload.
        var second = await app.NewPageAsync();
        await WriteNoteAsync(first, "První prohlížeč", "jedna");
        await WriteNoteAsync(second, "Druhý prohlížeč", "dva");

        await first.ReloadAsync();
        await Expect(first.Locator(NoteItems)).ToHaveCountAsync(1);
        await Expect(first.Locator(NoteItems)).ToContainTextAsync("První prohlížeč");
        await second.ReloadAsync();
        await Expect(second.Locator(NoteItems)).ToHaveCountAsync(1);
        await Expect(second.Locator(NoteItems)).ToContainTextAsync("Druhý prohlížeč");
    }

    [Fact]
    public async Task BrandInTheNavbarClosesTheNote()
    {
        var page = await app.NewPageAsync();
        await WriteNoteAsync(page, "Otevřená", "obsah");
        await OpenNoteAsync(page, "Otevřená");

        // Clicking the brand link closes the open note in the same way as the close button: the
        // URL returns to the base and the editor is empty.
        await page.ClickAsync(".navbar-brand");

        await Expect(page).ToHaveURLAsync(app.BaseUrl);
        await Expect(page.Locator(EditorLabel)).ToHaveTextAsync("Nová poznámka");
        await Expect(page.Locator(Editor)).ToHaveTextAsync("");
    }
}
