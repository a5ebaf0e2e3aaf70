using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace SelvoTro.Services.REST;

/// <summary>
/// Conversion jobs run in three steps: Start returns a presigned URL, the file is uploaded there,
/// then Commit starts processing. Afterwards a job is polled by id.
/// </summary>
public class ConversionsApiClient : ApiClientBase
{
    public ConversionsApiClient(ServerSettings settings) : base(settings) { }

    /// <summary>
    /// 변환 작업을 시작한다. 서버는 presigned PUT URL과 jobId를 반환하고,
    /// 호출자는 반환된 uploadUrl로 원본 파일을 직접 업로드한 뒤 CommitAsync를 호출해야 한다.
    /// 서버: POST /project/{project_uuid}/conversions
    /// </summary>
    public Task<ConversionStartResponseDto> StartAsync(string accessToken,
        string projectUuid, ConversionStartRequestDto request)
        => PostAsync<ConversionStartResponseDto>(
            $"/project/{projectUuid}/conversions", request, accessToken);

    /// <summary>
    /// presigned URL로 원본 파일을 직접 PUT 업로드한다.
    /// </summary>
    public static Task UploadSourceAsync(
        string uploadUrl,
        Stream content,
        long length,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
        => PutPresignedAsync(uploadUrl, content, length,
            "application/octet-stream", progress, ct);

    /// <summary>
    /// 원본 파일을 디스크에서 읽어 presigned URL로 업로드한다. Stream 오버로드의 편의 래퍼.
    /// </summary>
    public static async Task UploadSourceFileAsync(
        string uploadUrl,
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // FileShare.Read lets other readers, such as the modelling application, keep the file open
        // during the upload.
        using var fs = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        // fs.Length is read once here. If the file grows or shrinks during the upload, the
        // declared Content-Length no longer matches.
        await UploadSourceAsync(uploadUrl, fs, fs.Length, progress, ct);
    }

    /// <summary>
    /// 업로드가 끝난 뒤 서버에게 처리 시작을 알린다.
    /// 서버: POST /project/{project_uuid}/conversion/{job_id}/commit
    /// </summary>
    public Task<ConversionJobDto> CommitAsync(
        string accessToken,
        string projectUuid,
        string jobId)
        => PostAsync<ConversionJobDto>(
            $"/project/{projectUuid}/conversion/{jobId}/commit", null, accessToken);

    /// <summary>
    /// 작업 상태를 단건 조회. 완료(completed)/실패(failed) 전까지는 non-terminal 상태가 반환된다.
    /// 서버: GET /project/{project_uuid}/conversion/{job_id}
    /// </summary>
    public Task<ConversionJobDto> GetAsync(string accessToken,
        string projectUuid, string jobId)
        => GetAsync<ConversionJobDto>(
            $"/project/{projectUuid}/conversion/{jobId}", accessToken);

    /// <summary>
    /// 하나의 호출로 "시작 → 업로드 → commit" 세 단계를 묶어 수행한다.
    /// 진행률은 업로드 단계에서만 produce — commit 이후는 서버가 처리한다.
    /// </summary>
    public async Task<(ConversionStartResponseDto Start, ConversionJobDto Job)>
        UploadAndCommitAsync(
            string accessToken,
            string projectUuid,
            string filePath,
            string? model3dUuid = null,
            IProgress<double>? uploadProgress = null,
            CancellationToken ct = default)
    {
        // Size is sent to Start from this FileInfo, while the upload reads the file length again.
        // A file that changes in between gives the server two different sizes.
        var fileInfo = new FileInfo(filePath);

        var start = await StartAsync(accessToken, projectUuid,
            new ConversionStartRequestDto
            {
                Filename = fileInfo.Name,
                SourceApplication = "rhino",
                Model3dId = model3dUuid,
                Size = fileInfo.Length
            });

        // ct cancels only the upload. Start and Commit go through the 30-second client without it.
        await UploadSourceFileAsync(start.UploadUrl, filePath, uploadProgress, ct);

        // If Commit fails, the job already has an uploaded source but never starts, and the
        // exception loses the JobId held in start.
        var job = await CommitAsync(accessToken, projectUuid, start.JobId);

        return (start, job);
    }

    /// <summary>
    /// 작업이 terminal 상태(completed/failed)에 도달할 때까지 polling.
    /// 지수 백오프 없이 고정 간격(기본 2초)으로 폴링한다.
    /// </summary>
    public async Task<ConversionJobDto> WaitForCompletionAsync(
        string accessToken,
        string projectUuid,
        string jobId,
        TimeSpan? interval = null,
        IProgress<ConversionJobDto>? progress = null,
        CancellationToken ct = default)
    {
        // With an interval of 2 seconds, a job that takes 60 seconds costs about 31 GET calls. A
        // transient ApiException ends the wait rather than retrying.
        var wait = interval ?? TimeSpan.FromSeconds(2);

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // The GET itself does not take ct, so cancellation is only seen between polls.
            var job = await GetAsync(accessToken, projectUuid, jobId);
            progress?.Report(job);

            if (job.IsTerminal)
                return job;

            await Task.Delay(wait, ct);
        }
    }
}

public class ConversionStartRequestDto
{
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;

    [JsonPropertyName("sourceApplication")]
    public string SourceApplication { get; set; } = string.Empty;

    /// <summary>Existing model to add a version to; null creates a new model.</summary>
    [JsonPropertyName("model3dId")]
    public string? Model3dId { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public class ConversionJobDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>"pending", "processing", "completed" or "failed".</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("model3dProjectId")]
    public string? Model3dProjectId { get; set; }

    [JsonPropertyName("model3dId")]
    public string? Model3dId { get; set; }

    [JsonPropertyName("isNewModel3d")]
    public bool? IsNewModel3d { get; set; }

    [JsonPropertyName("versionId")]
    public string? VersionId { get; set; }

    [JsonPropertyName("phase")]
    public string? Phase { get; set; }

    /// <summary>0 to 1.</summary>
    [JsonPropertyName("progress")]
    public double? Progress { get; set; }

    [JsonPropertyName("phaseMessage")]
    public string? PhaseMessage { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [JsonIgnore]
    public bool IsTerminal => Status is "completed" or "failed";
}

public class ConversionListResponseDto
{
    [JsonPropertyName("conversions")]
    public List<ConversionJobDto> Conversions { get; set; } = new();
}
