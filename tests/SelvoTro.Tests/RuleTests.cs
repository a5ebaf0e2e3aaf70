/*
 * Pins down the lower-level rules the tests above depend on: JSON-RPC error envelopes, how
 * ApiException parses error bodies, how server and network failures map to RPC errors, which
 * cached UI bundle is chosen and which downloads are refused, marker scaling and replacement, and
 * camera placement. Some tests build objects directly, such as JsonRpc, ApiException and
 * CameraController, and others go through the running host. Marker and camera checks touch the
 * active Rhino document, and marker changes run through Host.RunOnUi.
 */
using System.Net;
using System.Text.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.StandIn;
using SelvoTro.Services;
using SelvoTro.Services.REST;
using SelvoTro.Services.Rpc;
using SelvoTro.Services.UiBundle;
using Xunit;

namespace SelvoTro.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("host")]
public class RuleTests(Harness h)
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public async Task JsonRpc_ErrorEnvelopes()
    {
        var rpc = new JsonRpc();
        RpcHandlers.Install(rpc);
        // An extra handler throws an unexpected exception type, to show how errors no handler
        // catches are wrapped.
        rpc.On("boom", _ => throw new InvalidCastException("bad"));

        // When the input cannot be parsed the id cannot be read, so the parse error carries no id.
        // An unknown method still echoes its id back.
        var malformed = Parse(await rpc.DispatchAsync("{"));
        Assert.Equal("parse_error", malformed.GetProperty("error").GetProperty("code").GetString());
        Assert.False(malformed.TryGetProperty("id", out _));
        var unknown = Parse(await rpc.DispatchAsync("""{"id":"1","method":"nope"}"""));
        Assert.Equal("1", unknown.GetProperty("id").GetString());
        Assert.Equal("method_not_found", unknown.GetProperty("error").GetProperty("code").GetString());
        // On this bare JsonRpc, system.reload is registered but answers "unsupported".
        Assert.Equal("unsupported", Parse(await rpc.DispatchAsync("""{"id":"3","method":"system.reload"}""")).GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("internal_error", Parse(await rpc.DispatchAsync("""{"id":"4","method":"boom"}""")).GetProperty("error").GetProperty("code").GetString());
        // settings.set with no params still succeeds and returns an object result.
        Assert.Equal(JsonValueKind.Object, Parse(await rpc.DispatchAsync("""{"id":"5","method":"settings.set"}""")).GetProperty("result").ValueKind);
    }

    [Fact]
    public void ApiException_ReadsTheThreeErrorBodyForms()
    {
        // A detail object supplies the error code and the message, and that message is also what
        // is displayed.
        var coded = new ApiException("Op", HttpStatusCode.Forbidden, """{"detail":{"error_code":"quota_exceeded","message":"Too many"}}""");
        Assert.Equal(("quota_exceeded", "Too many", "Too many"), (coded.ErrorCode, coded.ServerMessage, coded.DisplayMessage));
        var text = new ApiException("Op", HttpStatusCode.NotFound, """{"detail":"Not here"}""");
        Assert.Equal((null, "Not here"), (text.ErrorCode, text.ServerMessage));
        // A detail array, the validation form, is not read field by field. The server message only
        // has to mention 422.
        var validation = new ApiException("Op", HttpStatusCode.UnprocessableEntity, """{"detail":[{"loc":["body"],"msg":"x"}]}""");
        Assert.Contains("422", validation.ServerMessage);
        // A body that is not JSON leaves the code and server message null, falls back to "HTTP
        // 502" for display, and ends up verbatim in Message.
        var plain = new ApiException("Op", HttpStatusCode.BadGateway, "<html>");
        Assert.Equal((null, null, "HTTP 502"), (plain.ErrorCode, plain.ServerMessage, plain.DisplayMessage));
        Assert.Equal("Op failed: 502 - <html>", plain.Message);
    }

    [Fact]
    public async Task Api_MapsServerErrorsToRpcErrors()
    {
        await h.SignIn();
        // Renaming a random uuid makes the server return an error, which comes back as "api_error"
        // with a message that is not empty.
        var missing = await h.Send("projects.rename", new { uuid = Guid.NewGuid(), name = "x" });
        Assert.Equal("api_error", missing.GetProperty("error").GetProperty("code").GetString());
        Assert.False(string.IsNullOrEmpty(missing.GetProperty("error").GetProperty("message").GetString()));
        var s = ServerSettings.Instance;
        var url = s.ServerUrl;
        try
        {
            // A server URL with nothing answering gives "network_error" instead.
            s.ServerUrl = "http://127.0.0.1:9";
            Assert.Equal("network_error", await h.Fail("user.quota"));
        }
        finally { s.ServerUrl = url; }
    }

    [Fact]
    public async Task UiBundle_NewestCompatibleCacheDirAndRefusedDownloads()
    {
        var ui = UiBundleService.Instance;
        ui.ClearCache();
        // Dir writes a cache folder named after its version, with a manifest that may set a
        // minimum rhino shell version and, when index is true, an index.html.
        void Dir(string name, string? minShell, bool index = true)
        {
            var d = Path.Combine(ui.CacheRoot, name);
            Directory.CreateDirectory(d);
            var min = minShell == null ? "{}" : $$"""{"rhino":"{{minShell}}"}""";
            File.WriteAllText(Path.Combine(d, "manifest.json"), $$"""{"latest":"{{name}}","minShellVersion":{{min}}}""");
            if (index) File.WriteAllText(Path.Combine(d, "index.html"), "<p>");
        }
        Dir("1.0", "1.0");
        Dir("1.0.2", null);
        Dir("1.0.3-beta", "1.0");
        Dir("1.0.4", null, index: false);
        Dir("1.0.5", "1.0.1");
        Dir(".tmp-9.0.0-1", null);
        // 1.0.3-beta is chosen. 1.0.4 has no index.html, 1.0.5 needs shell 1.0.1, which the test
        // expects the shell not to meet, and the ".tmp-" folder is skipped. CachedVersions still
        // lists every folder except the ".tmp-" one.
        Assert.Equal("1.0.3-beta", Path.GetFileName(ui.CurrentCacheDir()));
        Assert.Equal(new[] { "1.0", "1.0.2", "1.0.3-beta", "1.0.4", "1.0.5" }, ui.CachedVersions().Order());

        await h.SignIn();
        // The manifest is uploaded as an ordinary file, and its returned upload URL then serves as
        // the manifest URL.
        async Task<string> Serve(object manifest)
        {
            var file = Path.Combine(Harness.Temp, Guid.NewGuid() + ".json");
            File.WriteAllText(file, JsonSerializer.Serialize(manifest));
            return (await new UploadsApiClient(ServerSettings.Instance)
                .UploadFileAsync(AuthTokenService.Instance.AccessToken!, "reply_image", file, "application/json", "x")).UploadUrl;
        }
        var s = ServerSettings.Instance;
        var manifestUrl = s.UiManifestUrl;
        try
        {
            // The "00" hash cannot match the served index.html, so the check fails and no 7.0.0
            // folder is left behind.
            s.UiManifestUrl = await Serve(new { latest = "7.0.0", bundleUrl = h.Url + "/ui/bundle", files = new[] { new { path = "index.html", sha256 = "00" } } });
            Assert.Equal("api_error", await h.Fail("system.checkUpdate"));
            Assert.False(Directory.Exists(Path.Combine(ui.CacheRoot, "7.0.0")));
            // A "latest" of "../escape" would put the cache folder outside the cache root, so the
            // check throws instead.
            s.UiManifestUrl = await Serve(new { latest = "../escape", bundleUrl = h.Url + "/ui/bundle" });
            var outside = await Assert.ThrowsAsync<InvalidOperationException>(() => ui.CheckForUpdateNowAsync());
            Assert.Contains("outside", outside.Message);
        }
        finally { s.UiManifestUrl = manifestUrl; ui.ClearCache(); }
    }

    [Fact]
    public void Markers_ScaleFromMmAndReplaceByUuid()
    {
        var doc = RhinoDoc.ActiveDoc!;
        // M builds a marker with id 7 and the given uuid, text and x in millimetres.
        static IssueMarkers.IssueMarker M(string uuid, string text, double x) => new(uuid, 7, text, false, x, 0, 0);
        Host.RunOnUi(() =>
        {
            IssueMarkers.Clear();
            doc.ModelUnitSystem = UnitSystem.Meters;
            IssueMarkers.AddOrReplace([M("a", "first", 2500), M("b", "other", 0)]);
            // Adding "a" again replaces it, giving (1,0). With replaceAll, "b" is also removed, so
            // the second figure becomes 1.
            Assert.Equal((1, 0), IssueMarkers.AddOrReplace([M("a", "second", 2500)]));
            Assert.Equal((1, 1), IssueMarkers.AddOrReplace([M("a", "third", 2500)], replaceAll: true));
        });
        var layer = doc.Layers[doc.Layers.FindByFullPath(IssueMarkers.LayerName, -1)];
        var dot = (TextDot)Assert.Single(doc.Objects.FindByLayer(layer)).Geometry;
        // 2500 mm in a metre model becomes x = 2.5, and the dot reads "#<id> <text>".
        Assert.Equal(2.5, dot.Point.X, 9);
        Assert.Equal("#7 third", dot.Text);
        // Only one dot is left, so Clear reports 1.
        Assert.Equal(1, IssueMarkers.Clear());
    }

    [Fact]
    public void Camera_FromIssueLookAtZoomAndUpNearVertical()
    {
        var camera = new CameraController();
        var vp = RhinoDoc.ActiveDoc!.Views.ActiveView!.ActiveViewport;
        // The eye at (0,0,10) looks at (0,0.1,0), almost straight down, so the up vector switches
        // from Z to Y. The eye (0,0,0) looking at (10,0,1) is far from vertical and keeps Z as up.
        Assert.True(camera.SetCameraFromIssue(new IssueResponseDto
        {
            CreatedUserPosition = new Point3D { X = 0, Y = 0, Z = 10 },
            Position = new Point3D { X = 0, Y = 0.1, Z = 0 },
        }));
        Assert.Equal(new Vector3d(0, 1, 0), vp.CameraUp);
        Assert.True(camera.SetCameraAndLookAt(new Point3d(0, 0, 0), new Point3d(10, 0, 1)));
        Assert.Equal(new Vector3d(0, 0, 1), vp.CameraUp);
        // An issue with no positions cannot place the camera, so the call returns false.
        Assert.False(camera.SetCameraFromIssue(new IssueResponseDto()));

        // LookAt moves only the target, so the eye stays where it is and the view turns toward the point.
        Assert.True(camera.LookAt(new Point3d(0, 10, 0)));
        Assert.True(camera.GetCurrentCamera(out var eye, out var dir));
        Assert.Equal(new Point3d(0, 0, 0), eye);
        Assert.Equal(0, Vector3d.VectorAngle(dir, new Vector3d(0, 1, 0)), 6);

        // A forward vector and no position: the eye stays at the created-user position.
        Assert.True(camera.SetCameraFromIssue(new IssueResponseDto
        {
            CreatedUserPosition = new Point3D { X = 1, Y = 2, Z = 3 },
            CreatedUserForward = new Vector3D { X = 0, Y = 2, Z = 0 },
        }));
        // The forward (0,2,0) does not need to be a unit vector. The view points along +Y from the
        // created-user position.
        Assert.Equal(new Point3d(1, 2, 3), vp.CameraLocation);
        Assert.Equal(0, Vector3d.VectorAngle(vp.CameraDirection, new Vector3d(0, 1, 0)), 6);

        // An empty box is refused. Zooming to the 0–10 cube looks along (−0.5,0.5,−0.6).
        Assert.False(camera.ZoomToBoundingBox(BoundingBox.Empty));
        Assert.True(camera.ZoomToBoundingBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 10, 10))));
        Assert.Equal(0, Vector3d.VectorAngle(vp.CameraDirection, new Vector3d(-0.5, 0.5, -0.6)), 6);
    }
}
