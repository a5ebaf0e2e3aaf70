/*
 * Runs sign-in through the system browser. Begin makes a random code, starts an HttpListener on a
 * free loopback port, and opens the website's plugin-login page with that code and the listener's
 * address as the redirect. ListenAsync runs in the background and waits for a redirect that
 * carries the matching code and both tokens. It then stores the tokens, fetches the user, and
 * completes the pending task that WaitAsync hands out. _gate guards the listener and pending pair
 * that Begin, Cancel and ListenAsync share. GetUserOrNullAsync caches the fetched user in _user
 * until ClearUserCache runs.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SelvoTro.Services.REST;
using SelvoTro.Services.Rpc;

namespace SelvoTro.Services.Auth;

/// <summary>
/// Sign-in through the companion website: the system browser opens the website's sign-in page,
/// which redirects back to a loopback listener with the one-time code and the tokens.
/// </summary>
public sealed class BrowserLoginFlow
{
    public static BrowserLoginFlow Instance { get; } = new();

    private readonly object _gate = new();
    private HttpListener? _listener;
    private TaskCompletionSource<AuthUser>? _pending;
    private AuthUser? _user;

    /// <summary>Starts a sign-in (ending one still pending) and returns its one-time code.</summary>
    public string Begin()
    {
        var webUrl = ServerSettings.Instance.WebUrl;
        if (string.IsNullOrWhiteSpace(webUrl))
            throw new InvalidOperationException("WebUrl is not configured");
        // Cancel runs first, so an earlier sign-in's wait fails with "canceled" and its listener
        // closes before both fields are replaced.
        Cancel();

        // Sixteen random bytes give a 32-character lowercase hex code, which ListenAsync compares
        // with the redirect's code query value.
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var redirect = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        // This option keeps code awaiting WaitAsync from running inline inside ListenAsync when
        // the task completes.
        var pending = new TaskCompletionSource<AuthUser>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _listener = listener;
            _pending = pending;
        }
        // The task is not awaited; ListenAsync reports its outcome only through pending.
        _ = ListenAsync(listener, code, pending);

        var url = $"{webUrl.TrimEnd('/')}/plugin-login?code={code}&redirect_uri={Uri.EscapeDataString(redirect)}";
        // If the browser cannot open, the listener just started is closed and the wait fails with
        // "canceled" before this exception is thrown.
        if (!BrowserHelper.OpenUrl(url))
        {
            Cancel();
            throw new RpcException("browser_open_failed", "could not open the system browser");
        }
        return code;
    }

    /// <summary>Completes with the signed-in user once the website has redirected back.</summary>
    public Task<AuthUser> WaitAsync()
    {
        // This returns the latest Begin's task even after it has completed, because only Cancel
        // clears _pending.
        lock (_gate)
            return _pending?.Task ?? throw new RpcException("no_login", "no sign-in is in progress");
    }

    /// <summary>Ends a pending sign-in; its wait fails with the "canceled" code.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            // TrySetException has no effect on a task that already finished, so canceling after
            // success keeps the user result.
            _pending?.TrySetException(new RpcException("canceled", "sign-in was canceled"));
            _listener?.Close();
            _pending = null;
            _listener = null;
        }
    }

    /// <summary>The signed-in user, fetched once; null when signed out or the session expired.</summary>
    public async Task<AuthUser?> GetUserOrNullAsync()
    {
        // This check comes first, so a signed-out state gives null even when _user still holds an
        // earlier user.
        if (!AuthTokenService.Instance.IsLoggedIn) return null;
        if (_user != null) return _user;
        try
        {
            var client = new UsersApiClient(ServerSettings.Instance);
            // Only UnauthorizedAccessException becomes null; any other failure from the token
            // refresh or the request propagates.
            var me = await AuthTokenService.Instance.ExecuteWithTokenRefreshAsync(token => client.GetMeAsync(token));
            return _user = AuthUser.From(me);
        }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void ClearUserCache() => _user = null;

    private async Task ListenAsync(HttpListener listener, string code, TaskCompletionSource<AuthUser> pending)
    {
        try
        {
            // Requests with a wrong code or a missing token get a 400 response and the loop keeps
            // waiting.
            while (!pending.Task.IsCompleted)
            {
                // When Cancel or a newer Begin closes the listener, this throws into the catch
                // below; pending has already failed by then, so that catch changes nothing.
                var ctx = await listener.GetContextAsync();
                var q = ctx.Request.QueryString;
                var access = q["access_token"];
                var refresh = q["refresh_token"];
                if (q["code"] != code || string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
                {
                    await RespondAsync(ctx, HttpStatusCode.BadRequest, "This sign-in link is not valid.");
                    continue;
                }
                AuthTokenService.Instance.SetTokens(access, refresh, q["email"] ?? string.Empty);
                // The cache is cleared before the fetch, so the user comes from the new tokens and
                // not from a cached earlier sign-in.
                ClearUserCache();
                var user = await GetUserOrNullAsync();
                await RespondAsync(ctx, user == null ? HttpStatusCode.Unauthorized : HttpStatusCode.OK,
                    user == null ? "Sign-in failed." : "Signed in. You can close this window and return to Rhino.");
                // Either branch completes the task, so the first well-formed redirect ends the
                // loop whether or not the user fetch worked.
                if (user == null) pending.TrySetException(new RpcException("unauthorized", "sign-in failed"));
                else pending.TrySetResult(user);
            }
        }
        catch (Exception e) { pending.TrySetException(e); }
        finally
        {
            // The listener is closed only if it is still the current one, so a newer Begin's
            // listener stays open.
            lock (_gate)
                if (_listener == listener) { listener.Close(); _listener = null; }
        }
    }

    private static async Task RespondAsync(HttpListenerContext ctx, HttpStatusCode status, string text)
    {
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>NorviBex</title><p>{WebUtility.HtmlEncode(text)}</p>");
        ctx.Response.StatusCode = (int)status;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = body.Length;
        await ctx.Response.OutputStream.WriteAsync(body);
        ctx.Response.Close();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port; LocalEndpoint gives the chosen number once the
        // probe has started.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
