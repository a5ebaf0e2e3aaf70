using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// User endpoints: the caller's profile, quota and accessible projects.
/// </summary>
public class UsersApiClient : ApiClientBase
{
    public UsersApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<UserResponseDto> GetMeAsync(string accessToken)
    {
        return GetAsync<UserResponseDto>("/user/me", accessToken, nameof(GetMeAsync));
    }

    public Task<UserQuotaResponseDto> GetQuotaAsync(string accessToken)
    {
        return GetAsync<UserQuotaResponseDto>("/user/me/quota", accessToken, nameof(GetQuotaAsync));
    }

    /// <summary>Projects the caller can access. 'sort' may be "recent".</summary>
    public Task<ProjectAccessibleListResponseDto> GetMyProjectsAsync(string accessToken, string? sort = null)
    {
        // Only a null sort omits the query string; an empty string still appends "?sort=". The
        // value is not URL-escaped.
        var endpoint = sort == null
            ? "/user/me/projects"
            : $"/user/me/projects?sort={sort}";

        return GetAsync<ProjectAccessibleListResponseDto>(endpoint, accessToken, nameof(GetMyProjectsAsync));
    }

    /// <summary>Caller's 3D-model conversion jobs. 'activeOnly' limits to running jobs.</summary>
    public Task<ConversionListResponseDto> GetMyConversionsAsync(string accessToken, bool activeOnly = false)
    {
        // The flag is always sent, written as lowercase "true" or "false".
        return GetAsync<ConversionListResponseDto>($"/user/me/conversions?active_only={(activeOnly ? "true" : "false")}", accessToken, nameof(GetMyConversionsAsync));
    }
}
