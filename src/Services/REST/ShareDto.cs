using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Direct share of a project with one user, or with every member of
/// a team (targetType discriminates).
/// </summary>
public class ShareTargetUserDto : CreatedByDto
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }
}

public class ShareCreateRequestDto
{
    /// <summary>
    /// Email for targetType user, teamId for targetType team.
    /// </summary>
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Only one of Email and TeamId is expected to be set, depending on TargetType.
    /// </summary>
    [JsonPropertyName("teamId")]
    public string? TeamId { get; set; }

    /// <summary>"user" (email) or "team" (teamId).</summary>
    [JsonPropertyName("targetType")]
    public string TargetType { get; set; } = "user";

    /// <summary>
    /// Defaults to "viewer" and TargetType defaults to "user", so a request that only sets Email
    /// creates a viewer share for that user.
    /// </summary>
    [JsonPropertyName("permission")]
    public string Permission { get; set; } = "viewer";
}

public class ShareDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("target")]
    public ShareTargetDto Target { get; set; } = new();

    [JsonPropertyName("permission")]
    public string Permission { get; set; } = string.Empty;

    /// <summary>E.g. "active", or "pending" for an email not yet registered.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }
}

/// <summary>
/// Type "user" fills User (or only Email for a pending invite); type "team" fills the Team* fields.
/// </summary>
public class ShareTargetDto
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "user";

    [JsonPropertyName("user")]
    public ShareTargetUserDto? User { get; set; }

    [JsonPropertyName("teamUuid")]
    public string? TeamUuid { get; set; }

    [JsonPropertyName("teamTitle")]
    public string? TeamTitle { get; set; }

    [JsonPropertyName("teamCoverImageUrl")]
    public string? TeamCoverImageUrl { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }
}

public class ShareListResponseDto
{
    [JsonPropertyName("shares")]
    public List<ShareDto> Shares { get; set; } = new();
}
