// Stand-in for the plug-in's web back end: a minimal API over the in-memory Store (Store.cs).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using QRCoder;

/// <summary>The stand-in back end. Program.cs runs it; tests start it in-process.</summary>
public static class StandInServer
{
    /// <summary>
    /// Args as on the command line: --urls (default http://127.0.0.1:5080), --ui-version (1.0.1),
    /// --min-shell-version (1.0.0), --token-lifetime (access-token seconds, 900).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        builder.WebHost.UseUrls(cfg["urls"] ?? "http://127.0.0.1:5080");
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();

        var dir = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location)!;
        var s = Store.Load(Path.Combine(dir, "seed.json"));
        s.TokenLifetime = int.Parse(cfg["token-lifetime"] ?? "900");
        var (uiVersion, minShell) = (cfg["ui-version"] ?? "1.0.1", cfg["min-shell-version"] ?? "1.0.0");
        var bundleDir = Path.Combine(dir, "ui-bundle");
        var bundle = Directory.GetFiles(bundleDir, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(bundleDir, f).Replace('\\', '/'), File.ReadAllBytes);
        var files = bundle.Select(f => new { path = f.Key, sha256 = Convert.ToHexString(SHA256.HashData(f.Value)).ToLowerInvariant() }).ToList();
        var types = new FileExtensionContentTypeProvider();

        // One request at a time keeps the state consistent; an HttpError becomes its error body.
        var gate = new SemaphoreSlim(1);
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try { await next(c); }
            catch (HttpError e) { c.Response.StatusCode = e.Status; await c.Response.WriteAsJsonAsync(e.Body); }
            finally { gate.Release(); }
        });

        // Every route on api needs a valid bearer access token.
        var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            ctx.HttpContext.Items["me"] = s.Authenticate(ctx.HttpContext);
            return await next(ctx);
        });
        User Me(HttpContext c) => (((User, Tok))c.Items["me"]!).Item1;

        // ---- sign-in -------------------------------------------------------------------------
        app.MapPost("/auth/session", (JsonObject b) =>
        {
            var u = s.Seed.Users.FirstOrDefault(x => x.Email.Equals(Str(b, "email"), StringComparison.OrdinalIgnoreCase) && x.Password == Str(b, "password"))
                    ?? throw new HttpError(401, "Incorrect email or password", "invalid_credentials");
            return s.IssueTokens(u);
        });
        api.MapDelete("/auth/session", (HttpContext c) =>
        {
            var session = (((User, Tok))c.Items["me"]!).Item2.Session;
            foreach (var k in s.Tokens.Where(t => t.Value.Session == session).Select(t => t.Key).ToList()) s.Tokens.Remove(k);
            return Results.NoContent();
        });
        app.MapPost("/auth/session/refresh", (JsonObject b) =>
        {
            var rt = Str(b, "refresh_token") ?? "";
            if (!s.Tokens.TryGetValue(rt, out var t) || t.Access) throw new HttpError(401, "Invalid or used refresh token", "invalid_refresh_token");
            s.Tokens.Remove(rt);
            return s.IssueTokens(s.UserById(t.UserId), t.Session);
        });
        api.MapGet("/auth/session/verify", (HttpContext c) => new { valid = true, user_id = Me(c).Id, email = Me(c).Email });

        // ---- VR tickets ----------------------------------------------------------------------
        api.MapPost("/auth/vr-tickets", (HttpContext c) =>
        {
            var id = Store.Rand(6);
            s.Tickets[id] = new Ticket { UserId = Me(c).Id, Expires = DateTime.UtcNow.AddSeconds(300) };
            return new { ticket_id = id, expires_in = 300, qr_image_path = $"/auth/vr-ticket/{id}/qr" };
        });
        app.MapGet("/auth/vr-ticket/{id}/qr", (string id) => s.Tickets.ContainsKey(id)
            ? Results.Bytes(new PngByteQRCode(QRCodeGenerator.GenerateQrCode(id, QRCodeGenerator.ECCLevel.M)).GetGraphic(10), "image/png")
            : throw new HttpError(404, "Ticket not found", "ticket_not_found"));
        app.MapPost("/auth/vr-ticket/{id}/redeem", (string id) =>
        {
            var t = s.Tickets.GetValueOrDefault(id) ?? throw new HttpError(404, "Ticket not found", "ticket_not_found");
            if (t.Used || t.Expires < DateTime.UtcNow) throw new HttpError(410, "Ticket expired or already used", "ticket_expired");
            t.Used = true;
            var u = s.UserById(t.UserId);
            var tokens = s.IssueTokens(u);
            tokens["email"] = u.Email;
            return tokens;
        });

        // ---- companion website -----------------------------------------------------------------
        // The stand-in browser is signed in as the first seeded user.
        app.MapGet("/web/plugin-login", (string? code, string? redirect_uri) =>
        {
            if (string.IsNullOrEmpty(code) || !Uri.TryCreate(redirect_uri, UriKind.Absolute, out var r) || r.Scheme != "http" || !r.IsLoopback)
                return Results.Content(Page("Sign-in link is not valid", "It needs a code and a loopback redirect_uri (http://127.0.0.1:port/...)."), "text/html", statusCode: 400);
            var u = s.Seed.Users[0];
            var t = s.IssueTokens(u);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri!, new Dictionary<string, string?>
            {
                ["code"] = code, ["access_token"] = (string?)t["access_token"], ["refresh_token"] = (string?)t["refresh_token"], ["email"] = u.Email,
            }));
        });
        // Every other website page is a placeholder that shows only its path.
        app.MapGet("/web/{**path}", (string? path) => Results.Content(Page("Stand-in website", "/web/" + path), "text/html"));

        // ---- users and teams -----------------------------------------------------------------
        api.MapGet("/user/me", (HttpContext c) => s.UserJson(Me(c)));
        api.MapGet("/user/me/quota", (HttpContext c) =>
        {
            var u = Me(c);
            var tier = s.Seed.Tiers[u.Tier];
            var current = s.Projects.Count(p => p.OwnerId == u.Id);
            return new
            {
                tier = u.Tier, tier_display_name = tier.DisplayName, organization = u.Organization == null ? null : new { name = u.Organization },
                projects = new { current, max = tier.MaxProjects, exceeded = current >= tier.MaxProjects },
                model3ds_per_project = tier.Model3dsPerProject,
            };
        });
        api.MapGet("/user/me/projects", (HttpContext c, string? sort) => new
        {
            projects = s.Visible(Me(c)).OrderByDescending(p => sort == "recent" ? p.LastActivityAt : p.CreatedAt).Select(p => s.AccessibleJson(p, Me(c))).ToList(),
        });
        api.MapGet("/user/me/conversions", (HttpContext c, bool? active_only) => new
        {
            conversions = s.Jobs.Values.Where(j => j.UserId == Me(c).Id && (active_only != true || j.Status is not ("completed" or "failed")))
                .OrderByDescending(j => j.CreatedAt).Select(Store.JobJson).ToList(),
        });
        api.MapGet("/user/me/teams", (HttpContext c) => new { teams = s.TeamsOf(Me(c)).Select(t => s.TeamJson(t, Me(c))).ToList() });
        api.MapGet("/team/{uuid}/projects", (HttpContext c, string uuid) =>
        {
            var team = s.Seed.Teams.FirstOrDefault(t => t.Uuid == uuid) ?? throw new HttpError(404, "Team not found");
            if (!team.MemberIds.Contains(Me(c).Id)) throw new HttpError(403, "Not a member of this team", "forbidden");
            var ids = s.Shares.Where(x => x.TeamUuid == uuid).Select(x => x.Project).ToHashSet();
            return new { projects = s.Projects.Where(p => ids.Contains(p.Uuid)).Select(p => s.AccessibleJson(p, Me(c))).ToList() };
        });

        // ---- projects and shares -------------------------------------------------------------
        api.MapGet("/projects", (HttpContext c) => new { projects = s.Visible(Me(c)).Select(s.ProjectJson).ToList() });
        api.MapPost("/projects", (HttpContext c, JsonObject b) =>
        {
            var title = Str(b, "title")?.Trim();
            if (string.IsNullOrEmpty(title)) throw new HttpError(400, "title is required");
            var now = DateTime.UtcNow;
            var p = new Project { Id = s.Next(), Uuid = Guid.NewGuid(), Title = title, Description = Str(b, "description"), OwnerId = Me(c).Id, CreatedAt = now, UpdatedAt = now, LastActivityAt = now };
            s.Projects.Add(p);
            return s.ProjectJson(p);
        });
        api.MapGet("/project/{p}", (HttpContext c, Guid p) => s.DetailJson(s.FindProject(p, Me(c)), Me(c)));
        api.MapPatch("/project/{p}", (HttpContext c, Guid p, JsonObject b) =>
        {
            var pr = s.FindProject(p, Me(c), owner: true);
            if (Str(b, "title")?.Trim() is { Length: > 0 } t) pr.Title = t;
            if (b.ContainsKey("description")) pr.Description = Str(b, "description");
            pr.UpdatedAt = pr.LastActivityAt = DateTime.UtcNow;
            return s.ProjectJson(pr);
        });
        api.MapDelete("/project/{p}", (HttpContext c, Guid p) =>
        {
            s.FindProject(p, Me(c), owner: true);
            s.Projects.RemoveAll(x => x.Uuid == p);
            s.Shares.RemoveAll(x => x.Project == p);
            s.Models.RemoveAll(x => x.Project == p);
            s.Issues.RemoveAll(x => x.Project == p);
            s.Replies.RemoveAll(x => x.Project == p);
            return new { message = "Project deleted", uuid = p };
        });
        api.MapGet("/project/{p}/shares", (HttpContext c, Guid p) =>
        {
            s.FindProject(p, Me(c));
            return new { shares = s.Shares.Where(x => x.Project == p).Select(s.ShareJson).ToList() };
        });
        // A user share by email (an unknown email gives a pending share), or a team share by teamId.
        api.MapPost("/project/{p}/shares", (HttpContext c, Guid p, JsonObject b) =>
        {
            s.FindProject(p, Me(c), owner: true);
            var share = new Share { Id = s.Next(), Project = p, Type = Str(b, "targetType") ?? "user", Permission = Str(b, "permission") ?? "viewer", CreatedAt = DateTime.UtcNow };
            if (share.Type == "team")
                share.TeamUuid = s.Seed.Teams.FirstOrDefault(t => t.Uuid == Str(b, "teamId"))?.Uuid ?? throw new HttpError(404, "Team not found");
            else
            {
                share.Email = Str(b, "email")?.Trim().ToLowerInvariant() ?? throw new HttpError(400, "email is required");
                share.UserId = s.Seed.Users.FirstOrDefault(u => u.Email.Equals(share.Email, StringComparison.OrdinalIgnoreCase))?.Id;
                if (share.UserId == null) share.Status = "pending";
            }
            s.Shares.Add(share);
            return s.ShareJson(share);
        });
        api.MapDelete("/project/{p}/share/{id}", (HttpContext c, Guid p, long id) =>
        {
            s.FindProject(p, Me(c), owner: true);
            if (s.Shares.RemoveAll(x => x.Project == p && x.Id == id) == 0) throw new HttpError(404, "Share not found");
            return new { message = "Share removed" };
        });

        // ---- models --------------------------------------------------------------------------
        api.MapGet("/project/{p}/model3des", (HttpContext c, Guid p) =>
        {
            s.FindProject(p, Me(c));
            return new { model3ds = s.Models.Where(m => m.Project == p).Select(Store.ModelJson).ToList() };
        });
        api.MapPatch("/project/{p}/model3d/{m}", (HttpContext c, Guid p, string m, JsonObject b) =>
        {
            var model = s.FindModel(p, m, Me(c));
            if (Str(b, "title") is { Length: > 0 } t) model.Title = t;
            if (b.TryGetPropertyValue("offset", out var o)) model.Offset = o?.Deserialize<Vec>(); // explicit null clears it
            return Store.ModelJson(model);
        });
        api.MapGet("/project/{p}/model3d/{m}/versions", (HttpContext c, Guid p, string m) =>
        {
            var model = s.FindModel(p, m, Me(c));
            return new
            {
                model3dId = model.Uuid, currentVersionId = model.Versions.LastOrDefault()?.Id,
                versions = model.Versions.AsEnumerable().Reverse().Select(Store.VersionJson).ToList(), total = model.Versions.Count,
            };
        });
        api.MapGet("/project/{p}/model3d/{m}/source", (HttpContext c, Guid p, string m) =>
        {
            var v = s.FindModel(p, m, Me(c)).Versions.LastOrDefault() ?? throw new HttpError(404, "The model has no version");
            return new { downloadUrl = $"{Root(c)}/blob/{v.Key}", filename = v.Filename, versionId = v.Id, sourceBytes = v.Bytes };
        });

        // ---- issues and replies --------------------------------------------------------------
        api.MapGet("/project/{p}/model3d/{m}/issues", (HttpContext c, Guid p, string m) =>
        {
            var model = s.FindModel(p, m, Me(c));
            return new { issues = s.Issues.Where(i => i.Model == model).Select(i => s.IssueJson(i, Root(c))).ToList() };
        });
        api.MapGet("/project/{p}/model3d/{m}/version/{v}/issues", (HttpContext c, Guid p, string m, string v) =>
        {
            var model = s.FindModel(p, m, Me(c));
            return new { issues = s.Issues.Where(i => i.Model == model && i.VersionId == v).Select(i => s.IssueJson(i, Root(c))).ToList() };
        });
        api.MapPost("/project/{p}/model3d/{m}/version/{v}/issues", (HttpContext c, Guid p, string m, string v, JsonObject b) =>
        {
            var model = s.FindModel(p, m, Me(c));
            if (model.Versions.All(x => x.Id != v)) throw new HttpError(404, "Version not found");
            var now = DateTime.UtcNow;
            var issue = new Issue
            {
                Id = s.Next(), Number = s.Issues.Where(i => i.Project == p).Select(i => i.Number).DefaultIfEmpty().Max() + 1,
                Uuid = Guid.NewGuid(), Project = p, Model = model, VersionId = v, Description = Str(b, "description"), AuthorId = Me(c).Id, CreatedAt = now,
                Position = V(b, "position"), UserPosition = V(b, "created_user_position"), UserForward = V(b, "created_user_forward"),
            };
            s.Issues.Add(issue);
            s.FindProject(p, Me(c)).LastActivityAt = now;
            return s.IssueJson(issue, Root(c));
        });
        api.MapGet("/project/{p}/issue/{i}", (HttpContext c, Guid p, Guid i) => s.IssueJson(s.FindIssue(p, i, Me(c)), Root(c)));
        api.MapPatch("/project/{p}/issue/{i}", (HttpContext c, Guid p, Guid i, JsonObject b) =>
        {
            var issue = s.FindIssue(p, i, Me(c));
            if (b["solved"] is JsonValue sv && sv.TryGetValue(out bool solved) && solved != issue.Solved)
                (issue.Solved, issue.SolvedAt) = (solved, solved ? DateTime.UtcNow : null);
            if (Str(b, "description") is { } d) (issue.Description, issue.EditedAt) = (d, DateTime.UtcNow);
            return s.IssueJson(issue, Root(c));
        });
        api.MapDelete("/project/{p}/issue/{i}", (HttpContext c, Guid p, Guid i) =>
        {
            s.Issues.Remove(s.FindIssue(p, i, Me(c)));
            s.Replies.RemoveAll(r => r.Issue == i);
            return new { message = "Issue deleted" };
        });
        api.MapGet("/project/{p}/issue/{i}/replies", (HttpContext c, Guid p, Guid i) =>
        {
            s.FindIssue(p, i, Me(c));
            return new { replies = s.Replies.Where(r => r.Issue == i).Select(r => s.ReplyJson(r, Root(c))).ToList() };
        });
        // Attachments name uploaded images by key; every key must be in the blob store.
        api.MapPost("/project/{p}/issue/{i}/replies", (HttpContext c, Guid p, Guid i, JsonObject b) =>
        {
            s.FindIssue(p, i, Me(c));
            var atts = (b["attachments"] as JsonArray ?? new()).Select(a => new Att(Str(a, "imageKey") ?? "", Int(a, "width"), Int(a, "height"))).ToList();
            if (atts.FirstOrDefault(a => !s.Blobs.ContainsKey(a.Key)) is { } missing)
                throw new HttpError(400, $"Unknown image key: {missing.Key}", "unknown_image_key");
            var r = new Reply { Id = s.Next(), Uuid = Guid.NewGuid(), Issue = i, Project = p, Content = Str(b, "content"), AuthorId = Me(c).Id, CreatedAt = DateTime.UtcNow, Attachments = atts };
            s.Replies.Add(r);
            return s.ReplyJson(r, Root(c));
        });
        Reply OwnReply(HttpContext c, Guid p, Guid r)
        {
            s.FindProject(p, Me(c));
            var reply = s.Replies.FirstOrDefault(x => x.Project == p && x.Uuid == r) ?? throw new HttpError(404, "Reply not found");
            return reply.AuthorId == Me(c).Id ? reply : throw new HttpError(403, "Only the author can change this reply", "forbidden");
        }
        api.MapPatch("/project/{p}/reply/{r}", (HttpContext c, Guid p, Guid r, JsonObject b) =>
        {
            var reply = OwnReply(c, p, r);
            if (Str(b, "content") is { } t) (reply.Content, reply.EditedAt) = (t, DateTime.UtcNow);
            return s.ReplyJson(reply, Root(c));
        });
        api.MapDelete("/project/{p}/reply/{r}", (HttpContext c, Guid p, Guid r) =>
        {
            s.Replies.Remove(OwnReply(c, p, r));
            return new { message = "Reply deleted" };
        });

        // ---- uploads (presigned blob store on this server) -----------------------------------
        string Presign(HttpContext c, string key, string contentType, long size)
        {
            var sig = Store.Rand(16);
            s.Presigns[key] = new Presign(contentType, size, sig);
            return $"{Root(c)}/blob/{key}?sig={sig}";
        }
        api.MapPost("/uploads/presign", (HttpContext c, JsonObject b) =>
        {
            var ct = Str(b, "contentType");
            if (string.IsNullOrEmpty(ct)) throw new HttpError(400, "contentType is required");
            var key = $"{Str(b, "kind") ?? "file"}/{Guid.NewGuid():N}";
            return new { key, uploadUrl = Presign(c, key, ct, Long(b, "size") ?? 0), contentType = ct };
        });
        app.MapPut("/blob/{**key}", async (HttpContext c, string key) =>
        {
            if (!s.Presigns.TryGetValue(key, out var ps) || ps.Sig != c.Request.Query["sig"])
                throw new HttpError(403, "Invalid or missing signature", "signature_mismatch");
            if (c.Request.ContentType != ps.ContentType)
                throw new HttpError(403, "Content-Type does not match the presigned one", "signature_mismatch");
            if (c.Request.ContentLength != ps.Size)
                throw new HttpError(400, "Content-Length does not match the presigned size", "size_mismatch");
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            s.Blobs[key] = new Blob(ps.ContentType, ms.ToArray());
            return Results.Ok();
        });
        app.MapGet("/blob/{**key}", (string key) => s.Blobs.TryGetValue(key, out var bl)
            ? Results.Bytes(bl.Bytes, bl.ContentType) : throw new HttpError(404, "Not found"));

        // ---- conversions (the conversion itself is not rebuilt: commit completes the job) ----
        api.MapPost("/project/{p}/conversions", (HttpContext c, Guid p, JsonObject b) =>
        {
            s.FindProject(p, Me(c));
            var id = Guid.NewGuid().ToString("N");
            var job = new Job
            {
                Id = id, Project = p, UserId = Me(c).Id, Filename = Str(b, "filename") ?? "model", SourceApplication = Str(b, "sourceApplication") ?? "",
                Model3dId = Str(b, "model3dId"), SourceKey = $"conversion/{id}", CreatedAt = DateTime.UtcNow,
            };
            s.Jobs[id] = job;
            var url = Presign(c, job.SourceKey, "application/octet-stream", Long(b, "size") ?? 0);
            return new { jobId = id, model3dId = job.Model3dId ?? "", sourceKey = job.SourceKey, uploadUrl = url };
        });
        Job FindJob(HttpContext c, Guid p, string id)
        {
            s.FindProject(p, Me(c));
            return s.Jobs.GetValueOrDefault(id) is { } j && j.Project == p ? j : throw new HttpError(404, "Conversion job not found");
        }
        // Adds a version to the job's model3dId, or creates a model titled after the file.
        api.MapPost("/project/{p}/conversion/{id}/commit", (HttpContext c, Guid p, string id) =>
        {
            var job = FindJob(c, p, id);
            if (job.Status != "pending") return Store.JobJson(job);
            var blob = s.Blobs.GetValueOrDefault(job.SourceKey) ?? throw new HttpError(400, "The source file has not been uploaded", "source_missing");
            var now = DateTime.UtcNow;
            var model = string.IsNullOrEmpty(job.Model3dId) ? null : s.FindModel(p, job.Model3dId, Me(c));
            job.IsNew = model == null;
            if (model == null)
                s.Models.Add(model = new Model { Id = s.Next(), Uuid = Guid.NewGuid().ToString(), Project = p, Title = Path.GetFileNameWithoutExtension(job.Filename), SourceApplication = job.SourceApplication, CreatedAt = now });
            var v = new ModelVersion { Id = Guid.NewGuid().ToString(), Filename = job.Filename, Key = job.SourceKey, SourceApplication = job.SourceApplication, Bytes = blob.Bytes.LongLength, Message = $"Uploaded {job.Filename}", CreatedAt = now };
            model.Versions.Add(v);
            (job.Status, job.Model3dId, job.VersionId) = ("completed", model.Uuid, v.Id);
            s.FindProject(p, Me(c)).LastActivityAt = now;
            return Store.JobJson(job);
        });
        api.MapGet("/project/{p}/conversion/{id}", (HttpContext c, Guid p, string id) => Store.JobJson(FindJob(c, p, id)));

        // ---- UI bundle -----------------------------------------------------------------------
        app.MapGet("/ui/manifest.json", (HttpContext c) => new
        {
            latest = uiVersion, bundleUrl = $"{Root(c)}/ui/bundle", minShellVersion = new Dictionary<string, string> { ["rhino"] = minShell }, files,
        });
        app.MapGet("/ui/bundle/{**path}", (string path) => bundle.TryGetValue(path, out var bytes)
            ? Results.Bytes(bytes, types.TryGetContentType(path, out var ct) ? ct : "application/octet-stream") : throw new HttpError(404, "Not found"));

        return app;
    }

    static string Root(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
    static string? Str(JsonNode? b, string k) => (b as JsonObject)?[k] is JsonValue v && v.TryGetValue(out string? x) ? x : null;
    static long? Long(JsonNode? b, string k) => (b as JsonObject)?[k] is JsonValue v && v.TryGetValue(out long x) ? x : null;
    static int? Int(JsonNode? b, string k) => (b as JsonObject)?[k] is JsonValue v && v.TryGetValue(out int x) ? x : null;
    static Vec V(JsonObject b, string k) => b[k]?.Deserialize<Vec>() ?? new Vec(0, 0, 0);
    static string Page(string title, string text) =>
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(text)}</p></body></html>";
}
