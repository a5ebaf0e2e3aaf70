/*
 * Calls the REST clients directly, covering the endpoints the panel never calls itself: login,
 * token checks, tickets, offsets, presigned uploads, reply edits and deletes. Each test chains its
 * calls so that every step feeds on ids returned by the one before it. Server failures show up as
 * ApiException, and the tests check its Status code.
 */
using SelvoTro.Services;
using SelvoTro.Services.REST;
using Xunit;

namespace SelvoTro.Tests;

/// <summary>The REST clients' calls that the panel does not make itself.</summary>
[Collection("host")]
public class RestClientTests(Harness h)
{
    [Fact]
    public async Task AuthAndUserCalls()
    {
        var auth = new AuthApiClient(ServerSettings.Instance);
        var tokens = await auth.LoginAsync(Harness.Alice, Harness.AlicePassword);
        await auth.VerifyTokenAsync(tokens.AccessToken);
        Assert.Equal(Harness.Alice, (await new UsersApiClient(ServerSettings.Instance).GetMeAsync(tokens.AccessToken)).Email);

        // A ticket is created, its QR image is fetched by ticket id, and it is redeemed once. A
        // second redeem of the same ticket is refused with a status other than 401.
        var ticket = await auth.CreateVRTicketAsync(tokens.AccessToken);
        Assert.Equal(0x89, (await auth.GetVRTicketQrAsync(ticket.TicketId))[0]);
        await auth.RedeemVRTicketAsync(ticket.TicketId);
        var again = await Assert.ThrowsAsync<ApiException>(() => auth.RedeemVRTicketAsync(ticket.TicketId));
        Assert.NotEqual(401, again.Status);

        await auth.LogoutAsync(tokens.AccessToken);
        // After logout the same access token no longer verifies (401), and a wrong password also
        // gives 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => auth.VerifyTokenAsync(tokens.AccessToken))).Status);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => auth.LoginAsync(Harness.Alice, "wrong"))).Status);
    }

    [Fact]
    public async Task ProjectModelIssueAndReplyCalls()
    {
        await h.SignIn();
        var token = AuthTokenService.Instance.AccessToken!;
        var s = ServerSettings.Instance;
        var projects = new ProjectsApiClient(s);
        var project = await projects.CreateProjectAsync(token, new ProjectCreateRequestDto { Name = "Rest" });
        var p = project.Uuid.ToString();
        Assert.Contains((await projects.GetProjectsAsync(token)).Projects, x => x.Uuid == project.Uuid);
        Assert.Equal("owner", (await projects.GetProjectDetailAsync(token, p)).Access);

        var file = Path.Combine(Harness.Temp, "rest.3dm");
        File.WriteAllBytes(file, new byte[1000]);
        var conversions = new ConversionsApiClient(s);
        // The file is uploaded and committed, then polled until the job reaches a terminal state.
        // The job supplies the model id and version id used below.
        var (start, _) = await conversions.UploadAndCommitAsync(token, p, file);
        var job = await conversions.WaitForCompletionAsync(token, p, start.JobId, TimeSpan.FromMilliseconds(50));
        Assert.True(job.IsTerminal);

        var models = new Model3dsApiClient(s);
        var m = job.Model3dId!;
        var updated = await models.UpdateModel3dAsync(token, p, m, new Model3dUpdateRequestDto { Offset = new Model3dOffsetDto { X = 1, Y = 2, Z = 3 } });
        Assert.Equal(2, updated.Offset!.Y);
        // Setting an offset returns it, with Y = 2 here, and clearing it returns a model with no
        // offset.
        Assert.Null((await models.ClearModel3dOffsetAsync(token, p, m)).Offset);

        var issues = new IssuesApiClient(s);
        var version = job.VersionId!;
        var issue = await issues.CreateIssueAsync(token, p, m, version, new IssueCreateRequestDto { Description = "Leak" });
        Assert.Single((await issues.GetIssuesByVersionAsync(token, p, m, version)).Issues);
        Assert.Equal("Leak", (await issues.GetIssueAsync(token, p, issue.Uuid.ToString())).Description);

        var replies = new RepliesApiClient(s);
        var image = Path.Combine(Harness.Temp, "shot.png");
        File.WriteAllBytes(image, [0x89, 1, 2]);
        // The image is uploaded first for the "reply_image" purpose against the issue. The
        // returned key then goes into the reply's attachment.
        var presign = await new UploadsApiClient(s).UploadFileAsync(token, "reply_image", image, "image/png", issue.Uuid.ToString());
        var reply = await replies.CreateReplyAsync(token, p, issue.Uuid.ToString(), new ReplyCreateRequestDto
        {
            Content = "First",
            Attachments = [new AttachmentInputDto { ImageKey = presign.Key }],
        });
        var edited = await replies.UpdateReplyAsync(token, p, reply.Uuid.ToString(), new ReplyUpdateRequestDto { Content = "Edited" });
        // Editing a reply stamps EditedAt, and the listing shows the new content.
        Assert.NotNull(edited.EditedAt);
        Assert.Equal("Edited", Assert.Single((await replies.GetRepliesAsync(token, p, issue.Uuid.ToString())).Replies).Content);

        await issues.DeleteIssueAsync(token, p, issue.Uuid.ToString());
        // Once the issue is deleted, fetching it gives 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => issues.GetIssueAsync(token, p, issue.Uuid.ToString()))).Status);
    }
}
