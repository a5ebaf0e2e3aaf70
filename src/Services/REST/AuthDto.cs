/*
 * Defines the JSON bodies the server exchanges for sign-in, token refresh, logout, token checks,
 * VR tickets, users and quota. Each property maps to its snake_case key through JsonPropertyName,
 * and initializers give the value kept when a key is absent.
 */
using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

/// <summary>
/// Session, VR ticket and user DTOs (snake_case, like STTQuotaDto).
/// </summary>
public class UserLoginRequestDto
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

public class RefreshTokenRequestDto
{
    /// <summary>
    /// The body is {"refresh_token":"…"}; the token sent is consumed, and the response carries its
    /// replacement.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;
}

public class TokenResponseDto
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>Single use: each refresh returns a new one.</summary>
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// If the response omits token_type, the value stays "bearer".
    /// </summary>
    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = "bearer";

    /// <summary>Access-token lifetime in seconds.</summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }
}

public class LogoutResponseDto
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}

public class TokenVerifyResponseDto
{
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    /// <summary>
    /// If user_id is absent, this stays 0, which is no real user id.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}

public class VRTicketResponseDto
{
    [JsonPropertyName("ticket_id")]
    public string TicketId { get; set; } = string.Empty;

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>Server-relative path of the QR PNG, e.g. /auth/vr-ticket/{id}/qr.</summary>
    [JsonPropertyName("qr_image_path")]
    public string QrImagePath { get; set; } = string.Empty;
}

/// <summary>Tokens for the user who created the ticket.</summary>
public class VRTicketRedeemResponseDto : TokenResponseDto
{
    /// <summary>
    /// This is read together with the inherited access_token, refresh_token, token_type and
    /// expires_in keys of one JSON object.
    /// </summary>
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}

/// <summary>A user as shown beside things they made (issues, replies, teams).</summary>
public class CreatedByDto
{
    /// <summary>
    /// These are the same id, name and picture keys as UserResponseDto, without email.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// This is null when the JSON value is null or the key is absent.
    /// </summary>
    [JsonPropertyName("profile_image_url")]
    public string? ProfileImageUrl { get; set; }
}

public class UserResponseDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("profile_image_url")]
    public string? ProfileImageUrl { get; set; }
}

public class UserQuotaResponseDto
{
    [JsonPropertyName("tier")]
    public string Tier { get; set; } = string.Empty;

    /// <summary>
    /// Tier is the raw key; the display name is optional and is null when absent.
    /// </summary>
    [JsonPropertyName("tier_display_name")]
    public string? TierDisplayName { get; set; }

    /// <summary>
    /// This is null when the response has no organization.
    /// </summary>
    [JsonPropertyName("organization")]
    public OrganizationBriefDto? Organization { get; set; }

    /// <summary>
    /// If projects is absent, this stays an empty usage: current 0, max null (unlimited), exceeded
    /// false.
    /// </summary>
    [JsonPropertyName("projects")]
    public QuotaUsageDto Projects { get; set; } = new();

    /// <summary>Null = unlimited.</summary>
    [JsonPropertyName("model3ds_per_project")]
    public int? Model3dsPerProject { get; set; }
}

public class OrganizationBriefDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// A usage such as {"current":3,"max":5,"exceeded":false}, where a null max means no limit.
/// </summary>
public class QuotaUsageDto
{
    [JsonPropertyName("current")]
    public int Current { get; set; }

    /// <summary>Null = unlimited.</summary>
    [JsonPropertyName("max")]
    public int? Max { get; set; }

    /// <summary>
    /// The server sends this flag; nothing here derives it from Current and Max.
    /// </summary>
    [JsonPropertyName("exceeded")]
    public bool Exceeded { get; set; }
}
