/*
 * Defines the JSON shapes in which the API returns projects: a base record, a variant that adds
 * the caller's access and sharing details, and list wrappers around each. Property names follow
 * the server's keys, which mix snake_case and camelCase. The only logic is a derived owner check
 * on the access string.
 */
using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Base projection of a project as the API exposes it.
/// </summary>
public class ProjectResponseDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("uuid")]
    public Guid Uuid { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Not nullable, so a response without created_at leaves the default DateTime instead of
    /// failing; UpdatedAt behaves the same way.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime UpdatedAt { get; set; }

    [JsonPropertyName("last_activity_at")]
    public DateTime? LastActivityAt { get; set; }

    [JsonPropertyName("thumbnail_url")]
    public string? ThumbnailUrl { get; set; }

    [JsonPropertyName("created_by")]
    public CreatedByDto? CreatedBy { get; set; }
}

/// <summary>
/// Project plus the caller-relative access role and linked source applications.
/// The two issue counters may be absent and then stay null.
/// </summary>
public class ProjectAccessibleDto : ProjectResponseDto
{
    /// <summary>
    /// Stored as sent. IsOwner compares it with "owner" ignoring case, so "Owner" counts, while an
    /// empty or missing value does not.
    /// </summary>
    [JsonPropertyName("access")]
    public string Access { get; set; } = string.Empty;

    /// <summary>
    /// SourceApplications and SharedViaTeams start as empty lists, so an absent key yields an empty
    /// list rather than null.
    /// </summary>
    [JsonPropertyName("sourceApplications")]
    public List<string> SourceApplications { get; set; } = new();

    [JsonPropertyName("sharedViaTeams")]
    public List<TeamBriefDto> SharedViaTeams { get; set; } = new();

    [JsonPropertyName("sharedVia")]
    public string? SharedVia { get; set; }

    [JsonPropertyName("openIssueCount")]
    public int? OpenIssueCount { get; set; }

    [JsonPropertyName("solvedIssueCount")]
    public int? SolvedIssueCount { get; set; }

    [JsonPropertyName("sharedDirect")]
    public bool SharedDirect { get; set; }

    /// <summary>
    /// This is a separate property from the base LastActivityAt. It reads the camelCase key, while
    /// the base one reads the snake_case key. Code holding the object as ProjectResponseDto sees
    /// the base value.
    /// </summary>
    [JsonPropertyName("lastActivityAt")]
    public DateTime? LastActivityAt { get; set; }

    /// <summary>True when the caller owns the project.</summary>
    public bool IsOwner => string.Equals(Access, "owner", StringComparison.OrdinalIgnoreCase);
}

public class ProjectListResponseDto
{
    [JsonPropertyName("projects")]
    public List<ProjectResponseDto> Projects { get; set; } = new();
}

public class ProjectAccessibleListResponseDto
{
    [JsonPropertyName("projects")]
    public List<ProjectAccessibleDto> Projects { get; set; } = new();
}
