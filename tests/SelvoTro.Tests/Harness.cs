/*
 * Gives all tests one shared host: a local server on a free port, the plug-in loaded into the
 * Host, its panel opened, and helpers that post page messages and wait for the matching response.
 * Before any test code runs, a module initializer redirects the config folder and PATH.
 * InitializeAsync points the ServerSettings singleton at the server before it loads the plug-in.
 * It then waits until the UI bundle has been cached. Send correlates each request with its
 * response by a fresh id through the Host's ScriptRun event. Call and Fail then assert success or
 * failure on top of Send. Events collects every onEvent payload for the whole run.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Rhino;
using Rhino.StandIn;
using SelvoTro.Services;
using SelvoTro.Services.REST;
using SelvoTro.Services.UiBundle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvoTro.Tests;

/// <summary>
/// One plug-in per test run, as in Rhino: the Rhino stand-in loads it, the NorviBex command opens
/// the panel, and tests post page messages to its WebView. The back-end stand-in runs in-process
/// on a free loopback port; plug-in data goes to a temporary folder.
/// </summary>
public sealed class Harness : IAsyncLifetime
{
    /// <summary>
    /// Created once per process when the class is first used; the prefix plus a generated name
    /// gives each run its own folder.
    /// </summary>
    public static readonly string Temp = Directory.CreateTempSubdirectory("selvotro-tests-").FullName;
    public const string Alice = "alice@example.com", AlicePassword = "alice-pass";
    public const string Bob = "bob@example.com", BobPassword = "bob-pass";

    public WebApplication Server = null!;
    public string Url = null!;
    /// <summary>
    /// A concurrent queue lets tests read events while the ScriptRun handler adds new ones.
    /// </summary>
    public readonly ConcurrentQueue<(string Name, JsonElement Payload)> Events = new();

    /// <summary>
    /// A module initializer runs when the test assembly loads, before any test or fixture code, so
    /// these environment changes are in place before the plug-in reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // Any code that resolves its config folder from XDG_CONFIG_HOME writes under Temp, not the
        // user's real folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName);
        // BaseDirectory ends with a separator, and the TrimEnd in the loop lets GetDirectoryName
        // climb one folder on each pass until the solution file is found.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "SelvoTro.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
        // Executables in stubs/browser are found ahead of any others with the same name on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public async Task InitializeAsync()
    {
        Server = await StartServer("1.0.1", "1.0.0");
        // Port 0 lets the OS choose a free port; after StartAsync, Urls holds the actual bound
        // address.
        Url = Server.Urls.First();
        var s = ServerSettings.Instance;
        s.ServerUrl = Url;
        s.WebUrl = Url + "/web";
        s.UiManifestUrl = Url + "/ui/manifest.json";
        s.UiUrl = null;

        Host.Start();
        RhinoApp.ToolbarFiles.Open(Path.Combine(Temp, "SelvoTro.rui"));
        Host.LoadPlugIn(typeof(SelvoTroPlugin).Assembly);
        Host.ScriptRun += script =>
        {
            // Only onEvent scripts are recorded; a missing payload is stored as a default
            // JsonElement, and Clone keeps the element valid after its document is gone.
            if (Payload(script, "onEvent") is { } e)
                Events.Enqueue((e.GetProperty("event").GetString()!, e.TryGetProperty("payload", out var p) ? p.Clone() : default));
        };
        Host.RunOnUi(() => RhinoApp.RunScript("NorviBex", false));
        Host.Drain();
        // The panel's launch check downloads the served bundle; tests start once it has landed.
        Assert.True(SpinWait.SpinUntil(() => UiBundleService.Instance.CurrentCacheDir() != null, TimeSpan.FromSeconds(20)));
    }

    public async Task DisposeAsync() => await Server.StopAsync();

    public static async Task<WebApplication> StartServer(string uiVersion, string minShell)
    {
        var app = StandInServer.Create(["--urls", "http://127.0.0.1:0", "--ui-version", uiVersion, "--min-shell-version", minShell]);
        await app.StartAsync();
        return app;
    }

    /// <summary>The JSON a page-bridge script hands to window.__iglooBridge.{fn}, or null.</summary>
    public static JsonElement? Payload(string script, string fn)
    {
        // The script is expected to look like window.__iglooBridge &&
        // window.__iglooBridge.onEvent(JSON.parse("{\"event\":\"x\"})); slicing off the prefix and
        // the final two characters leaves a JSON string literal, which Deserialize turns into the
        // text {"event":"x"} that is parsed next.
        var prefix = $"window.__iglooBridge && window.__iglooBridge.{fn}(JSON.parse(";
        if (!script.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var json = JsonSerializer.Deserialize<string>(script[prefix.Length..^2])!;
        return JsonDocument.Parse(json).RootElement.Clone();
    }

    /// <summary>Posts a page message to the panel and returns the whole response envelope.</summary>
    public async Task<JsonElement> Send(string method, object? @params = null)
    {
        var id = Guid.NewGuid().ToString("N");
        // Running continuations asynchronously stops the test's await from resuming inline on the
        // thread that raises ScriptRun.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> onScript = script =>
        {
            // Only the response whose id matches completes this call, so concurrent Sends each get
            // their own envelope.
            if (Payload(script, "onResponse") is { } r && r.GetProperty("id").GetString() == id) tcs.TrySetResult(r);
        };
        // The handler is attached before the message is posted, so a response raised while
        // PostMessage runs is not missed.
        Host.ScriptRun += onScript;
        try
        {
            Host.PostMessage(JsonSerializer.Serialize(new { id, method, @params }));
            // A response that never arrives ends in a TimeoutException after 30 seconds rather
            // than hanging the run.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { Host.ScriptRun -= onScript; }
    }

    /// <summary>The result of a call that must succeed.</summary>
    public async Task<JsonElement> Call(string method, object? @params = null)
    {
        var r = await Send(method, @params);
        Assert.False(r.TryGetProperty("error", out var e), $"{method}: {e}");
        return r.GetProperty("result");
    }

    /// <summary>The error code of a call that must fail.</summary>
    public async Task<string> Fail(string method, object? @params = null)
    {
        var r = await Send(method, @params);
        Assert.True(r.TryGetProperty("error", out var e), $"{method} succeeded: {r}");
        return e.GetProperty("code").GetString()!;
    }

    public async Task SignIn(string email = Alice, string password = AlicePassword)
    {
        // Signs in through the REST client directly, skipping the browser flow, and hands the
        // tokens to the shared service as if a browser sign-in had produced them.
        var t = await new AuthApiClient(ServerSettings.Instance).LoginAsync(email, password);
        AuthTokenService.Instance.SetTokens(t.AccessToken, t.RefreshToken, email);
        SelvoTro.Services.Auth.BrowserLoginFlow.Instance.ClearUserCache();
    }

    public async Task<string> NewProject(string name = "Tower")
    {
        await SignIn();
        return (await Call("projects.create", new { name })).GetProperty("project").GetProperty("uuid").GetString()!;
    }
}

/// <summary>
/// Binds the name used by [Collection("host")], so xUnit creates one Harness for every class in the
/// collection and disposes it after the last one finishes.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Harness> { }
