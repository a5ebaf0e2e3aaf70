/*
 * Maps the project routes onto typed calls: list and create on /projects, then read, rename,
 * delete and share management on /project/{uuid}. Each method builds the path and passes it, with
 * the access token and its own name, to the matching ApiClientBase helper, which sends the request
 * and deserialises the reply. The request and response shapes used only by these routes are
 * declared below the client.
 */
using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Projects, shares, deletion, and the project detail aggregate.
/// </summary>
public class ProjectsApiClient : ApiClientBase
{
    /// <summary>
    /// All request handling happens in ApiClientBase; the settings only pass through.
    /// </summary>
    public ProjectsApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<ProjectListResponseDto> GetProjectsAsync(string accessToken)
    {
        return GetAsync<ProjectListResponseDto>("/projects", accessToken, nameof(GetProjectsAsync));
    }

    public Task<ProjectResponseDto> CreateProjectAsync(string accessToken, ProjectCreateRequestDto request)
    {
        // The request carries only the title, and the created project comes back in its base
        // shape.
        return PostAsync<ProjectResponseDto>("/projects", request, accessToken, nameof(CreateProjectAsync));
    }

    public Task<ProjectDetailDto> GetProjectDetailAsync(string accessToken, string projectUuid)
    {
        // Returns the detail shape, which extends the base project with access, counts and a
        // texture base URL.
        return GetAsync<ProjectDetailDto>($"/project/{projectUuid}", accessToken, nameof(GetProjectDetailAsync));
    }

    public Task<ProjectResponseDto> UpdateProjectAsync(string accessToken, string projectUuid, ProjectUpdateRequestDto request)
    {
        // Sent with clearNulls false, so a null Name stays out of the body and the title is left
        // unchanged.
        return PatchAsync<ProjectResponseDto>($"/project/{projectUuid}", request, accessToken, clearNulls: false, nameof(UpdateProjectAsync));
    }

    public Task<ShareListResponseDto> GetSharesAsync(string accessToken, string projectUuid)
    {
        return GetAsync<ShareListResponseDto>($"/project/{projectUuid}/shares", accessToken, nameof(GetSharesAsync));
    }

    public Task<ShareDto> CreateShareAsync(string accessToken, string projectUuid, ShareCreateRequestDto request)
    {
        return PostAsync<ShareDto>($"/project/{projectUuid}/shares", request, accessToken, nameof(CreateShareAsync));
    }

    public Task<MessageResponseDto> DeleteShareAsync(string accessToken, string projectUuid, long shareId)
    {
        // A share is addressed by its numeric id under the singular "share" segment, while listing
        // and creating use the plural "shares" path.
        return DeleteAsync<MessageResponseDto>($"/project/{projectUuid}/share/{shareId}", accessToken, nameof(DeleteShareAsync));
    }

    public Task<ProjectDeleteResponseDto> DeleteProjectAsync(string accessToken, string projectUuid)
    {
        // The reply holds a message and the deleted project's uuid.
        return DeleteAsync<ProjectDeleteResponseDto>($"/project/{projectUuid}", accessToken, nameof(DeleteProjectAsync));
    }
}

public class ProjectDetailDto : ProjectResponseDto
{
    [JsonPropertyName("access")]
    public string Access { get; set; } = string.Empty;

    [JsonPropertyName("member_count")]
    public int MemberCount { get; set; }

    [JsonPropertyName("issue_count")]
    public int IssueCount { get; set; }

    /// <summary>
    /// The number of 3D models is read from the "room_count" key.
    /// </summary>
    [JsonPropertyName("room_count")]
    public int Model3dCount { get; set; }

    [JsonPropertyName("sharedVia")]
    public string? SharedVia { get; set; }

    /// <summary>
    /// Null when the response carries no texture base URL.
    /// </summary>
    [JsonPropertyName("textureBaseUrl")]
    public string? TextureBaseUrl { get; set; }
}

/// <summary>Name is sent as "title", the project's name field.</summary>
public class ProjectCreateRequestDto
{
    /// <summary>
    /// Name travels as the "title" key, the same key ProjectResponseDto reads back into Title.
    /// </summary>
    [JsonPropertyName("title")]
    public string Name { get; set; } = string.Empty;
}

public class ProjectUpdateRequestDto
{
    /// <summary>
    /// Nullable, so an update can leave the title out.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Name { get; set; }
}

public class MessageResponseDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public class ProjectDeleteResponseDto : MessageResponseDto
{
    [JsonPropertyName("uuid")]
    public Guid Uuid { get; set; }
}
