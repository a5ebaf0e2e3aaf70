/*
 * Wraps the reply routes of an issue and defines the shapes they use. Listing and creating go
 * through the issue's path. Editing and deleting address a reply directly by its uuid under the
 * project, so the issue uuid is needed only for the first two calls. Images are attached by key,
 * and replies come back with an imageUrl beside each key.
 */
using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Replies (activities) on an issue.
/// </summary>
public class RepliesApiClient : ApiClientBase
{
    public RepliesApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<ReplyListResponseDto> GetRepliesAsync(string accessToken, string projectUuid, string issueUuid)
    {
        // The list is read from the "replies" key.
        return GetAsync<ReplyListResponseDto>($"/project/{projectUuid}/issue/{issueUuid}/replies", accessToken, nameof(GetRepliesAsync));
    }

    public Task<ReplyResponseDto> CreateReplyAsync(string accessToken, string projectUuid, string issueUuid, ReplyCreateRequestDto request)
    {
        return PostAsync<ReplyResponseDto>($"/project/{projectUuid}/issue/{issueUuid}/replies", request, accessToken, nameof(CreateReplyAsync));
    }

    public Task<ReplyResponseDto> UpdateReplyAsync(string accessToken, string projectUuid, string replyUuid, ReplyUpdateRequestDto request)
    {
        // clearNulls false keeps a null Content out of the body, so the reply text stays as it is.
        return PatchAsync<ReplyResponseDto>($"/project/{projectUuid}/reply/{replyUuid}", request, accessToken, clearNulls: false, nameof(UpdateReplyAsync));
    }

    public Task<ReplyDeleteResponseDto> DeleteReplyAsync(string accessToken, string projectUuid, string replyUuid)
    {
        // The response holds only a message, not the deleted reply.
        return DeleteAsync<ReplyDeleteResponseDto>($"/project/{projectUuid}/reply/{replyUuid}", accessToken, nameof(DeleteReplyAsync));
    }
}

public class AttachmentInputDto
{
    /// <summary>
    /// Key of an image uploaded beforehand. Width and height are optional and may be null.
    /// </summary>
    [JsonPropertyName("imageKey")]
    public string ImageKey { get; set; } = string.Empty;

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }
}

public class ReplyUpdateRequestDto
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }
}

public class ReplyResponseDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("uuid")]
    public Guid Uuid { get; set; }

    /// <summary>
    /// Uuid of the issue the reply belongs to, so a reply can be matched back to its issue.
    /// </summary>
    [JsonPropertyName("issue_uuid")]
    public Guid IssueUuid { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("created_by")]
    public CreatedByDto? CreatedBy { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Nullable, unlike CreatedAt, which takes the default DateTime when its key is missing.
    /// </summary>
    [JsonPropertyName("edited_at")]
    public DateTime? EditedAt { get; set; }

    /// <summary>
    /// Empty list, not null, when the key is absent.
    /// </summary>
    [JsonPropertyName("attachments")]
    public List<AttachmentResponseDto> Attachments { get; set; } = new();
}

public class ReplyListResponseDto
{
    [JsonPropertyName("replies")]
    public List<ReplyResponseDto> Replies { get; set; } = new();
}

public class ReplyCreateRequestDto
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }

    /// <summary>Uploaded image keys; null sends none.</summary>
    [JsonPropertyName("attachments")]
    public List<AttachmentInputDto>? Attachments { get; set; }
}

public class ReplyDeleteResponseDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public class AttachmentResponseDto
{
    [JsonPropertyName("imageKey")]
    public string ImageKey { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an attachment can carry its key without a URL.
    /// </summary>
    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("height")]
    public int? Height { get; set; }
}
