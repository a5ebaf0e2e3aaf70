/*
 * Maps a usage quota reply. MaxAllowed and Remaining are null when unlimited, and Unit stays
 * "seconds" if the key is absent.
 */
using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

public class STTQuotaDto
{
    [JsonPropertyName("current_usage")]
    public int CurrentUsage { get; set; }

    [JsonPropertyName("max_allowed")]
    public int? MaxAllowed { get; set; }   // null = 무제한

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "seconds";

    [JsonPropertyName("remaining")]
    public int? Remaining { get; set; }    // null = 무제한
}
