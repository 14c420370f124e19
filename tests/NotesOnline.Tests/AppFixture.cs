using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;

namespace NotesOnline.Tests;

/// <summary>The stand-in server, built beside the tests, started on a free port, and headless Debian Chromium.</summary>
public sealed class AppFixture : IAsyncLifetime
{
    private readonly StringBuilder serverOutput = new();
    private Process server;
    private IPlaywright playwright;

    public string BaseUrl { get; private set; }
    public IBrowser Browser { get; private set; }

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var serverDirectory = AppContext.BaseDirectory.Replace(Path.Combine("tests", "NotesOnline.Tests"), Path.Combine("stubs", "NotesOnline.Server"));
        server = Process.Start(new ProcessStartInfo("dotnet", $"NotesOnline.Server.dll --urls {BaseUrl}")
        {
            WorkingDirectory = serverDirectory,
            RedirectStandardOutput = true
        });
        server.OutputDataReceived += (_, e) => { lock (serverOutput) serverOutput.AppendLine(e.Data); };
        server.BeginOutputReadLine();

        using var http = new HttpClient();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await http.GetAsync(BaseUrl + "auth/user");
                break;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                await Task.Delay(200);
            }
        }

        playwright = await Playwright.CreateAsync();
        Browser = await playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = new[] { "--no-sandbox", "--disable-background-networking", "--disable-component-update", "--disable-sync" }
        });
        Assertions.SetDefaultExpectTimeout(20000);
    }

    /// <summary>A page in a browser context of its own, like a new browser, opened at path unless it is null.</summary>
    public async Task<IPage> NewPageAsync(string path = "")
    {
        var context = await Browser.NewContextAsync(new() { BaseURL = BaseUrl, ViewportSize = new() { Width = 1400, Height = 1000 } });
        context.SetDefaultTimeout(20000);
        var page = await context.NewPageAsync();
        page.Dialog += async (_, dialog) => await dialog.AcceptAsync();
        if (path == "")
        {
            // Each render of the home page empties the editor of a new note, so typing waits until the note list has loaded.
            await page.RunAndWaitForResponseAsync(() => page.GotoAsync(path), r => r.Url.Contains("/api/notes?searchContent="));
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle);
        }
        else if (path != null)
        {
            await page.GotoAsync(path);
        }

        return page;
    }

    /// <summary>Makes an account through the server's API; in the page's context it is also signed in.</summary>
    public async Task<string> RegisterAsync(IAPIRequestContext request = null)
    {
        var email = $"user{Guid.NewGuid():N}@example.com";
        var api = request ?? await playwright.APIRequest.NewContextAsync();
        var response = await api.GetAsync(BaseUrl + "auth/user/register", new() { Headers = new Dictionary<string, string> { ["X-Email"] = email, ["X-Password"] = "heslo123" } });
        Assert.True(response.Ok);
        return email;
    }

    /// <summary>The code that the stand-in mail wrote to the server's console for this address.</summary>
    public string LastMailedCode(string email)
    {
        lock (serverOutput)
        {
            return Regex.Matches(serverOutput.ToString(), $@"Mail to {Regex.Escape(email)}: verification code (\d+)").Last().Groups[1].Value;
        }
    }

    public async Task DisposeAsync()
    {
        await Browser.CloseAsync();
        playwright.Dispose();
        server.Kill(true);
        server.Dispose();
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
