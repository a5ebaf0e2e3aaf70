/*
 * Exercises model, issue, marker, camera-focus and reply calls end to end, mostly by sending panel
 * method names and reading the JSON replies, and sometimes by going straight to the REST clients
 * with the stored access token. Most tests start from the Uploaded helper, which makes a fresh
 * project, opens a throwaway document, uploads it and returns the project id, the model id and the
 * uploaded bytes. NewIssue then creates an issue on that model's current version, so issue and
 * reply tests need Uploaded to run first.
 */
using System.Text.Json;
using Rhino;
using Rhino.StandIn;
using Rhino.Geometry;
using SelvoTro.Services;
using SelvoTro.Services.REST;
using Xunit;

namespace SelvoTro.Tests;

/// <summary>Model upload and listing, issues, markers, camera focus and replies.</summary>
[Collection("host")]
public class ModelTests(Harness h)
{
    /// <summary>A project holding one model uploaded from an opened document.</summary>
    private async Task<(string Project, string Model, byte[] Bytes)> Uploaded()
    {
        // A new project for each call, so the model listing and issue assertions below see only
        // this upload.
        var project = await h.NewProject("Models");
        var path = Path.Combine(Harness.Temp, $"house-{Guid.NewGuid():N}.3dm");
        // 200,000 random bytes make a file that is large enough to report upload progress, and
        // unique enough that a byte-for-byte download match proves the same file came back.
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        await h.Call("document.open", new { path });
        // "r1" is the request id that the progress events in the upload test are matched against.
        var up = await h.Call("models.upload", new { requestId = "r1", projectUuid = project });
        Assert.Equal(Path.GetFileName(path), up.GetProperty("filename").GetString());
        // A single conversions.get is expected to report "completed" already, with no polling, so
        // the conversion has finished by the time this runs.
        var job = (await h.Call("conversions.get", new { projectUuid = project, jobId = up.GetProperty("jobId").GetString() }))
            .GetProperty("conversion");
        Assert.Equal("completed", job.GetProperty("status").GetString());
        return (project, job.GetProperty("model3dId").GetString()!, bytes);
    }

    /// <summary>
    /// Creates the issue through the REST client rather than a panel call. It has to read the
    /// model's versions first because an issue is tied to the current version id.
    /// </summary>
    private async Task<IssueResponseDto> NewIssue(string project, string model)
    {
        // The panel calls made in Uploaded leave a token in the auth service, so this relies on
        // running after it.
        var token = AuthTokenService.Instance.AccessToken!;
        var issues = new IssuesApiClient(ServerSettings.Instance);
        var versions = await new Model3dsApiClient(ServerSettings.Instance).GetVersionsAsync(token, project, model);
        return await issues.CreateIssueAsync(token, project, model, versions.CurrentVersionId!, new IssueCreateRequestDto
        {
            Description = "Crack in wall",
            Position = new Point3D { X = 1000, Y = 2000, Z = 0 },
            CreatedUserPosition = new Point3D { X = 0, Y = 0, Z = 1500 },
            CreatedUserForward = new Vector3D { X = 0, Y = 1, Z = 0 },
        });
    }

    [Fact]
    public async Task Upload_SendsTheDocumentWithProgressAndCompletes()
    {
        var (project, model, _) = await Uploaded();
        // At least one progress event for request "r1" has to reach exactly 1.0, which marks a
        // finished upload.
        Assert.Contains(h.Events, e => e.Name == "models.uploadProgress"
            && e.Payload.GetProperty("requestId").GetString() == "r1" && e.Payload.GetProperty("progress").GetDouble() == 1.0);
        var models = (await h.Call("models.list", new { projectUuid = project })).GetProperty("models");
        Assert.Equal(model, Assert.Single(models.EnumerateArray()).GetProperty("uuid").GetString());
        // No conversion is left active once the upload has completed.
        Assert.Equal(0, (await h.Call("conversions.active")).GetProperty("conversions").GetArrayLength());
    }

    [Fact]
    public async Task Upload_RefusesADocumentWithNoFile()
    {
        var project = await h.NewProject();
        var path = Path.Combine(Harness.Temp, "gone.3dm");
        File.WriteAllBytes(path, [1]);
        await h.Call("document.open", new { path });
        File.Delete(path);
        Assert.Equal("no_file", await h.Fail("models.upload", new { projectUuid = project }));
    }

    [Fact]
    public async Task Models_ListVersionsAndSourceOfAnUpload()
    {
        var (project, model, bytes) = await Uploaded();
        var versions = await h.Call("models.versions", new { projectUuid = project, modelUuid = model });
        var version = Assert.Single(versions.GetProperty("versions").EnumerateArray());
        Assert.Equal(versions.GetProperty("currentVersionId").GetString(), version.GetProperty("id").GetString());
        var source = await h.Call("models.source", new { projectUuid = project, modelUuid = model });
        // Fetching the presigned download URL with a plain HttpClient and getting back the exact
        // random bytes shows the source is the uploaded file unchanged.
        Assert.Equal(bytes, await new HttpClient().GetByteArrayAsync(source.GetProperty("downloadUrl").GetString()));
    }

    [Fact]
    public async Task Issues_ListSolveAndEdit()
    {
        var (project, model, _) = await Uploaded();
        var created = await NewIssue(project, model);
        var issue = Assert.Single((await h.Call("issues.list", new { projectUuid = project, modelUuid = model }))
            .GetProperty("issues").EnumerateArray());
        Assert.Equal(created.Uuid.ToString(), issue.GetProperty("uuid").GetString());
        Assert.Equal(model, issue.GetProperty("modelUuid").GetString());
        // The listing reports the position 1000 exactly as it was sent at creation.
        Assert.Equal(1000, issue.GetProperty("position").GetProperty("x").GetDouble());

        var solved = (await h.Call("issues.setSolved", new { projectUuid = project, issueUuid = created.Uuid, solved = true })).GetProperty("issue");
        Assert.True(solved.GetProperty("solved").GetBoolean());
        Assert.True(solved.TryGetProperty("solvedAt", out _));
        // Only the description is sent, and the solved flag set just before survives, so an update
        // leaves fields it is not given untouched.
        var edited = (await h.Call("issues.update", new { projectUuid = project, issueUuid = created.Uuid, description = "Fixed" })).GetProperty("issue");
        Assert.Equal("Fixed", edited.GetProperty("description").GetString());
        Assert.True(edited.GetProperty("solved").GetBoolean());
    }

    [Fact]
    public async Task Markers_AddListAndRemoveDotsInTheDocument()
    {
        var issues = new[]
        {
            new { uuid = "m-1", id = 1, description = "One", solved = false, position = new { x = 1000, y = 0, z = 0 } },
            new { uuid = "m-2", id = 2, description = "Two", solved = true, position = new { x = 0, y = 1000, z = 0 } },
        };
        // replaceAll clears markers from earlier tests, so the listing below holds exactly these
        // two uuids.
        var added = await h.Call("issues.addToModel", new { issues, replaceAll = true, zoom = true });
        Assert.Equal(2, added.GetProperty("added").GetInt32());
        var uuids = (await h.Call("issues.markers")).GetProperty("uuids").EnumerateArray().Select(u => u.GetString()).ToList();
        Assert.Equal(new[] { "m-1", "m-2" }, uuids.Order());
        // Of the two ids, only "m-1" is a marker that exists, so removed is 1. The number 5 has no
        // marker behind it and does not cause a failure.
        Assert.Equal(1, (await h.Call("issues.removeFromModel", new { issueUuids = new object[] { "m-1", 5 } })).GetProperty("removed").GetInt32());
        Assert.Equal(new[] { "m-2" }, (await h.Call("issues.markers")).GetProperty("uuids").EnumerateArray().Select(u => u.GetString()));
        // A string where an array of issues is expected is refused as invalid_params.
        Assert.Equal("invalid_params", await h.Fail("issues.addToModel", new { issues = "m-1" }));
    }

    [Fact]
    public async Task Focus_PointsTheCameraAtTheIssue()
    {
        // With the model in metres, millimetre positions are scaled by 1/1000. The target 2000
        // becomes x = 2 and the camera 1000 becomes z = 1, so the eye is at (0,0,1) and looks
        // along (2,0,0) − (0,0,1) = (2,0,−1).
        Host.RunOnUi(() => RhinoDoc.ActiveDoc!.ModelUnitSystem = UnitSystem.Meters);
        await h.Call("issues.focus", new { position = new { x = 2000, y = 0, z = 0 }, cameraPosition = new { x = 0, y = 0, z = 1000 } });
        var vp = RhinoDoc.ActiveDoc!.Views.ActiveView!.ActiveViewport;
        Assert.Equal(new Point3d(0, 0, 1), vp.CameraLocation);
        Assert.Equal(0, Vector3d.VectorAngle(vp.CameraDirection, new Vector3d(2, 0, -1)), 6);

        // With neither camera nor forward: behind and above the marker, 3 m away.
        await h.Call("issues.focus", new { position = new { x = 0, y = 0, z = 0 } });
        Assert.Equal(3, vp.CameraLocation.DistanceTo(Point3d.Origin), 6);
        Assert.True(vp.CameraLocation.Z > 0);
        // A call with no position at all is refused.
        Assert.Equal("invalid_params", await h.Fail("issues.focus", new { }));
    }

    [Fact]
    public async Task Replies_CreateWithTextAndImageThenDelete()
    {
        var (project, model, _) = await Uploaded();
        var issue = await NewIssue(project, model);
        // Arbitrary bytes, sent base64-encoded together with their stated width and height.
        var image = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        var reply = (await h.Call("replies.create", new
        {
            projectUuid = project, issueUuid = issue.Uuid, content = "  See photo ",
            images = new[] { new { dataBase64 = Convert.ToBase64String(image), width = 4, height = 3 } },
        })).GetProperty("reply");
        // Surrounding spaces are trimmed from the reply content.
        Assert.Equal("See photo", reply.GetProperty("content").GetString());
        var attachment = Assert.Single(reply.GetProperty("attachments").EnumerateArray());
        Assert.Equal(image, await new HttpClient().GetByteArrayAsync(attachment.GetProperty("url").GetString()));
        // Content that is only whitespace trims to nothing and is refused.
        Assert.Equal("invalid_params", await h.Fail("replies.create", new { projectUuid = project, issueUuid = issue.Uuid, content = " " }));

        await h.Call("replies.delete", new { projectUuid = project, replyUuid = reply.GetProperty("uuid").GetString() });
        // The reply is checked through the REST client, not a panel call, so the deletion is
        // confirmed on the server itself.
        var listed = await new RepliesApiClient(ServerSettings.Instance).GetRepliesAsync(AuthTokenService.Instance.AccessToken!, project, issue.Uuid.ToString());
        Assert.Empty(listed.Replies);
    }
}
