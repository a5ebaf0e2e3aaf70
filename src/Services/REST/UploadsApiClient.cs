using System.Text.Json.Serialization;
using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Direct-to-storage uploads (presign + presigned PUT).
/// </summary>
public class UploadsApiClient : ApiClientBase
{
    public UploadsApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<PresignResponseDto> PresignAsync(string accessToken, PresignRequestDto request)
    {
        return PostAsync<PresignResponseDto>("/uploads/presign", request, accessToken, nameof(PresignAsync));
    }

    /// <summary>
    /// PUTs the content to the presigned url with the presigned content type.
    /// Progress is reported across the whole upload.
    /// </summary>
    public static Task UploadAsync(PresignResponseDto presign, Stream content, long length, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The Content-Type must be the presigned one, because the storage signature may cover it;
        // the length is passed explicitly so the PUT can set Content-Length and report progress.
        return PutPresignedAsync(presign.UploadUrl, content, length, presign.ContentType, progress, ct, nameof(UploadAsync));
    }

    /// <summary>
    /// Convenience: presign + PUT a local file. Pass a target
    /// only for kinds that need it.
    /// </summary>
    public async Task<PresignResponseDto> UploadFileAsync(string accessToken, string kind, string filePath, string contentType, string? target = null, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The size is read before presigning so the server can check it against the declared Size.
        var info = new FileInfo(filePath);

        var request = new PresignRequestDto
        {
            Kind = kind,
            Target = target,
            ContentType = contentType,
            Size = info.Length
        };

        // The presign call takes no CancellationToken, so cancellation applies only to the PUT.
        var presign = await PresignAsync(accessToken, request);

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        // The size uses fs.Length, read again at open time; if the file changed after presigning,
        // it can differ from the declared Size.
        await UploadAsync(presign, fs, fs.Length, progress, ct);
        return presign;
    }
}

public class PresignRequestDto
{
    /// <summary>What the upload is for, e.g. "reply_image" or "model3d".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    /// <summary>Uuid of the thing the upload belongs to, for kinds that need one.</summary>
    [JsonPropertyName("target")]
    public string? Target { get; set; }

    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public class PresignResponseDto
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = string.Empty;

    [JsonPropertyName("uploadUrl")]
    public string UploadUrl { get; set; } = string.Empty;

    /// <summary>The PUT must send exactly this Content-Type.</summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; set; } = string.Empty;
}
