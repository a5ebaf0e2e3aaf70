using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

/// <summary>
/// 이슈 생성 요청.
/// 서버 규격 (POST /project/{project_uuid}/model3d/{model3d_uuid}/version/{version_id}/issues):
///   { "description": string?,
///     "position":              { "x", "y", "z" },   // 이슈가 부착된 mesh 위치
///     "created_user_position": { "x", "y", "z" },   // 생성 시점 사용자 위치
///     "created_user_forward":  { "x", "y", "z" } }  // 생성 시점 사용자 전방 방향
/// </summary>
public class IssueCreateRequestDto
{
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Defaults to new points rather than null, so an unset location serializes as a point object,
    /// not an omitted field.
    /// </summary>
    [JsonPropertyName("position")]
    public Point3D Position { get; set; } = new();

    [JsonPropertyName("created_user_position")]
    public Point3D CreatedUserPosition { get; set; } = new();

    [JsonPropertyName("created_user_forward")]
    public Vector3D CreatedUserForward { get; set; } = new();
}
