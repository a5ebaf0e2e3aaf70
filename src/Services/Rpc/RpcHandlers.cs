/*
 * Registers the host's JSON-RPC methods for the embedded web UI and turns each call into work on
 * local services, the Rhino document, or the server REST clients. Install wires up the system,
 * auth, settings, document and upload methods itself, then calls the section installers for
 * projects, teams, conversions and models, issues and replies. Server calls go through Api, which
 * requires a login, runs the call with the current token via the token service, and maps failures
 * to RpcException codes. Rhino and dialog work is sent to the UI thread and handed back through a
 * TaskCompletionSource. The ToDto overloads reshape results into anonymous objects for the web UI.
 */
using System.Text.Json;
using Eto.Forms;

using SelvoTro.Services;
using SelvoTro.Services.Auth;
using SelvoTro.Services.REST;
using SelvoTro.Services.UiBundle;
using Rhino;
using Application = Eto.Forms.Application;

namespace SelvoTro.Services.Rpc;

/// <summary>
/// Compatibility contract between this host and the WebUI.
/// Bump ONLY on breaking method changes; new optional methods/fields don't.
/// </summary>
public static class RpcHandlers
{
    /// <summary>
    /// Sent in the system.hello reply next to the UI's own contract number, which the handler only
    /// logs; no comparison is made on this side.
    /// </summary>
    public const int ContractVersion = 1;

    /// <summary>
    /// Composed on each read, in the form "rhino-&lt;Rhino version&gt;/plugin-&lt;shell
    /// version&gt;".
    /// </summary>
    public static string HostVersion => $"rhino-{RhinoApp.Version}/plugin-{UiBundleService.ShellVersion}";

    /// <summary>
    /// A safe single-segment file name for the browser save dialog.
    /// </summary>
    private static string? SafeFileName(string? s)
    {
        // Blank or whitespace-only input yields null, so callers fall back to their own default
        // name.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Each backslash, slash, colon, asterisk, question mark, double quote, angle bracket and
        // pipe, and any Unicode "other" category character such as a control or format mark,
        // becomes an underscore, so the result stays a single path segment; for example
        // "a/b:c.png" becomes "a_b_c.png".
        var cleaned = System.Text.RegularExpressions.Regex
            .Replace(s, @"[\\/:*?""<>|\p{C}]", "_").Trim();
        // The result is capped at 120 characters; a 200-character name keeps its first 120.
        return cleaned.Length == 0 ? null : cleaned.Substring(0, Math.Min(120, cleaned.Length));
    }

    /// <param name="reloadUi">Optional shell switch. When it is null, "system.reload"
    /// reports that reloading is unsupported; otherwise it is invoked on the UI
    /// thread after an update check.</param>
    public static void Install(JsonRpc rpc, Action? reloadUi = null)
    {
        // Handlers are registered in order on the given rpc. This handler reads rpc.Methods only
        // when it is called, so its supportedMethods list also includes every method that the
        // section installers at the end of Install add.
        rpc.On("system.hello", p =>
        {
            // Only logs the UI's version and contract. A mismatch is not rejected here; the reply
            // carries the host contract and method list so the other side can compare them.
            PluginLog.Debug($"hello from ui {JsonRpc.Str(p, "uiVersion")} (contract {JsonRpc.Int(p, "contractVersion")}); host contract {ContractVersion}");
            return Task.FromResult<object?>(new {
                host = "rhino",
                hostVersion = HostVersion,
                contractVersion = ContractVersion,
                supportedMethods = rpc.Methods.ToList(),
                // App language for the connected web UI.
                locale = Strings.Locale,
                updateAvailable = UiBundleService.Instance.UpdateAvailable,
            });
        });

        // Echoes the message back with the current UTC time in round-trip "o" format.
        rpc.On("system.ping", p => Task.FromResult<object?>(new
        {
            echo = JsonRpc.Str(p, "message"),
            serverTime = DateTime.UtcNow.ToString("o"),
        }));

        // Only open real web URLs the user could legitimately want. Rejecting
        // file:, javascript:, etc. keeps a compromised/buggy UI from launching
        // local handlers through the system shell.
        rpc.On("system.openUrl", p =>
        {
            var url = JsonRpc.Str(p, "url")
                      ?? throw new RpcException("invalid_params", "url is required");
            // The scheme check is case-insensitive, so "HTTPS:" passes. Anything without an http
            // or https prefix, including a URL with no scheme, is refused before any browser call.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new RpcException("invalid_params", "only http(s) urls are allowed");
            // A false return from BrowserHelper becomes browser_open_failed; on success the UI
            // receives null.
            if (!BrowserHelper.OpenUrl(url))
                throw new RpcException("browser_open_failed", "could not open the system browser");
            return Task.FromResult<object?>(null);
        });

        // Open the companion website at WebUrl + path in the system browser.
        rpc.On("system.openWeb", p =>
        {
            // WebUrl is read on every call, so a changed setting takes effect without reinstalling
            // handlers.
            var baseUrl = ServerSettings.Instance.WebUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new RpcException("not_configured", "WebUrl is not configured");
            var path = JsonRpc.Str(p, "path") ?? "/";
            // A missing path becomes "/" and "docs" becomes "/docs". Trailing slashes on the base
            // are trimmed, so a base ending in "/" joined with "docs" has a single slash between
            // them.
            if (!path.StartsWith("/")) path = "/" + path;
            if (!BrowserHelper.OpenUrl(baseUrl.TrimEnd('/') + path))
                throw new RpcException("browser_open_failed", "could not open the system browser");
            return Task.FromResult<object?>(null);
        });

        // Explicit "Reload": checks for an update, then switches the UI shell
        // on the UI thread.
        rpc.On("system.reload", _ =>
        {
            // Without a reload callback the host reports "unsupported" and does not check for
            // updates.
            if (reloadUi is null)
                throw new RpcException("unsupported", "reload is not available in this host");
            UiBundleService.Instance.CheckForUpdate();
            // The update check is called before the switch is queued. AsyncInvoke queues reloadUi
            // on the Eto UI thread without waiting, so the RPC returns null before the shell
            // switch runs.
            Application.Instance.AsyncInvoke(() => reloadUi());
            return Task.FromResult<object?>(null);
        });

        // Manual update check; returns the outcome to the UI.
        rpc.On("system.checkUpdate", async _ =>
        {
            try
            {
                // Awaits a fresh manifest fetch. The three catches turn a transport failure, a
                // timeout and an InvalidOperationException into distinct RPC codes; any other
                // exception propagates unchanged.
                var result = await UiBundleService.Instance.CheckForUpdateNowAsync();
                return new
                {
                    status = result.Status,
                    latest = result.Latest,
                    minShellVersion = result.MinShellVersion,
                };
            }
            catch (HttpRequestException e)
            {
                throw new RpcException("network_error", e.Message);
            }
            catch (TaskCanceledException)
            {
                throw new RpcException("timeout", "manifest fetch timed out");
            }
            catch (InvalidOperationException e)
            {
                throw new RpcException("api_error", e.Message);
            }
        });

        // Save a remote file through the OS save dialog. The download is done
        // natively by the plugin rather than through the webview.
        rpc.On("system.saveFile", async p =>
        {
            // Applies the same http/https gate as system.openUrl, before any dialog is shown.
            var url = JsonRpc.Str(p, "url")
                      ?? throw new RpcException("invalid_params", "url is required");
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new RpcException("invalid_params", "only http(s) urls are allowed");
            // Falls back to "image" when the suggested name is missing or blank.
            var filename = SafeFileName(JsonRpc.Str(p, "filename")) ?? "image";

            // Dialog first on the UI thread; download only after the user picked a path.
            var pathTcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the UI thread when SetResult is called there, so the download does not run on the
            // dialog's thread. A dialog failure reaches the awaiting handler as internal_error.
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // The dialog is parented to Rhino's main window and suggests the sanitised
                    // name.
                    var dlg = new SaveFileDialog { FileName = filename };
                    var res = dlg.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow);
                    // Only an OK result yields a path; cancelling or closing the dialog yields
                    // null, which is reported as canceled rather than as an error.
                    pathTcs.SetResult(res == DialogResult.Ok ? dlg.FileName : null);
                }
                catch (Exception e) { pathTcs.SetException(new RpcException("internal_error", e.Message)); }
            });
            var path = await pathTcs.Task;
            // When the user cancels, nothing is downloaded and the UI receives canceled = true.
            if (string.IsNullOrEmpty(path)) return new { canceled = true };

            try
            {
                // Fetched with the plain DownloadHttp client, which carries no auth token. The
                // whole body is held in memory and then written, replacing any existing file at
                // the chosen path.
                var bytes = await DownloadHttp.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(path, bytes);
            }
            catch (HttpRequestException e)
            {
                throw new RpcException("network_error", e.Message);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its two-minute timeout as a TaskCanceledException.
                throw new RpcException("timeout", "download timed out");
            }
            catch (Exception e)
            {
                // This general catch must stay after the network and timeout catches. It turns
                // file-system errors and anything else into internal_error.
                throw new RpcException("internal_error", e.Message);
            }
            PluginLog.Debug($"saved file: {path}");
            return new { path };
        });

        rpc.On("auth.status", async _ =>
        {
            // A null user gives loggedIn false and user null; otherwise the user goes through the
            // AuthUser ToDto.
            var user = await BrowserLoginFlow.Instance.GetUserOrNullAsync();
            return new
            {
                loggedIn = user != null,
                user = user == null ? null : ToDto(user),
            };
        });

        rpc.On("auth.beginLogin", _ =>
        {
            try
            {
                // Begin returns a code that is passed straight to the UI; an
                // InvalidOperationException from it is reported as not_configured.
                return Task.FromResult<object?>(new { code = BrowserLoginFlow.Instance.Begin() });
            }
            catch (InvalidOperationException e)
            {
                throw new RpcException("not_configured", e.Message);
            }
        });

        // Completes only when the login flow's WaitAsync finishes; the user it returns is shaped
        // by the AuthUser ToDto.
        rpc.On("auth.waitLogin", async _ => new { user = ToDto(await BrowserLoginFlow.Instance.WaitAsync()) });
        rpc.On("auth.cancelLogin", _ => { BrowserLoginFlow.Instance.Cancel(); return Task.FromResult<object?>(null); });

        rpc.On("auth.logout", async _ =>
        {
            // Local state is cleared first and unconditionally: a pending login is cancelled, and
            // the cached user and stored tokens are dropped. The host is therefore logged out even
            // if the server call below fails.
            BrowserLoginFlow.Instance.Cancel();
            BrowserLoginFlow.Instance.ClearUserCache();
            // The access token is captured before ClearTokens so it can still be sent with the
            // server logout.
            var token = AuthTokenService.Instance.AccessToken;
            AuthTokenService.Instance.ClearTokens();
            if (!string.IsNullOrEmpty(token))
            {
                // Server logout is best effort. Any failure is only logged at debug level, and the
                // RPC still returns null.
                try { await new AuthApiClient(ServerSettings.Instance).LogoutAsync(token); }
                catch (Exception e) { PluginLog.Debug($"logout (server) failed, ignored: {e.Message}"); }
            }
            return null;
        });

        rpc.On("auth.vrTicket", async _ =>
        {
            var client = new AuthApiClient(ServerSettings.Instance);
            // Goes through Api, so it needs a login and gets the shared error mapping.
            var ticket = await Api(token => client.CreateVRTicketAsync(token));
            // The trailing slash is trimmed from ServerUrl, and the ticket's QrImagePath is
            // appended as given to form qrUrl.
            var server = ServerSettings.Instance.ServerUrl.TrimEnd('/');
            return new { ticket = new { ticketId = ticket.TicketId, expiresIn = ticket.ExpiresIn, qrUrl = $"{server}{ticket.QrImagePath}" } };
        });

        // App preferences, stored in the plugin's persistent settings. locale is
        // a bare language code ("ja"/"en"); null means follow the OS.
        rpc.On("settings.get", _ =>
        {
            // The null-conditional chain yields null when the plugin or its settings are absent.
            // That is reported as locale null, the same as an unset value.
            var locale = SelvoTroPlugin.Instance?.Settings?
                .GetString("NorviBex.UI.Locale", string.Empty);
            // Empty = not set.
            return Task.FromResult<object?>(new
            {
                locale = string.IsNullOrEmpty(locale) ? null : locale,
            });
        });

        rpc.On("settings.set", p =>
        {
            var settings = SelvoTroPlugin.Instance?.Settings
                ?? throw new RpcException("internal_error", "plugin settings unavailable");

            // Params that are not an object, or that have no locale property, change nothing and
            // the call still succeeds.
            if (p is { ValueKind: JsonValueKind.Object } o &&
                o.TryGetProperty("locale", out var locEl))
            {
                // Bare codes only ("ja"). "auto" or "" clears the pin so the OS
                // language wins.
                var v = (locEl.ValueKind == JsonValueKind.String ? locEl.GetString() : null) ?? string.Empty;
                // A non-string or null locale counts as empty and so clears the setting. Strings
                // longer than 16 characters are refused before anything is stored.
                if (v.Length > 16) throw new RpcException("invalid_params", "locale is too long");
                // For example, "auto" or "" deletes the key, while "ja" is stored exactly as
                // given.
                if (v == "auto" || v.Length == 0) settings.DeleteItem("NorviBex.UI.Locale");
                else settings.SetString("NorviBex.UI.Locale", v);
            }
            return Task.FromResult<object?>(null);
        });

        rpc.On("user.quota", async _ =>
        {
            var client = new UsersApiClient(ServerSettings.Instance);
            // Goes through Api. The organization is reduced to its name, which is null when there
            // is none, and project usage is sent as current, max and exceeded.
            var q = await Api(token => client.GetQuotaAsync(token));
            return new
            {
                quota = new
                {
                    tier = q.Tier,
                    tierDisplayName = q.TierDisplayName,
                    organization = q.Organization?.Name,
                    projects = new { current = q.Projects.Current, max = q.Projects.Max, exceeded = q.Projects.Exceeded },
                    model3dsPerProject = q.Model3dsPerProject,
                },
            };
        });

        rpc.On("document.info", _ =>
        {
            // The document read runs on Rhino's UI thread. The task completes from there with the
            // DocumentInfo result or an internal_error.
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try { tcs.SetResult(UploadService.DocumentInfo()); }
                catch (Exception e) { tcs.SetException(new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        rpc.On("document.open", p =>
        {
            var path = JsonRpc.Str(p, "path")
                       ?? throw new RpcException("invalid_params", "path is required");
            // The existence check runs before dispatch, so a missing file fails fast as
            // invalid_params without touching the UI thread.
            if (!File.Exists(path))
                throw new RpcException("invalid_params", $"file not found: {path}");
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // Each double quote in the path is doubled before the path is wrapped in
                    // quotes. The command is run through RunScript with echo turned off.
                    var quoted = path.Replace("\"", "\"\"");
                    // A false result from RunScript becomes internal_error. The catch below passes
                    // RpcExceptions through unchanged and wraps any other exception.
                    if (!RhinoApp.RunScript($"_-Open \"{quoted}\"", false))
                        throw new RpcException("internal_error", "Rhino could not open the file");
                    tcs.SetResult(null);
                }
                catch (Exception e) { tcs.SetException(e is RpcException re ? re : new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        rpc.On("models.upload", async p =>
        {
            // A missing requestId is replaced by a fresh GUID in "N" format, which is 32 hex
            // digits without hyphens.
            var requestId = JsonRpc.Str(p, "requestId") ?? Guid.NewGuid().ToString("N");
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            // model3dUuid is optional and is passed to StartAsync as it is, including null.
            var model3dUuid = JsonRpc.Str(p, "model3dUuid");
            // Login is checked here directly because StartAsync is not routed through Api.
            if (!AuthTokenService.Instance.IsLoggedIn)
                throw new RpcException("unauthorized", "login required");

            var (jobId, filename) = await UploadService.Instance.StartAsync(requestId, projectUuid, model3dUuid);
            // The reply carries only the job id and file name that StartAsync returns.
            return new { jobId, filename };
        });

        // The section installers run after the core methods. Each captures ServerSettings.Instance
        // once and builds a new API client on every call.
        InstallProjects(rpc);
        InstallTeams(rpc);
        InstallConversions(rpc);
        InstallModelsAndIssues(rpc);
    }

    // ------------------------------------------------------------------ models / issues / replies
    // Server reads and mutations for the model issues panel, plus the issue
    // markers in the active Rhino document.

    private static void InstallModelsAndIssues(JsonRpc rpc)
    {
        // This one settings instance is shared by every handler in this section.
        var settings = ServerSettings.Instance;

        // Model versions for the switcher, with the current version id.
        rpc.On("models.versions", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var modelUuid = JsonRpc.Str(p, "modelUuid")
                            ?? throw new RpcException("invalid_params", "modelUuid is required");
            var client = new Model3dsApiClient(settings);
            // Versions keep server order. createdAt is null when the server sent none, and is
            // otherwise a round-trip "o" string.
            var data = await Api(token => client.GetVersionsAsync(token, projectUuid, modelUuid));
            return new
            {
                currentVersionId = data.CurrentVersionId,
                versions = data.Versions.Select(v => new
                {
                    id = v.Id,
                    message = v.Message,
                    sourceApplication = v.SourceApplication,
                    createdAt = v.CreatedAt?.ToString("o"),
                }).ToList(),
            };
        });

        // Source download URL for a model.
        rpc.On("models.source", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var modelUuid = JsonRpc.Str(p, "modelUuid")
                            ?? throw new RpcException("invalid_params", "modelUuid is required");
            var client = new Model3dsApiClient(settings);
            var s = await Api(token => client.GetSourceAsync(token, projectUuid, modelUuid));
            // Returns the server's download URL, file name and version id without changes.
            return new { downloadUrl = s.DownloadUrl, filename = s.Filename, versionId = s.VersionId };
        });

        // The project's 3D models for the panel's model list, in server order.
        rpc.On("models.list", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var client = new Model3dsApiClient(settings);
            var data = await Api(token => client.GetModel3dsAsync(token, projectUuid));
            return new
            {
                models = data.Model3ds.Select(m => new
                {
                    uuid = m.Uuid,
                    title = m.Title,
                    currentVersionId = m.CurrentVersionId,
                    sourceApplication = m.SourceApplication,
                    createdAt = m.CreatedAt?.ToString("o"),
                }).ToList(),
            };
        });

        // One model's issues.
        rpc.On("issues.list", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var modelUuid = JsonRpc.Str(p, "modelUuid")
                            ?? throw new RpcException("invalid_params", "modelUuid is required");
            var client = new IssuesApiClient(settings);
            var data = await Api(token => client.GetIssuesByModel3dAsync(token, projectUuid, modelUuid));
            // The requested modelUuid is stamped on each issue because the issue ToDto takes it
            // from the caller.
            return new { issues = data.Issues.Select(i => ToDto(i, modelUuid)).ToList() };
        });

        // Toggle the open/solved workflow flag.
        rpc.On("issues.setSolved", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var issueUuid = JsonRpc.Str(p, "issueUuid")
                            ?? throw new RpcException("invalid_params", "issueUuid is required");
            // Only a JSON true sets solved. false, a missing field or any other type sends Solved
            // = false, so omitting the field marks the issue unsolved.
            var solved = p.ValueKind == JsonValueKind.Object
                         && p.TryGetProperty("solved", out var sEl)
                         && sEl.ValueKind == JsonValueKind.True;
            var client = new IssuesApiClient(settings);
            var issue = await Api(token => client.UpdateIssueAsync(token, projectUuid, issueUuid,
                new IssueUpdateRequestDto { Solved = solved }));
            // The update response has no model context, so modelUuid goes out as an empty string.
            return new { issue = ToDto(issue, null) };
        });

        // Edit the description.
        rpc.On("issues.update", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var issueUuid = JsonRpc.Str(p, "issueUuid")
                            ?? throw new RpcException("invalid_params", "issueUuid is required");
            var description = JsonRpc.Str(p, "description")
                              ?? throw new RpcException("invalid_params", "description is required");
            var client = new IssuesApiClient(settings);
            var issue = await Api(token => client.UpdateIssueAsync(token, projectUuid, issueUuid,
                new IssueUpdateRequestDto { Description = description }));
            return new { issue = ToDto(issue, null) };
        });

        // ---- issue markers in the Rhino document ---------------------------
        // Markers are keyed by issue uuid. All Rhino access runs on the UI thread.

        rpc.On("issues.addToModel", p =>
        {
            // All parsing and validation happen on the RPC thread; only the marker work is sent to
            // the UI thread.
            if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("issues", out var iEl)
                || iEl.ValueKind != JsonValueKind.Array)
                throw new RpcException("invalid_params", "issues[] is required");
            // This early check fails fast. The document can still be gone when the UI-thread block
            // runs, and that block also maps an InvalidOperationException to no_document.
            if (RhinoDoc.ActiveDoc is null)
                throw new RpcException("no_document", "no active Rhino document");
            // replaceAll and zoom are on only when the value is a JSON true.
            var replaceAll = p.TryGetProperty("replaceAll", out var raEl) && raEl.ValueKind == JsonValueKind.True;
            var zoom = p.TryGetProperty("zoom", out var zEl) && zEl.ValueKind == JsonValueKind.True;
            var markers = new List<IssueMarkers.IssueMarker>();
            foreach (var it in iEl.EnumerateArray())
            {
                var uuid = JsonRpc.Str(it, "uuid");
                // Entries without a uuid or a position object are dropped here without notice.
                // They are not counted in skipped, which comes from AddOrReplace.
                if (string.IsNullOrEmpty(uuid)
                    || !it.TryGetProperty("position", out var pos) || pos.ValueKind != JsonValueKind.Object)
                    continue;
                // A missing id becomes 0, and missing or non-numeric coordinates become 0 through
                // Num, so a position of {} places the marker at the origin.
                markers.Add(new IssueMarkers.IssueMarker(
                    Uuid: uuid,
                    Id: JsonRpc.Int(it, "id") ?? 0,
                    Description: JsonRpc.Str(it, "description"),
                    Solved: it.TryGetProperty("solved", out var s) && s.ValueKind == JsonValueKind.True,
                    X: Num(pos, "x"), Y: Num(pos, "y"), Z: Num(pos, "z")));
            }
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    var (added, skipped) = IssueMarkers.AddOrReplace(markers, replaceAll, zoom);
                    // The UI receives the added and skipped counts that AddOrReplace reports.
                    tcs.SetResult(new { added, skipped });
                }
                catch (InvalidOperationException e)
                {
                    tcs.SetException(new RpcException("no_document", e.Message));
                }
                catch (Exception e) { tcs.SetException(new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        // Bulk remove by the given uuids only.
        rpc.On("issues.removeFromModel", p =>
        {
            if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("issueUuids", out var uEl)
                || uEl.ValueKind != JsonValueKind.Array)
                throw new RpcException("invalid_params", "issueUuids[] is required");
            if (RhinoDoc.ActiveDoc is null)
                throw new RpcException("no_document", "no active Rhino document");
            // Non-string entries are dropped. Duplicates and unknown uuids are passed to Remove as
            // given, and its return value becomes removed.
            var uuids = uEl.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!).ToList();
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try { tcs.SetResult(new { removed = IssueMarkers.Remove(uuids) }); }
                catch (Exception e) { tcs.SetException(new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        rpc.On("issues.markers", _ =>
        {
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Lists the issue uuids that have markers in the active document, read on the UI
                // thread.
                try { tcs.SetResult(new { uuids = IssueMarkers.ListUuids() }); }
                catch (Exception e) { tcs.SetException(new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        // Move the camera to an issue position, optionally from a given camera
        // position and direction.
        rpc.On("issues.focus", p =>
        {
            if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("position", out var posEl)
                || posEl.ValueKind != JsonValueKind.Object)
                throw new RpcException("invalid_params", "position is required");
            if (RhinoDoc.ActiveDoc is null)
                throw new RpcException("no_document", "no active Rhino document");
            // Missing coordinates default to 0 through Num, so a position of {} targets the
            // origin.
            var target = new Rhino.Geometry.Point3d(Num(posEl, "x"), Num(posEl, "y"), Num(posEl, "z"));
            // The camera position and forward vector are each optional and independent. A missing
            // or non-object value passes null to FocusCamera.
            Rhino.Geometry.Point3d? camera =
                p.TryGetProperty("cameraPosition", out var cEl) && cEl.ValueKind == JsonValueKind.Object
                    ? new Rhino.Geometry.Point3d(Num(cEl, "x"), Num(cEl, "y"), Num(cEl, "z"))
                    : null;
            Rhino.Geometry.Vector3d? forward =
                p.TryGetProperty("cameraForward", out var fEl) && fEl.ValueKind == JsonValueKind.Object
                    ? new Rhino.Geometry.Vector3d(Num(fEl, "x"), Num(fEl, "y"), Num(fEl, "z"))
                    : null;
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    IssueMarkers.FocusCamera(target, camera, forward);
                    tcs.SetResult(null);
                }
                catch (InvalidOperationException e)
                {
                    tcs.SetException(new RpcException("no_document", e.Message));
                }
                catch (Exception e) { tcs.SetException(new RpcException("internal_error", e.Message)); }
            }));
            return tcs.Task;
        });

        rpc.On("replies.create", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var issueUuid = JsonRpc.Str(p, "issueUuid")
                            ?? throw new RpcException("invalid_params", "issueUuid is required");
            var content = JsonRpc.Str(p, "content");
            // A reply needs non-blank content or a non-empty images array; an empty array counts
            // as no images.
            var hasImages = p.TryGetProperty("images", out var imgsEl)
                            && imgsEl.ValueKind == JsonValueKind.Array && imgsEl.GetArrayLength() > 0;
            if (string.IsNullOrWhiteSpace(content) && !hasImages)
                throw new RpcException("invalid_params", "content or images is required");

            // Images: presign and upload each one, in array order.
            var uploads = new UploadsApiClient(settings);
            // Images are decoded, presigned with their byte size and uploaded one after another. A
            // failure on any image throws before the reply is created, after the earlier images in
            // the array have already been uploaded.
            var attachments = new List<AttachmentInputDto>();
            if (hasImages)
            {
                foreach (var img in imgsEl.EnumerateArray())
                {
                    // A missing mime type defaults to image/jpeg and is sent as the presign
                    // content type.
                    var mime = JsonRpc.Str(img, "mime") ?? "image/jpeg";
                    var dataB64 = JsonRpc.Str(img, "dataBase64")
                                  ?? throw new RpcException("invalid_params", "image dataBase64 is required");
                    byte[] bytes;
                    // Invalid base64 is reported as invalid_params instead of surfacing as a
                    // FormatException.
                    try { bytes = Convert.FromBase64String(dataB64); }
                    catch (FormatException) { throw new RpcException("invalid_params", "image dataBase64 is not valid base64"); }

                    // The presign goes through Api. The upload to the returned target calls
                    // UploadsApiClient.UploadAsync directly, so its ApiException and
                    // HttpRequestException are mapped here.
                    var presign = await Api(token => uploads.PresignAsync(token, new PresignRequestDto
                    {
                        Kind = "reply_image",
                        Target = issueUuid,
                        ContentType = mime,
                        Size = bytes.LongLength,
                    }));
                    try
                    {
                        using var ms = new MemoryStream(bytes);
                        await UploadsApiClient.UploadAsync(presign, ms, bytes.LongLength);
                    }
                    catch (ApiException e)
                    {
                        throw new RpcException("api_error", $"image upload failed: {e.DisplayMessage}");
                    }
                    catch (HttpRequestException e)
                    { throw new RpcException("network_error", e.Message); }

                    // The attachment stores the presign key, not a URL. Width and height are
                    // copied from the image entry and stay null when it has none.
                    attachments.Add(new AttachmentInputDto
                    {
                        ImageKey = presign.Key,
                        Width = JsonRpc.Int(img, "width"),
                        Height = JsonRpc.Int(img, "height"),
                    });
                }
            }

            var replies = new RepliesApiClient(settings);
            // Content is trimmed. Blank content, or an empty attachment list, is sent as null.
            var reply = await Api(token => replies.CreateReplyAsync(token, projectUuid, issueUuid,
                new ReplyCreateRequestDto
                {
                    Content = string.IsNullOrWhiteSpace(content) ? null : content.Trim(),
                    Attachments = attachments.Count > 0 ? attachments : null,
                }));
            return new { reply = ToDto(reply) };
        });

        rpc.On("replies.delete", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var replyUuid = JsonRpc.Str(p, "replyUuid")
                            ?? throw new RpcException("invalid_params", "replyUuid is required");
            var replies = new RepliesApiClient(settings);
            await Api(token => replies.DeleteReplyAsync(token, projectUuid, replyUuid));
            // On success the UI receives null; errors come from Api's mapping.
            return null;
        });
    }

    /// <summary>
    /// Reply shape for the web UI. Uuids are sent as strings, times in round-trip "o" format, and a
    /// missing image URL as an empty string.
    /// </summary>
    private static object ToDto(ReplyResponseDto r) => new
    {
        id = r.Id,
        uuid = r.Uuid.ToString(),
        issueUuid = r.IssueUuid.ToString(),
        content = r.Content,
        attachments = r.Attachments.Select(a => new { url = a.ImageUrl ?? string.Empty, width = a.Width, height = a.Height }).ToList(),
        createdBy = ToDto(r.CreatedBy),
        createdAt = r.CreatedAt.ToString("o"),
        editedAt = r.EditedAt?.ToString("o"),
    };

    private static object? ToDto(CreatedByDto? u) => u == null ? null : new { id = u.Id, name = u.Name, profileImageUrl = u.ProfileImageUrl };
    /// <summary>
    /// A null point or vector stays null, unlike an issue's position, which falls back to the
    /// origin.
    /// </summary>
    private static object? ToDto(Point3D? v) => v == null ? null : new { x = v.X, y = v.Y, z = v.Z };
    private static object? ToDto(Vector3D? v) => v == null ? null : new { x = v.X, y = v.Y, z = v.Z };
    /// <summary>
    /// Reads a numeric property as a double. A missing property or any non-number kind, including a
    /// numeric string, gives 0.
    /// </summary>
    private static double Num(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : 0;

    /// <summary>
    /// The webview's issue shape. A missing position is sent as the origin;
    /// camera position/forward stay null when the server sent none.
    /// </summary>
    private static object ToDto(IssueResponseDto i, string? modelUuid) => new
    {
        id = i.Id,
        number = i.Number,
        uuid = i.Uuid.ToString(),
        modelUuid = modelUuid ?? string.Empty,
        versionId = i.VersionId.ToString(),
        description = i.Description,
        solved = i.Solved,
        createdAt = i.CreatedAt.ToString("o"),
        solvedAt = i.SolvedAt?.ToString("o"),
        createdBy = ToDto(i.CreatedBy),
        position = new { x = i.Position?.X ?? 0, y = i.Position?.Y ?? 0, z = i.Position?.Z ?? 0 },
        cameraPosition = ToDto(i.CreatedUserPosition),
        cameraForward = ToDto(i.CreatedUserForward),
        replies = i.Replies.Select(ToDto).ToList(),
        repliesCount = i.Replies.Count,
    };

    private static object ToDto(AuthUser u) => new { id = u.Id, email = u.Email, name = u.Name, profileImageUrl = u.ProfileImageUrl };

    // ------------------------------------------------------------------ projects
    private static void InstallProjects(JsonRpc rpc)
    {
        var settings = ServerSettings.Instance;

        rpc.On("projects.list", async p =>
        {
            // Sort defaults to "created" and is forwarded as given.
            var sort = JsonRpc.Str(p, "sort") ?? "created";
            var client = new UsersApiClient(settings);
            var data = await Api(token => client.GetMyProjectsAsync(token, sort));
            return new { projects = data.Projects.Select(ToDto).ToList() };
        });

        rpc.On("projects.create", async p =>
        {
            // The name is trimmed; a missing or whitespace-only name is refused before any server
            // call.
            var name = (JsonRpc.Str(p, "name") ?? "").Trim();
            if (name.Length == 0) throw new RpcException("invalid_params", "name is required");
            var client = new ProjectsApiClient(settings);
            var data = await Api(token => client.CreateProjectAsync(token, new ProjectCreateRequestDto { Name = name }));
            // The new project is shaped with access "owner" through the ProjectResponseDto
            // overload.
            return new { project = ToDto(data, "owner") };
        });

        rpc.On("projects.rename", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            var name = (JsonRpc.Str(p, "name") ?? "").Trim();
            if (name.Length == 0) throw new RpcException("invalid_params", "name is required");
            var client = new ProjectsApiClient(settings);
            var data = await Api(token => client.UpdateProjectAsync(token, uuid, new ProjectUpdateRequestDto { Name = name }));
            return new { project = ToDto(data, "owner") };
        });

        rpc.On("projects.shares", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            var client = new ProjectsApiClient(settings);
            var data = await Api(token => client.GetSharesAsync(token, uuid));
            return new { shares = data.Shares.Select(ToDto).ToList() };
        });

        rpc.On("projects.share", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            // targetType defaults to "user". The email is read only for "user" and the team uuid
            // only for "team", and the required-field checks follow the same split.
            var targetType = JsonRpc.Str(p, "targetType") ?? "user";
            var req = new ShareCreateRequestDto
            {
                TargetType = targetType,
                Email = targetType == "user" ? (JsonRpc.Str(p, "email") ?? "").Trim().ToLowerInvariant() : null,
                TeamId = targetType == "team" ? JsonRpc.Str(p, "teamUuid") : null,
                Permission = JsonRpc.Str(p, "permission") ?? "viewer",
            };
            // Validation runs after the request is built, so a user share needs an email that is
            // non-empty after trimming and lowercasing. Any other target type reaches the server
            // with both Email and TeamId null.
            if (targetType == "user" && string.IsNullOrEmpty(req.Email)) throw new RpcException("invalid_params", "email is required");
            if (targetType == "team" && string.IsNullOrEmpty(req.TeamId)) throw new RpcException("invalid_params", "teamUuid is required");
            var client = new ProjectsApiClient(settings);
            var data = await Api(token => client.CreateShareAsync(token, uuid, req));
            return new { share = ToDto(data) };
        });

        rpc.On("projects.unshare", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            // shareId arrives as a string and must parse as a long; null or non-numeric text gives
            // invalid_params.
            if (!long.TryParse(JsonRpc.Str(p, "shareId"), out var shareId))
                throw new RpcException("invalid_params", "shareId is required");
            var client = new ProjectsApiClient(settings);
            await Api(token => client.DeleteShareAsync(token, uuid, shareId));
            return null;
        });

        rpc.On("projects.delete", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            var client = new ProjectsApiClient(settings);
            await Api(token => client.DeleteProjectAsync(token, uuid));
            return null;
        });
    }

    // ------------------------------------------------------------------ conversions
    // Conversion job payloads are forwarded as the server sent them.
    private static void InstallConversions(JsonRpc rpc)
    {
        var settings = ServerSettings.Instance;

        // Active jobs across every project the user can access, in server order.
        rpc.On("conversions.active", async _ =>
        {
            var client = new UsersApiClient(settings);
            // activeOnly asks the server for active jobs only; the results are mapped through the
            // ConversionJobDto ToDto.
            var data = await Api(token => client.GetMyConversionsAsync(token, activeOnly: true));
            return new { conversions = data.Conversions.Select(ToDto).ToList() };
        });

        rpc.On("conversions.get", async p =>
        {
            var projectUuid = JsonRpc.Str(p, "projectUuid")
                              ?? throw new RpcException("invalid_params", "projectUuid is required");
            var jobId = JsonRpc.Str(p, "jobId")
                        ?? throw new RpcException("invalid_params", "jobId is required");
            var client = new ConversionsApiClient(settings);
            var job = await Api(token => client.GetAsync(token, projectUuid, jobId));
            // Both projectUuid and jobId are required; the job is returned in the same shape as an
            // entry in conversions.active.
            return new { conversion = ToDto(job) };
        });
    }

    /// <summary>DTO holds no secrets; ids are strings.</summary>
    private static object ToDto(ConversionJobDto j) => new
    {
        id = j.Id,
        status = j.Status,
        filename = j.Filename,
        model3dProjectId = j.Model3dProjectId,
        model3dId = j.Model3dId,
        isNewModel3d = j.IsNewModel3d,
        versionId = j.VersionId,
        phase = j.Phase,
        progress = j.Progress,
        phaseMessage = j.PhaseMessage,
        error = j.Error,
        createdAt = j.CreatedAt?.ToString("o"),
    };

    // ------------------------------------------------------------------ teams
    private static void InstallTeams(JsonRpc rpc)
    {
        var settings = ServerSettings.Instance;

        rpc.On("teams.list", async p =>
        {
            var client = new TeamsApiClient(settings);
            var data = await Api(token => client.GetMyTeamsAsync(token));
            // Team entries keep server order and use the TeamDto shape, with createdBy reduced to
            // a name.
            return new { teams = data.Teams.Select(ToDto).ToList() };
        });

        rpc.On("teams.projects", async p =>
        {
            var uuid = JsonRpc.Str(p, "uuid") ?? throw new RpcException("invalid_params", "uuid is required");
            var client = new TeamsApiClient(settings);
            var data = await Api(token => client.GetTeamProjectsAsync(token, uuid));
            // Projects of one team use the ProjectAccessibleDto shape, the same as projects.list.
            return new { projects = data.Projects.Select(ToDto).ToList() };
        });
    }

    // uuid stays a string; createdBy carries only the creator's name.
    private static object ToDto(TeamDto t) => new
    {
        uuid = t.Uuid,
        title = t.Title,
        description = t.Description,
        accentColor = t.AccentColor,
        coverImageUrl = t.CoverImageUrl,
        memberCount = t.MemberCount,
        memberPreviews = t.MemberPreviews.Select(m => new
        {
            id = m.Id,
            name = m.Name,
            profileImageUrl = m.ProfileImageUrl,
        }).ToList(),
        projectCount = t.ProjectCount,
        myRole = t.MyRole,
        startDate = t.StartDate,
        endDate = t.EndDate,
        createdBy = t.CreatedBy?.Name,
        createdAt = t.CreatedAt?.ToString("o"),
    };

    /// <summary>
    /// access falls back to "owner" when the server leaves it empty. issues is an {open, solved}
    /// pair only when both counts are present, and null otherwise.
    /// </summary>
    private static object ToDto(ProjectAccessibleDto p) => new
    {
        uuid = p.Uuid,
        name = p.Title,
        thumbnailUrl = p.ThumbnailUrl,
        createdAt = p.CreatedAt.ToString("o"),
        updatedAt = p.UpdatedAt.ToString("o"),
        access = string.IsNullOrEmpty(p.Access) ? "owner" : p.Access,
        createdBy = p.CreatedBy?.Name,
        sharedVia = p.SharedVia,
        sharedViaTeams = p.SharedViaTeams.Select(t => t.Title).ToList(),
        sourceApplications = p.SourceApplications,
        issues = p.OpenIssueCount is { } open && p.SolvedIssueCount is { } solved
            ? new { open, solved }
            : null,
    };

    /// <summary>
    /// The display name falls back from the user's name to the team title, then the bare email,
    /// then an empty string. The avatar prefers the user's profile image over the team cover.
    /// </summary>
    private static object ToDto(ShareDto s) => new
    {
        id = s.Id,
        targetType = s.Target.Type,
        teamUuid = s.Target.TeamUuid,
        name = s.Target.User?.Name ?? s.Target.TeamTitle ?? s.Target.Email ?? string.Empty,
        email = s.Target.User?.Email ?? s.Target.Email,
        avatarUrl = s.Target.User?.ProfileImageUrl ?? s.Target.TeamCoverImageUrl,
        permission = s.Permission,
        status = s.Status,
        createdAt = s.CreatedAt?.ToString("o"),
    };

    /// <summary>
    /// Matches the shape of the ProjectAccessibleDto overload, with the caller's access value and
    /// empty sharing fields, but it has no issues property.
    /// </summary>
    private static object ToDto(ProjectResponseDto p, string access) => new
    {
        uuid = p.Uuid,
        name = p.Title,
        thumbnailUrl = p.ThumbnailUrl,
        createdAt = p.CreatedAt.ToString("o"),
        updatedAt = p.UpdatedAt.ToString("o"),
        access = access,
        createdBy = p.CreatedBy?.Name,
        sharedVia = (string?)null,
        sharedViaTeams = new List<string>(),
        sourceApplications = new List<string>(),
    };

    /// <summary>Runs a call with the current token and maps failures to RpcExceptions.</summary>
    internal static async Task<T> Api<T>(Func<string, Task<T>> call)
    {
        // Login is checked before the call, so a logged-out user gets unauthorized without any
        // network request.
        if (!AuthTokenService.Instance.IsLoggedIn)
            throw new RpcException("unauthorized", "login required");
        try
        {
            // The token service supplies the token, possibly after a refresh, and passes it to the
            // call delegate as its string argument.
            return await AuthTokenService.Instance.ExecuteWithTokenRefreshAsync(call);
        }
        catch (ApiException e)
        {
            // A server error code wins. Without one, HTTP 401 becomes unauthorized and any other
            // status becomes api_error. The message prefers the server's text over the display
            // text.
            throw new RpcException(e.ErrorCode ?? (e.Status == 401 ? "unauthorized" : "api_error"),
                e.ServerMessage ?? e.DisplayMessage);
        }
        catch (UnauthorizedAccessException e)
        { throw new RpcException("unauthorized", e.Message); }
        catch (TaskCanceledException)
        { throw new RpcException("timeout", "the server did not respond in time"); }
        catch (HttpRequestException e)
        { throw new RpcException("network_error", e.Message); }
    }

    /// <summary>Plain download client, separate from the authenticated API clients.</summary>
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromMinutes(2) };
}
