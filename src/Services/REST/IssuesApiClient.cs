namespace SelvoTro.Services.REST;

/// <summary>
/// Issue CRUD scoped by project. Listing and creation also need the model and version, while
/// single-issue calls address the issue by uuid under the project.
/// </summary>
public class IssuesApiClient : ApiClientBase
{
    public IssuesApiClient(ServerSettings settings)
        : base(settings)
    {
    }

    /// <summary>
    /// 특정 마스터 모델(Model3d)에 달린 모든 이슈를 조회한다.
    /// REST: GET /project/{project_uuid}/model3d/{model3d_uuid}/issues
    /// </summary>
    public Task<IssueListResponseDto> GetIssuesByModel3dAsync(string accessToken, string projectUuid, string model3dUuid)
    {
        var path = $"/project/{projectUuid}/model3d/{model3dUuid}/issues";
        return GetAsync<IssueListResponseDto>(path, accessToken);
    }

    /// <summary>
    /// 특정 3D 버전(Model3dVersion)에 달린 이슈를 조회한다.
    /// REST: GET /project/{project_uuid}/model3d/{model3d_uuid}/version/{version_id}/issues
    /// </summary>
    public Task<IssueListResponseDto> GetIssuesByVersionAsync(string accessToken, string projectUuid, string model3dUuid, string versionId)
    {
        var path = $"/project/{projectUuid}/model3d/{model3dUuid}/version/{versionId}/issues";
        return GetAsync<IssueListResponseDto>(path, accessToken);
    }

    /// <summary>
    /// 특정 3D 버전 위치에 새 이슈를 생성한다.
    /// REST: POST /project/{project_uuid}/model3d/{model3d_uuid}/version/{version_id}/issues
    /// </summary>
    public Task<IssueResponseDto> CreateIssueAsync(string accessToken, string projectUuid, string model3dUuid, string versionId, IssueCreateRequestDto request)
    {
        var path = $"/project/{projectUuid}/model3d/{model3dUuid}/version/{versionId}/issues";
        return PostAsync<IssueResponseDto>(path, request, accessToken);
    }

    /// <summary>
    /// 이슈 단건을 조회한다.
    /// REST: GET /project/{project_uuid}/issue/{issue_uuid}
    /// </summary>
    public Task<IssueResponseDto> GetIssueAsync(string accessToken, string projectUuid, string issueUuid)
    {
        var path = $"/project/{projectUuid}/issue/{issueUuid}";
        return GetAsync<IssueResponseDto>(path, accessToken);
    }

    /// <summary>
    /// 이슈를 부분 수정한다. IssueUpdateRequestDto 에 값이 설정된 필드만 전송된다.
    /// REST: PATCH /project/{project_uuid}/issue/{issue_uuid}
    /// </summary>
    public Task<IssueResponseDto> UpdateIssueAsync(string accessToken, string projectUuid, string issueUuid, IssueUpdateRequestDto request)
    {
        var path = $"/project/{projectUuid}/issue/{issueUuid}";
        // clearNulls is false, so a property set to null is dropped rather than cleared on the
        // server. A field can't be emptied through this call.
        return PatchAsync<IssueResponseDto>(path, request, accessToken, clearNulls: false);
    }

    /// <summary>
    /// 이슈를 삭제한다.
    /// REST: DELETE /project/{project_uuid}/issue/{issue_uuid}
    /// </summary>
    public Task<IssueDeleteResponseDto> DeleteIssueAsync(string accessToken, string projectUuid, string issueUuid)
    {
        var path = $"/project/{projectUuid}/issue/{issueUuid}";
        // DELETE must return a JSON body. An empty 204 would throw in SendJsonAsync.
        return DeleteAsync<IssueDeleteResponseDto>(path, accessToken);
    }
}
