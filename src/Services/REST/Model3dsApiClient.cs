/*
 * Wraps a project's 3D model REST routes in typed calls and defines the JSON shapes those routes
 * send and receive. Each method builds a path from the project and model uuids. It passes that
 * path, the caller's access token and its own name to the shared GET or PATCH helper of
 * ApiClientBase, and returns the deserialised DTO. Updating and clearing the offset use the same
 * PATCH route and differ only in the body and the clearNulls flag. An update with a null Offset
 * therefore leaves the offset as it is, while the clear call sends only a null offset.
 */
using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// 3D model endpoints: list / update / clear offset / versions / source.
/// GLB upload goes through UploadsApiClient (`/uploads/presign` kind "model3d").
/// </summary>
public class Model3dsApiClient : ApiClientBase
{
    /// <summary>
    /// The settings only pass through to ApiClientBase, and this class adds no fields of its own.
    /// </summary>
    public Model3dsApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<Model3dListResponseDto> GetModel3dsAsync(string accessToken, string projectUuid)
    {
        // Returns the project's 3D models in one response, read from the "model3ds" key.
        return GetAsync<Model3dListResponseDto>($"/project/{projectUuid}/model3des", accessToken, nameof(GetModel3dsAsync));
    }

    public Task<Model3dDto> UpdateModel3dAsync(string accessToken, string projectUuid, string model3dUuid, Model3dUpdateRequestDto request)
    {
        // Request fields left null are not sent, so to change only the title, set Title and leave
        // Offset null. This call cannot remove an offset; ClearModel3dOffsetAsync does that.
        return PatchAsync<Model3dDto>($"/project/{projectUuid}/model3d/{model3dUuid}", request, accessToken, clearNulls: false, nameof(UpdateModel3dAsync));
    }

    /// <summary>
    /// PATCH with clearNulls:true so the server receives an explicit
    /// { offset: null } while the other fields stay absent (= untouched).
    /// </summary>
    public Task<Model3dDto> ClearModel3dOffsetAsync(string accessToken, string projectUuid, string model3dUuid)
    {
        // The cast gives the anonymous type's offset property a type, because a bare null cannot
        // initialise one. The serialised body then holds only offset, with a null value.
        return PatchAsync<Model3dDto>($"/project/{projectUuid}/model3d/{model3dUuid}", new { offset = (Model3dOffsetDto?)null }, accessToken, clearNulls: true, nameof(ClearModel3dOffsetAsync));
    }

    public Task<Model3dVersionListResponseDto> GetVersionsAsync(string accessToken, string projectUuid, string model3dUuid)
    {
        return GetAsync<Model3dVersionListResponseDto>($"/project/{projectUuid}/model3d/{model3dUuid}/versions", accessToken, nameof(GetVersionsAsync));
    }

    public Task<Model3dSourceDto> GetSourceAsync(string accessToken, string projectUuid, string model3dUuid)
    {
        return GetAsync<Model3dSourceDto>($"/project/{projectUuid}/model3d/{model3dUuid}/source", accessToken, nameof(GetSourceAsync));
    }
}

/// <summary>GET /project/{projectUuid}/model3d/{model3dUuid}/versions</summary>
public class Model3dVersionListResponseDto
{
    [JsonPropertyName("model3dId")]
    public string Model3dId { get; set; } = string.Empty;

    /// <summary>
    /// Null when the response names no current version.
    /// </summary>
    [JsonPropertyName("currentVersionId")]
    public string? CurrentVersionId { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response without "versions" gives nothing to iterate rather
    /// than null.
    /// </summary>
    [JsonPropertyName("versions")]
    public List<Model3dVersionDto> Versions { get; set; } = new();

    /// <summary>
    /// Taken from the response as sent, not computed from Versions.Count.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }
}

/// <summary>
/// GET /project/{projectUuid}/model3d/{model3dUuid}/source.
/// </summary>
public class Model3dSourceDto
{
    /// <summary>
    /// Empty rather than null when downloadUrl is missing; the three other fields then stay null.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("versionId")]
    public string? VersionId { get; set; }

    /// <summary>
    /// Size of the source file in bytes. It is a nullable long, so sizes beyond the int range fit
    /// and an unknown size stays null.
    /// </summary>
    [JsonPropertyName("sourceBytes")]
    public long? SourceBytes { get; set; }
}

public class Model3dDto
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("currentVersionId")]
    public string? CurrentVersionId { get; set; }

    [JsonPropertyName("sourceApplication")]
    public string? SourceApplication { get; set; }

    /// <summary>
    /// Null when the response carries no offset or an explicit null one.
    /// </summary>
    [JsonPropertyName("offset")]
    public Model3dOffsetDto? Offset { get; set; }

    /// <summary>
    /// Nullable, so a missing createdAt stays null instead of taking the default DateTime.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }
}

public class Model3dListResponseDto
{
    [JsonPropertyName("model3ds")]
    public List<Model3dDto> Model3ds { get; set; } = new();
}

/// <summary>Null fields are left out of the PATCH body and so left unchanged.</summary>
public class Model3dUpdateRequestDto
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("offset")]
    public Model3dOffsetDto? Offset { get; set; }
}

/// <summary>Translation of the model in world units (x, y, z).</summary>
public class Model3dOffsetDto : Vector3D
{
}

public class Model3dVersionDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("sourceApplication")]
    public string? SourceApplication { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }
}
