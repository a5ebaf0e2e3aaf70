/*
 * Wraps the session and VR ticket endpoints on top of the ApiClientBase helpers. Every call goes
 * to Settings.ServerUrl plus a fixed path, and any non-success status surfaces as ApiException.
 * Login and refresh post their DTOs without a token, while verify, logout and ticket creation send
 * the access token as a Bearer header.
 */
using SelvoTro.Services;

namespace SelvoTro.Services.REST;

public class AuthApiClient : ApiClientBase
{
    public AuthApiClient(ServerSettings settings) : base(settings) { }

    /// <summary>
    /// 이메일/비밀번호로 직접 로그인.
    /// 서버: POST /auth/session
    /// </summary>
    public Task<TokenResponseDto> LoginAsync(string email, string password)
        => PostAsync<TokenResponseDto>(
            "/auth/session",
            new UserLoginRequestDto { Email = email, Password = password });

    public async Task<LogoutResponseDto> LogoutAsync(string accessToken)
    {
        // The DELETE goes through SendNoContentAsync so the empty reply body is never parsed. The
        // returned message is built here and is not read from the server.
        await SendNoContentAsync(
            HttpMethod.Delete, "/auth/session", null, accessToken);
        return new LogoutResponseDto { Message = "Logged out successfully" };
    }

    public Task<TokenResponseDto> RefreshTokenAsync(string refreshToken)
        => PostAsync<TokenResponseDto>(
            "/auth/session/refresh",
            new RefreshTokenRequestDto { RefreshToken = refreshToken });

    public Task<TokenVerifyResponseDto> VerifyTokenAsync(string accessToken)
        => GetAsync<TokenVerifyResponseDto>("/auth/session/verify", accessToken);

    public Task<VRTicketResponseDto> CreateVRTicketAsync(string accessToken)
        => PostAsync<VRTicketResponseDto>("/auth/vr-tickets", null, accessToken);

    /// <summary>
    /// QR and redeem send no token, so the ticket id alone selects the ticket; the QR reply comes
    /// back as raw bytes.
    /// </summary>
    public Task<byte[]> GetVRTicketQrAsync(string ticketId)
        => GetBytesAsync("/auth/vr-ticket/" + ticketId + "/qr");

    public Task<VRTicketRedeemResponseDto> RedeemVRTicketAsync(string ticketId)
        => PostAsync<VRTicketRedeemResponseDto>(
            "/auth/vr-ticket/" + ticketId + "/redeem", null);
}
