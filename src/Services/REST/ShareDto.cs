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
