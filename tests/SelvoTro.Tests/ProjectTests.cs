/*
 * Exercises project and team calls through the panel's method names, checking how input is
 * normalised and what access each user gets. The team test signs in as the second harness user
 * partway through, so the calls after that point run with that user's rights.
 */
using Xunit;

namespace SelvoTro.Tests;

/// <summary>Projects, shares and teams through the panel.</summary>
[Collection("host")]
public class ProjectTests(Harness h)
{
    [Fact]
    public async Task Projects_CreateRenameShareUnshareDelete()
    {
        // The name has spaces around it, and the listing must show it trimmed to "Bridge". The
        // creator's access is "owner".
        var uuid = await h.NewProject("  Bridge ");
        var listed = (await h.Call("projects.list", new { sort = "recent" })).GetProperty("projects");
        var mine = Assert.Single(listed.EnumerateArray(), p => p.GetProperty("uuid").GetString() == uuid);
        Assert.Equal("Bridge", mine.GetProperty("name").GetString());
        Assert.Equal("owner", mine.GetProperty("access").GetString());

        var renamed = (await h.Call("projects.rename", new { uuid, name = "Bridge 2" })).GetProperty("project");
        Assert.Equal("Bridge 2", renamed.GetProperty("name").GetString());
        // A name that is only whitespace is refused.
        Assert.Equal("invalid_params", await h.Fail("projects.rename", new { uuid, name = " " }));

        // The address is sent padded and in upper case, yet comes back equal to the harness's
        // address constant, so the share call normalises it.
        var share = (await h.Call("projects.share", new { uuid, email = " BOB@example.com " })).GetProperty("share");
        Assert.Equal(Harness.Bob, share.GetProperty("email").GetString());
        var shares = (await h.Call("projects.shares", new { uuid })).GetProperty("shares");
        var shareId = Assert.Single(shares.EnumerateArray()).GetProperty("id").GetInt64();
        // shareId must be a numeric string. "x" is refused, while the same id written as digits
        // unshares.
        Assert.Equal("invalid_params", await h.Fail("projects.unshare", new { uuid, shareId = "x" }));
        await h.Call("projects.unshare", new { uuid, shareId = shareId.ToString() });
        Assert.Equal(0, (await h.Call("projects.shares", new { uuid })).GetProperty("shares").GetArrayLength());

        await h.Call("projects.delete", new { uuid });
        // Once deleted, the project is gone from a listing without a sort.
        Assert.DoesNotContain((await h.Call("projects.list")).GetProperty("projects").EnumerateArray(),
            p => p.GetProperty("uuid").GetString() == uuid);
    }

    [Fact]
    public async Task Teams_ListAndTheirSharedProjects()
    {
        var uuid = await h.NewProject("Team work");
        // The first team is taken, and it must have at least two members so a second user can see
        // what is shared with it.
        var team = (await h.Call("teams.list")).GetProperty("teams").EnumerateArray().First();
        var teamUuid = team.GetProperty("uuid").GetString();
        Assert.True(team.GetProperty("memberCount").GetInt32() >= 2);
        await h.Call("projects.share", new { uuid, targetType = "team", teamUuid });
        var projects = (await h.Call("teams.projects", new { uuid = teamUuid })).GetProperty("projects");
        Assert.Contains(projects.EnumerateArray(), p => p.GetProperty("uuid").GetString() == uuid);

        // Bob sees it through the team, and may not delete it.
        await h.SignIn(Harness.Bob, Harness.BobPassword);
        var seen = Assert.Single((await h.Call("projects.list")).GetProperty("projects").EnumerateArray(),
            p => p.GetProperty("uuid").GetString() == uuid);
        // The project reached through the team lists that team first under sharedViaTeams.
        Assert.Contains("Team", seen.GetProperty("sharedViaTeams")[0].GetString());
        Assert.NotEqual("owner", seen.GetProperty("access").GetString());
        // The delete still fails, but not with "unauthorized". The user is signed in, and the
        // refusal comes from their access level.
        Assert.NotEqual("unauthorized", await h.Fail("projects.delete", new { uuid }));
    }
}
