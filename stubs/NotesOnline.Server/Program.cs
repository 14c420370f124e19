// Stand-in for the notes server, which is not in this repository: it hosts the Blazor client and answers
// its API in memory. Accounts use cookie sign-in; a signed-out browser is known by the deviceId that
// its notes calls carry. The outside sign-in service and the mail service are not rebuilt (see README).
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using NotesOnline.Server;
using NotesOnline.Shared.Auth;
using NotesOnline.Shared.Notes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddSingleton<NotesStore>();
builder.Services.AddSingleton<ConsoleMailSender>();

var app = builder.Build();
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.UseAuthentication();

async Task SignIn(HttpContext context, User user)
{
    var identity = new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, user.Id),
        new Claim(ClaimTypes.Email, user.Email)
    }, CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(new ClaimsPrincipal(identity));
}

// The signed-in user's Id, else the deviceId of a signed-out browser, else null.
string Owner(HttpContext context)
{
    var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
    if (userId != null)
    {
        return userId;
    }

    string deviceId = context.Request.Query["deviceId"];
    return deviceId != null && deviceId.StartsWith("A_") ? deviceId : null;
}

app.MapGet("auth/user", (HttpContext context) =>
{
    var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
    return userId == null
        ? new UserInfo { IsAuthenticated = false }
        : new UserInfo { IsAuthenticated = true, Id = userId, Email = context.User.FindFirstValue(ClaimTypes.Email), IsAnonymousUser = false };
});

app.MapGet("auth/user/register", async (HttpContext context, NotesStore store) =>
{
    var user = store.Register(context.Request.Headers["X-Email"], context.Request.Headers["X-Password"]);
    if (user == null)
    {
        return Results.BadRequest();
    }

    await SignIn(context, user);
    return Results.Ok();
});

app.MapGet("auth/user/signin", async (HttpContext context, NotesStore store) =>
{
    var user = store.SignIn(context.Request.Headers["X-Email"], context.Request.Headers["X-Password"]);
    if (user == null)
    {
        return Results.Unauthorized();
    }

    await SignIn(context, user);
    return Results.Ok();
});

app.MapGet("auth/user/signout", async (HttpContext context, string redirectUri) =>
{
    await context.SignOutAsync();
    return Results.Redirect("/" + redirectUri);
});

// Stand-in for the outside sign-in service: it signs nobody in.
app.MapGet("auth/user/signin/google", () => Results.Redirect("/login"));

app.MapPost("auth/forgotpassword", (ForgotPasswordModel model, NotesStore store, ConsoleMailSender mail) =>
{
    var code = store.NewResetCode(model.Email);
    if (code != null)
    {
        mail.SendResetCode(model.Email, code);
    }

    return Results.Ok();
});

app.MapPost("auth/resetpassword", (ResetPasswordModel model, NotesStore store) =>
    store.ResetPassword(model.Email, model.Code, model.NewPassword) ? Results.Ok() : Results.BadRequest());

var notes = app.MapGroup("api/notes");

notes.MapGet("", (HttpContext context, NotesStore store, string searchContent) =>
    Owner(context) is string owner ? Results.Ok(store.List(owner, searchContent)) : Results.Unauthorized());

notes.MapPost("", (HttpContext context, NotesStore store, NoteDetailViewModel model) =>
    Owner(context) is string owner ? Results.Ok(store.Create(owner, model)) : Results.Unauthorized());

notes.MapGet("checkeditkey/{key}", (NotesStore store, string key) => store.IsEditKey(key));

notes.MapGet("{key}", (HttpContext context, NotesStore store, string key) =>
    Owner(context) is string owner
        ? store.Get(owner, key) is NoteDetailViewModel note ? Results.Ok(note) : Results.NotFound()
        : Results.Unauthorized());

notes.MapPut("{key}", (HttpContext context, NotesStore store, string key, NoteDetailViewModel model) =>
    Owner(context) is string owner ? Results.StatusCode(store.Update(owner, key, model)) : Results.Unauthorized());

notes.MapPut("{id}/ttl", (HttpContext context, NotesStore store, string id) =>
    Owner(context) is string owner ? (store.SetDeleted(owner, id, true) ? Results.Ok() : Results.NotFound()) : Results.Unauthorized());

notes.MapPut("{id}/removettl", (HttpContext context, NotesStore store, string id) =>
    Owner(context) is string owner ? (store.SetDeleted(owner, id, false) ? Results.Ok() : Results.NotFound()) : Results.Unauthorized());

notes.MapPost("move", (HttpContext context, NotesStore store, MoveNotesViewModel model) =>
{
    var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
    if (userId == null || userId != model.UserId || model.DeviceId == null || !model.DeviceId.StartsWith("A_"))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    store.MoveNotes(model.DeviceId, userId);
    return Results.Ok();
});

app.MapFallbackToFile("index.html");

app.Run();
