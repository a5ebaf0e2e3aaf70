/*
 * Defines how teams arrive from the API in three shapes. TeamDto is the full team with counts,
 * member previews and the caller's role. TeamBriefDto holds only uuid and title and is used where
 * projects list the teams they are shared through. TeamListResponseDto is the list wrapper.
 */
using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// A team (workspace group) as the API exposes it
/// (camelCase except the explicit snake_case counters/dates).
/// </summary>
public class TeamDto
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("accentColor")]
    public string? AccentColor { get; set; }

    [JsonPropertyName("coverImageUrl")]
    public string? CoverImageUrl { get; set; }

    /// <summary>
    /// A plain int, so it reads 0 when missing, whereas ProjectCount is an int? and stays null.
    /// </summary>
    [JsonPropertyName("member_count")]
    public int MemberCount { get; set; }

    /// <summary>
    /// Empty list, not null, when the key is absent.
    /// </summary>
    [JsonPropertyName("memberPreviews")]
    public List<CreatedByDto> MemberPreviews { get; set; } = new();

    [JsonPropertyName("project_count")]
    public int? ProjectCount { get; set; }

    [JsonPropertyName("my_role")]
    public string? MyRole { get; set; }

    /// <summary>
    /// Kept as the raw string the server sends, and EndDate likewise. Nothing here parses them,
    /// unlike CreatedAt, which is read as a DateTime.
    /// </summary>
    [JsonPropertyName("start_date")]
    public string? StartDate { get; set; }

    [JsonPropertyName("end_date")]
    public string? EndDate { get; set; }

    [JsonPropertyName("created_by")]
    public CreatedByDto? CreatedBy { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }
}

public class TeamBriefDto
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;
}

public class TeamListResponseDto
{
    [JsonPropertyName("teams")]
    public List<TeamDto> Teams { get; set; } = new();
}
