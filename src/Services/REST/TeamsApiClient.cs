using SelvoTro.Services.REST;

namespace SelvoTro.Services.REST;

/// <summary>
/// Teams the caller belongs to, and the projects shared to a team.
/// </summary>
public class TeamsApiClient : ApiClientBase
{
    public TeamsApiClient(ServerSettings settings) : base(settings)
    {
    }

    public Task<TeamListResponseDto> GetMyTeamsAsync(string accessToken)
    {
        // Returns only the teams the caller belongs to.
        return GetAsync<TeamListResponseDto>("/user/me/teams", accessToken, nameof(GetMyTeamsAsync));
    }

    public Task<ProjectAccessibleListResponseDto> GetTeamProjectsAsync(string accessToken, string teamUuid)
    {
        // Returns the same accessible-project shape as the user's own project list, so access
        // roles and the sharing fields are included.
        return GetAsync<ProjectAccessibleListResponseDto>($"/team/{teamUuid}/projects", accessToken, nameof(GetTeamProjectsAsync));
    }
}
