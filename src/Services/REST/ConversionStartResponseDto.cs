/*
 * Holds the reply to starting a conversion; UploadAndCommitAsync uploads the file to UploadUrl,
 * then commits with JobId.
 */
using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

public class ConversionStartResponseDto
{
    [JsonPropertyName("jobId")]
    public string JobId { get; set; } = string.Empty;

    [JsonPropertyName("model3dId")]
    public string Model3dId { get; set; } = string.Empty;

    [JsonPropertyName("sourceKey")]
    public string SourceKey { get; set; } = string.Empty;

    [JsonPropertyName("uploadUrl")]
    public string UploadUrl { get; set; } = string.Empty;
}
