/*
 * Checks the sign-in lifecycle through the panel's page-message bridge, using the shared harness:
 * browser sign-in and logout with the stored tokens, cancelling a pending sign-in, token refresh
 * under concurrent calls and after a failed refresh, the VR ticket's QR image, and the project
 * quota. Every test runs against one plug-in and one server, so each test first puts the session
 * into the state it needs (logout or SignIn) rather than relying on order.
 */
using SelvoTro.Services;
using Xunit;

namespace SelvoTro.Tests;

/// <summary>Sign-in through the browser, token refresh and expiry, VR tickets, quota.</summary>
[Collection("host")]
public class AuthTests(Harness h)
{
    [Fact]
    public async Task BrowserSignIn_StoresTokensReportsUserAndLogsOut()
    {
        // Another test in the collection may have left a session, so the test first logs out and
        // checks that status reports no session.
        await h.Call("auth.logout");
        Assert.False((await h.Call("auth.status")).GetProperty("loggedIn").GetBoolean());

        var code = (await h.Call("auth.beginLogin")).GetProperty("code").GetString();
        Assert.False(string.IsNullOrEmpty(code));
        // waitLogin returns only when the pending browser sign-in finishes, and its result carries
        // the signed-in user.
        var user = (await h.Call("auth.waitLogin")).GetProperty("user");
        Assert.Equal(Harness.Alice, user.GetProperty("email").GetString());
        var status = await h.Call("auth.status");
        Assert.True(status.GetProperty("loggedIn").GetBoolean());
        // What a restart of Rhino reads back.
        var (access, refresh, email) = TokenStorageService.LoadTokens();
        Assert.Equal(AuthTokenService.Instance.AccessToken, access);
        Assert.Equal(AuthTokenService.Instance.RefreshToken, refresh);
        Assert.Equal(Harness.Alice, email);

        await h.Call("auth.logout");
        Assert.False((await h.Call("auth.status")).GetProperty("loggedIn").GetBoolean());
        // After logout, storage must give back all three values as null, not just a cleared access
        // token.
        Assert.Equal((null, null, null), TokenStorageService.LoadTokens());
        Assert.Equal("unauthorized", await h.Fail("user.quota"));
    }

    [Fact]
    public async Task BrowserSignIn_CancelEndsThePendingWaitAndNeedsWebUrl()
    {
        var s = ServerSettings.Instance;
        var webUrl = s.WebUrl;
        try
        {
            // WebUrl is a shared singleton setting, so the original is saved above and put back in
            // finally for the tests that follow.
            s.WebUrl = h.Url + "/web/elsewhere"; // a page that never redirects back
            await h.Call("auth.beginLogin");
            // Send is not awaited here, so the wait is still pending when cancelLogin is posted;
            // the cancel arrives as an error envelope, not an exception.
            var wait = h.Send("auth.waitLogin");
            await h.Call("auth.cancelLogin");
            Assert.Equal("canceled", (await wait).GetProperty("error").GetProperty("code").GetString());
            // With an empty WebUrl, beginLogin must fail with not_configured.
            s.WebUrl = "";
            Assert.Equal("not_configured", await h.Fail("auth.beginLogin"));
        }
        finally { s.WebUrl = webUrl; }
    }

    [Fact]
    public async Task Refresh_OneRefreshForConcurrent401sThenExpiryClearsSession()
    {
        await h.SignIn();
        var auth = AuthTokenService.Instance;
        var refresh = auth.RefreshToken!;
        // The access token is replaced with one the server does not know, but the refresh token is
        // kept, so the next authenticated calls get a 401 and must refresh.
        auth.SetTokens("stale-access", refresh, Harness.Alice);
        // Refresh tokens are single-use: a second refresh would end the session.
        var calls = await Task.WhenAll(h.Send("user.quota"), h.Send("user.quota"), h.Send("projects.list"));
        Assert.All(calls, c => Assert.True(c.TryGetProperty("result", out _), c.ToString()));
        Assert.NotEqual("stale-access", auth.AccessToken);
        Assert.NotEqual(refresh, auth.RefreshToken);

        // An unknown refresh token makes the refresh fail, which must end the session: the call
        // fails as unauthorized, the service logs out and an auth.sessionExpired event reaches the
        // page.
        auth.SetTokens("stale-access", "used-refresh", Harness.Alice);
        Assert.Equal("unauthorized", await h.Fail("user.quota"));
        Assert.False(auth.IsLoggedIn);
        Assert.Contains(h.Events, e => e.Name == "auth.sessionExpired");
        Assert.False((await h.Call("auth.status")).GetProperty("loggedIn").GetBoolean());
    }

    [Fact]
    public async Task VrTicket_HasAQrImage()
    {
        await h.SignIn();
        var ticket = (await h.Call("auth.vrTicket")).GetProperty("ticket");
        Assert.True(ticket.GetProperty("expiresIn").GetInt32() > 0);
        // The QR URL is fetched with a bare HttpClient, without the bearer token.
        var png = await new HttpClient().GetByteArrayAsync(ticket.GetProperty("qrUrl").GetString());
        // The first four bytes of any PNG file are 0x89 followed by the letters P, N and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
    }

    [Fact]
    public async Task Quota_CountsProjectsAgainstTheTier()
    {
        // Quota counts belong to the signed-in account, so the test signs in the second seeded
        // account explicitly.
        await h.SignIn(Harness.Bob, Harness.BobPassword);
        var before = (await h.Call("user.quota")).GetProperty("quota");
        await h.Call("projects.create", new { name = "Quota" });
        var after = (await h.Call("user.quota")).GetProperty("quota");
        Assert.False(string.IsNullOrEmpty(after.GetProperty("tier").GetString()));
        // Creating one project must raise the current count by exactly one; this holds only
        // because no other test runs at the same time.
        Assert.Equal(before.GetProperty("projects").GetProperty("current").GetInt32() + 1,
            after.GetProperty("projects").GetProperty("current").GetInt32());
    }
}
