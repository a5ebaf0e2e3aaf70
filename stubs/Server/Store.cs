// Stand-in for the plug-in's web back end: the in-memory state (seeded from seed.json) and the
// JSON shapes the plug-in's REST clients read.
using System.Security.Cryptography;
using System.Text.Json;

internal record Vec(double x, double y, double z);
internal record Att(string Key, int? Width, int? Height);
internal record Blob(string ContentType, byte[] Bytes);
internal record Presign(string ContentType, long Size, string Sig);
internal record Tok(bool Access, int UserId, DateTime Expires, string Session);

internal class HttpError(int status, string message, string? code = null) : Exception(message)
{
    public int Status => status;
    public object Body => code == null ? new { detail = Message } : new { detail = new { error_code = code, message = Message } };
}

// Seeded (seed.json): tiers with limits (null = unlimited), users, teams.
internal record Tier(string DisplayName, int? MaxProjects, int? Model3dsPerProject);
internal record User(int Id, string Email, string Password, string Name, string Tier, string? Organization);
internal record Team(string Uuid, string Title, string? Description, string? AccentColor, int OwnerId, List<int> MemberIds)
{
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
}
internal record Seed(Dictionary<string, Tier> Tiers, List<User> Users, List<Team> Teams);
internal class Project { public int Id, OwnerId; public Guid Uuid; public string Title = ""; public string? Description; public DateTime CreatedAt, UpdatedAt, LastActivityAt; }
internal class Share { public long Id; public Guid Project; public string Type = "user", Permission = "viewer", Status = "active"; public int? UserId; public string? Email, TeamUuid; public DateTime CreatedAt; }
internal class ModelVersion { public string Id = "", Filename = "", Key = "", SourceApplication = ""; public string? Message; public long Bytes; public DateTime CreatedAt; }
internal class Model { public int Id; public string Uuid = "", Title = "", SourceApplication = ""; public Guid Project; public Vec? Offset; public DateTime CreatedAt; public List<ModelVersion> Versions = new(); }
internal class Issue
{
    public int Id, Number, AuthorId; public Guid Uuid, Project; public Model Model = null!; public string VersionId = "";
    public Vec Position = null!, UserPosition = null!, UserForward = null!; public string? Description;
    public bool Solved; public DateTime CreatedAt; public DateTime? SolvedAt, EditedAt;
}
internal class Reply { public int Id, AuthorId; public Guid Uuid, Issue, Project; public string? Content; public DateTime CreatedAt; public DateTime? EditedAt; public List<Att> Attachments = new(); }
internal class Job
{
    public string Id = "", Filename = "", SourceApplication = "", SourceKey = "", Status = "pending"; public Guid Project; public int UserId;
    public string? Model3dId, VersionId; public bool? IsNew; public DateTime CreatedAt;
}
internal class Ticket { public int UserId; public DateTime Expires; public bool Used; }

internal class Store
{
    public Seed Seed = null!;
    public int TokenLifetime = 900;
    public readonly List<Project> Projects = new();
    public readonly List<Share> Shares = new();
    public readonly List<Model> Models = new();
    public readonly List<Issue> Issues = new();
    public readonly List<Reply> Replies = new();
    public readonly Dictionary<string, Job> Jobs = new();
    public readonly Dictionary<string, Tok> Tokens = new();
    public readonly Dictionary<string, Ticket> Tickets = new();
    public readonly Dictionary<string, Presign> Presigns = new();
    public readonly Dictionary<string, Blob> Blobs = new();
    int _seq;
    public int Next() => ++_seq;

    public static Store Load(string path) => new()
    {
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!
    };

    public static string Rand(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public User UserById(int id) => Seed.Users.First(u => u.Id == id);

    /// <summary>A new access/refresh pair for the session (a new session when none is given).</summary>
    public Dictionary<string, object?> IssueTokens(User u, string? session = null)
    {
        session ??= Rand(8);
        var access = Rand(24);
        var refresh = Rand(24);
        Tokens[access] = new Tok(true, u.Id, DateTime.UtcNow.AddSeconds(TokenLifetime), session);
        Tokens[refresh] = new Tok(false, u.Id, DateTime.MaxValue, session);
        return new() { ["access_token"] = access, ["refresh_token"] = refresh, ["token_type"] = "bearer", ["expires_in"] = TokenLifetime };
    }

    /// <summary>The bearer token's user; 401 when it is missing, unknown or expired.</summary>
    public (User User, Tok Tok) Authenticate(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            throw new HttpError(401, "Not authenticated", "not_authenticated");
        if (!Tokens.TryGetValue(h[7..].Trim(), out var t) || !t.Access)
            throw new HttpError(401, "Invalid token", "invalid_token");
        if (t.Expires < DateTime.UtcNow)
            throw new HttpError(401, "Token expired", "token_expired");
        return (UserById(t.UserId), t);
    }

    public IEnumerable<Team> TeamsOf(User u) => Seed.Teams.Where(t => t.MemberIds.Contains(u.Id));

    /// <summary>"owner", the best share permission the user has, or null for no access.</summary>
    public string? Access(Project p, User u)
    {
        if (p.OwnerId == u.Id) return "owner";
        return Shares.Where(s => s.Project == p.Uuid && (s.UserId == u.Id || TeamsOf(u).Any(t => t.Uuid == s.TeamUuid)))
            .Select(s => s.Permission).OrderBy(x => x == "editor" ? 0 : 1).FirstOrDefault();
    }

    /// <summary>The project when the user may see it (404 otherwise), and may change it when owner is asked (403 otherwise).</summary>
    public Project FindProject(Guid uuid, User u, bool owner = false)
    {
        var p = Projects.FirstOrDefault(x => x.Uuid == uuid);
        var access = p == null ? null : Access(p, u);
        if (p == null || access == null) throw new HttpError(404, "Project not found");
        if (owner && access != "owner") throw new HttpError(403, "Only the project owner can do this", "forbidden");
        return p;
    }

    public Model FindModel(Guid project, string uuid, User u)
    {
        FindProject(project, u);
        return Models.FirstOrDefault(m => m.Project == project && m.Uuid == uuid) ?? throw new HttpError(404, "Model not found");
    }

    public Issue FindIssue(Guid project, Guid uuid, User u)
    {
        FindProject(project, u);
        return Issues.FirstOrDefault(i => i.Project == project && i.Uuid == uuid) ?? throw new HttpError(404, "Issue not found");
    }

    public IEnumerable<Project> Visible(User u) => Projects.Where(p => Access(p, u) != null);

    // ---- JSON shapes -------------------------------------------------------------------------

    public object Who(int id) { var u = UserById(id); return new { id = u.Id, name = u.Name, profile_image_url = (string?)null }; }

    public object UserJson(User u) => new { id = u.Id, email = u.Email, name = u.Name, profile_image_url = (string?)null };

    public Dictionary<string, object?> ProjectJson(Project p) => new()
    {
        ["id"] = p.Id, ["uuid"] = p.Uuid, ["icon"] = null, ["title"] = p.Title, ["description"] = p.Description,
        ["created_at"] = p.CreatedAt, ["updated_at"] = p.UpdatedAt, ["last_activity_at"] = p.LastActivityAt,
        ["thumbnail_url"] = null, ["created_by"] = Who(p.OwnerId),
    };

    public Dictionary<string, object?> AccessibleJson(Project p, User u)
    {
        var d = ProjectJson(p);
        var access = Access(p, u);
        var shares = Shares.Where(s => s.Project == p.Uuid).ToList();
        var direct = shares.Any(s => s.UserId == u.Id);
        var issues = Issues.Where(i => i.Project == p.Uuid).ToList();
        d["access"] = access;
        d["sourceApplications"] = Models.Where(m => m.Project == p.Uuid).Select(m => m.SourceApplication).Distinct().ToList();
        d["sharedViaTeams"] = TeamsOf(u).Where(t => shares.Any(s => s.TeamUuid == t.Uuid)).Select(t => new { uuid = t.Uuid, title = t.Title }).ToList();
        d["sharedVia"] = access == "owner" ? null : direct ? "direct" : "team";
        d["sharedDirect"] = direct;
        d["openIssueCount"] = issues.Count(i => !i.Solved);
        d["solvedIssueCount"] = issues.Count(i => i.Solved);
        d["lastActivityAt"] = p.LastActivityAt;
        return d;
    }

    public Dictionary<string, object?> DetailJson(Project p, User u)
    {
        var d = ProjectJson(p);
        var shares = Shares.Where(s => s.Project == p.Uuid).ToList();
        var members = shares.Where(s => s.UserId != null).Select(s => s.UserId!.Value)
            .Concat(Seed.Teams.Where(t => shares.Any(s => s.TeamUuid == t.Uuid)).SelectMany(t => t.MemberIds))
            .Append(p.OwnerId).Distinct().Count();
        var access = Access(p, u);
        d["access"] = access;
        d["member_count"] = members;
        d["issue_count"] = Issues.Count(i => i.Project == p.Uuid);
        d["room_count"] = Models.Count(m => m.Project == p.Uuid);
        d["sharedVia"] = access == "owner" ? null : shares.Any(s => s.UserId == u.Id) ? "direct" : "team";
        d["textureBaseUrl"] = null;
        return d;
    }

    public object ShareJson(Share s)
    {
        var user = s.UserId is { } id ? UserById(id) : null;
        var team = Seed.Teams.FirstOrDefault(t => t.Uuid == s.TeamUuid);
        return new
        {
            id = s.Id,
            target = new
            {
                type = s.Type,
                user = user == null ? null : new { id = user.Id, name = user.Name, profile_image_url = (string?)null, email = user.Email },
                teamUuid = team?.Uuid, teamTitle = team?.Title, teamCoverImageUrl = (string?)null, email = s.Email,
            },
            permission = s.Permission, status = s.Status, createdAt = s.CreatedAt,
        };
    }

    public object TeamJson(Team t, User u) => new
    {
        uuid = t.Uuid, title = t.Title, description = t.Description, accentColor = t.AccentColor, coverImageUrl = (string?)null,
        member_count = t.MemberIds.Count, memberPreviews = t.MemberIds.Take(5).Select(Who).ToList(),
        project_count = Shares.Where(s => s.TeamUuid == t.Uuid).Select(s => s.Project).Distinct().Count(),
        my_role = t.OwnerId == u.Id ? "owner" : "member", start_date = (string?)null, end_date = (string?)null,
        created_by = Who(t.OwnerId), created_at = t.CreatedAt,
    };

    public static object ModelJson(Model m) => new
    {
        uuid = m.Uuid, title = m.Title, currentVersionId = m.Versions.LastOrDefault()?.Id,
        sourceApplication = m.SourceApplication, offset = m.Offset, createdAt = m.CreatedAt,
    };

    public static object VersionJson(ModelVersion v) => new { id = v.Id, message = v.Message, sourceApplication = v.SourceApplication, createdAt = v.CreatedAt };

    public object IssueJson(Issue i, string root) => new
    {
        id = i.Id, number = i.Number, uuid = i.Uuid, model3d_id = i.Model.Id, version_id = i.VersionId, project_uuid = i.Project,
        position = i.Position, created_by = Who(i.AuthorId), created_at = i.CreatedAt,
        created_user_position = i.UserPosition, created_user_forward = i.UserForward,
        description = i.Description, solved = i.Solved, edited_at = i.EditedAt, solved_at = i.SolvedAt,
        replies = Replies.Where(r => r.Issue == i.Uuid).Select(r => ReplyJson(r, root)).ToList(),
    };

    public object ReplyJson(Reply r, string root) => new
    {
        id = r.Id, uuid = r.Uuid, issue_uuid = r.Issue, content = r.Content, created_by = Who(r.AuthorId),
        created_at = r.CreatedAt, edited_at = r.EditedAt,
        attachments = r.Attachments.Select(a => new { imageKey = a.Key, imageUrl = $"{root}/blob/{a.Key}", width = a.Width, height = a.Height }).ToList(),
    };

    public static object JobJson(Job j) => new
    {
        id = j.Id, status = j.Status, filename = j.Filename, model3dProjectId = j.Status == "completed" ? j.Project.ToString() : null,
        model3dId = j.Model3dId, isNewModel3d = j.IsNew, versionId = j.VersionId,
        phase = j.Status == "completed" ? "done" : "waiting_upload", progress = j.Status == "completed" ? 1.0 : 0.0,
        phaseMessage = (string?)null, error = (string?)null, createdAt = j.CreatedAt,
    };
}
