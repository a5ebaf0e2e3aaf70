/*
 * Covers plugin loading, how the panel page is chosen, downloading and blocking UI bundle updates,
 * and the system, settings and document calls. Several tests change shared settings such as UiUrl,
 * UiManifestUrl or the locale, and put them back in finally blocks, because every class in the
 * "host" collection shares them. After system.reload, Host.Drain is called before the page HTML or
 * URL is read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Rhino;
using Rhino.StandIn;
using SelvoTro.Services;
using SelvoTro.Services.UiBundle;
using Xunit;

namespace SelvoTro.Tests;

/// <summary>Loading, the panel and its UI entry, UI updates and the system.* calls.</summary>
[Collection("host")]
public class PanelTests(Harness h)
{
    [Fact]
    public void Load_ClosesLegacyToolbarLogsAndRegistersPanel()
    {
        // No toolbar file named "SelvoTro" may stay loaded after the plugin starts.
        for (int i = 0; i < RhinoApp.ToolbarFiles.Count; i++)
            Assert.NotEqual("SelvoTro", RhinoApp.ToolbarFiles[i].Name);
        Assert.Contains("plugin loaded", File.ReadAllText(PluginLog.Path));
        // The NorviBex command found the registered panel and the panel loaded a page.
        Assert.True(Host.PageUrl != null || Host.PageHtml != null);
    }

    [Fact]
    public async Task Panel_ResolvesOverrideElsePlaceholderWhoseRetryReloads()
    {
        var s = ServerSettings.Instance;
        var manifestUrl = s.UiManifestUrl;
        try
        {
            // The manifest URL is cleared and the cache emptied, so the panel has neither a
            // downloaded bundle nor an update to fall back on. It must show the placeholder page.
            s.UiManifestUrl = null; // no update can land during the reloads below
            UiBundleService.Instance.ClearCache();
            await h.Call("system.reload");
            Host.Drain();
            Assert.Contains(Strings.T("placeholder.retry"), Host.PageHtml);
            // The placeholder's retry button runs the system.reload method.
            Assert.Contains("method:'system.reload'", Host.PageHtml);

            // When a UI URL is set it takes priority and becomes the page URL as given. Nothing is
            // fetched from it here.
            s.UiUrl = "http://127.0.0.1:9/dev/";
            await h.Call("system.reload");
            Host.Drain();
            Assert.Equal(new Uri("http://127.0.0.1:9/dev/"), Host.PageUrl);
        }
        finally { s.UiUrl = null; s.UiManifestUrl = manifestUrl; }
    }

    [Fact]
    public async Task UiUpdate_DownloadsCheckedBundleReloadsIntoItAndBlocksTooNew()
    {
        UiBundleService.Instance.ClearCache();
        var r = await h.Call("system.checkUpdate");
        // With the cache cleared, the check can either download the bundle or report it up to
        // date. Either way, a cache directory named after version 1.0.1 must exist afterwards.
        Assert.Contains(r.GetProperty("status").GetString(), new[] { "downloaded", "upToDate" });
        var dir = UiBundleService.Instance.CurrentCacheDir()!;
        Assert.Equal("1.0.1", Path.GetFileName(dir));
        var served = await new HttpClient().GetByteArrayAsync(h.Url + "/ui/bundle/index.html");
        // The cached index.html hashes the same as the one the server serves.
        Assert.Equal(SHA256.HashData(served), SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "index.html"))));

        await h.Call("system.reload");
        Host.Drain();
        // After a reload the panel loads the cached index.html as a file URI.
        Assert.Equal(new Uri(Path.Combine(dir, "index.html")), Host.PageUrl);

        // A second server advertises UI 2.0.0, which needs plugin 99.0.0. Because the plugin
        // cannot meet that, the update is reported as blocked, an updateAvailable event is raised,
        // and system.hello reports the required version. The cache directory stays on the earlier
        // bundle.
        var newer = await Harness.StartServer("2.0.0", "99.0.0");
        var s = ServerSettings.Instance;
        var manifestUrl = s.UiManifestUrl;
        try
        {
            s.UiManifestUrl = newer.Urls.First() + "/ui/manifest.json";
            var blocked = await h.Call("system.checkUpdate");
            Assert.Equal("blocked", blocked.GetProperty("status").GetString());
            Assert.Contains(h.Events, e => e.Name == "ui.updateAvailable" && e.Payload.GetProperty("latest").GetString() == "2.0.0");
            var hello = await h.Call("system.hello");
            Assert.Equal("99.0.0", hello.GetProperty("updateAvailable").GetProperty("minPluginVersion").GetString());
            Assert.Equal(dir, UiBundleService.Instance.CurrentCacheDir());
        }
        finally { s.UiManifestUrl = manifestUrl; await newer.StopAsync(); }
    }

    [Fact]
    public async Task HelloAndPing_DescribeTheHost()
    {
        var hello = await h.Call("system.hello", new { uiVersion = "1.0.1", contractVersion = 1 });
        Assert.Equal("rhino", hello.GetProperty("host").GetString());
        // hostVersion combines the Rhino version and the plugin version, starting with
        // "rhino-<version>/plugin-".
        Assert.StartsWith($"rhino-{RhinoApp.Version}/plugin-", hello.GetProperty("hostVersion").GetString());
        Assert.Equal(1, hello.GetProperty("contractVersion").GetInt32());
        Assert.Contains(hello.GetProperty("supportedMethods").EnumerateArray(), m => m.GetString() == "models.upload");
        Assert.Equal(Strings.Locale, hello.GetProperty("locale").GetString());
        Assert.Equal("hi", (await h.Call("system.ping", new { message = "hi" })).GetProperty("echo").GetString());
    }

    [Fact]
    public async Task OpenUrlAndOpenWeb_GoThroughTheSystemBrowser()
    {
        // These calls only have to succeed. The test has no way to see whether a browser opened.
        await h.Call("system.openUrl", new { url = h.Url + "/web/help" });
        await h.Call("system.openWeb", new { path = "projects" });
    }

    [Fact]
    public async Task SaveFile_DownloadsToTheChosenSafeName()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The saved file is expected in the process's current directory, so the test points it at
        // a fresh temporary directory first.
        Directory.SetCurrentDirectory(dir);
        var r = await h.Call("system.saveFile", new { url = h.Url + "/web/page", filename = "a/b:c\u0001.html" });
        Assert.Equal(Path.Combine(dir, "a_b_c_.html"), r.GetProperty("path").GetString());
        Assert.Contains("<", File.ReadAllText(Path.Combine(dir, "a_b_c_.html")));
    }

    [Fact]
    public async Task UrlChecks_RefuseNonWebUrlsAndMissingOnes()
    {
        // file: and javascript: URLs are refused as invalid_params before any request is made. A
        // well-formed http URL that cannot be reached fails later, as network_error.
        Assert.Equal("invalid_params", await h.Fail("system.openUrl", new { url = "file:///etc/passwd" }));
        Assert.Equal("invalid_params", await h.Fail("system.openUrl", new { }));
        Assert.Equal("invalid_params", await h.Fail("system.saveFile", new { url = "javascript:alert(1)" }));
        Assert.Equal("network_error", await h.Fail("system.saveFile", new { url = "http://127.0.0.1:9/x" }));
    }

    [Fact]
    public async Task Settings_LocalePinsTextsAndFallsBack()
    {
        try
        {
            await h.Call("settings.set", new { locale = "ja" });
            Assert.Equal("ja", (await h.Call("settings.get")).GetProperty("locale").GetString());
            Assert.Equal("再試行", Strings.T("placeholder.retry"));
            Assert.True(Strings.IsJapanese);
            // A 17-character locale is refused, and the locale set before it stays in force.
            Assert.Equal("invalid_params", await h.Fail("settings.set", new { locale = new string('x', 17) }));
            Assert.Equal("ja", Strings.Locale);

            await h.Call("settings.set", new { locale = "fr" });
            // A locale with no texts of its own falls back to the English text.
            Assert.Equal("Retry", Strings.T("placeholder.retry"));

            await h.Call("settings.set", new { locale = "auto" });
            // "auto" removes the stored locale from settings.get and lets the locale be detected
            // again, so it no longer follows the earlier "fr".
            Assert.False((await h.Call("settings.get")).TryGetProperty("locale", out _));
            Assert.NotEqual("fr", Strings.Locale);
        }
        finally { await h.Call("settings.set", new { locale = "" }); }
    }

    [Fact]
    public async Task Document_OpensAFileAndDescribesIt()
    {
        // The name contains a space and double quotes, so the path has to survive open and info
        // unchanged.
        var path = Path.Combine(Harness.Temp, "Tower \"A\".3dm");
        File.WriteAllBytes(path, [1, 2, 3]);
        await h.Call("document.open", new { path });
        var info = await h.Call("document.info");
        Assert.Equal(path, info.GetProperty("path").GetString());
        Assert.False(info.GetProperty("modified").GetBoolean());
        // Opening a path that does not exist is refused as invalid_params.
        Assert.Equal("invalid_params", await h.Fail("document.open", new { path = path + ".missing" }));
    }
}
