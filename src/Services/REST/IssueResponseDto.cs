/*
 * Defines the issue request and reply JSON shapes, with each property bound to a snake_case key.
 * Point3D carries x/y/z, and Vector3D reuses it unchanged for direction values.
 * IssueUpdateRequestDto relies on the base client's JsonOptions dropping null properties, so only
 * fields that are set reach the PATCH body.
 */
using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

/// <summary>
/// 이슈 상세 응답.
/// 서버 규격 (GET/POST/PATCH /issue*):
///   "id", "number", "uuid", "model3d_id"(정수),
///   "version_id"(UUID of Model3dVersion),
///   "project_uuid"(UUID of Project),
///   "position": { "x", "y", "z" },
///   "created_by": { "id", "name" }  — id 는 정수
/// </summary>
public class IssueResponseDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Nullable, so a reply without a number yields null rather than 0.
    /// </summary>
    [JsonPropertyName("number")]
    public int? Number { get; set; }

    [JsonPropertyName("uuid")]
    public Guid Uuid { get; set; }

    [JsonPropertyName("model3d_id")]
    public int Model3dId { get; set; }

    [JsonPropertyName("version_id")]
    public Guid VersionId { get; set; }

    [JsonPropertyName("project_uuid")]
    public Guid? ProjectUuid { get; set; }

    [JsonPropertyName("position")]
    public Point3D? Position { get; set; }

    [JsonPropertyName("created_by")]
    public CreatedByDto? CreatedBy { get; set; }

    /// <summary>
    /// Non-nullable, so a missing created_at deserializes to DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonPropertyName("created_user_position")]
    public Point3D? CreatedUserPosition { get; set; }

    [JsonPropertyName("created_user_forward")]
    public Vector3D? CreatedUserForward { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("solved")]
    public bool Solved { get; set; }

    [JsonPropertyName("edited_at")]
    public DateTime? EditedAt { get; set; }

    [JsonPropertyName("solved_at")]
    public DateTime? SolvedAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so a reply that omits replies is still safe to iterate; an explicit
    /// JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("replies")]
    public List<ReplyResponseDto> Replies { get; set; } = new();
}

public class Point3D
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("z")]
    public double Z { get; set; }
}

public class Vector3D : Point3D
{
}

public class IssueListResponseDto
{
    [JsonPropertyName("issues")]
    public List<IssueResponseDto> Issues { get; set; } = new();
}

/// <summary>Only the fields that are set are sent.</summary>
public class IssueUpdateRequestDto
{
    /// <summary>
    /// Nullable so that leaving it unset omits it from the PATCH body instead of sending false.
    /// </summary>
    [JsonPropertyName("solved")]
    public bool? Solved { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public class IssueDeleteResponseDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
