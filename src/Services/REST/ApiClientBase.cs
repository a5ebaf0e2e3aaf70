using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace SelvoTro.Services.REST;

/// <summary>
/// Shared base for the REST clients. It builds URLs from the server setting and sends JSON with
/// locale and bearer headers. Any non-success status is turned into an ApiException tagged with the
/// calling method's name.
/// </summary>
public abstract class ApiClientBase
{
    // 일반 JSON 호출용 (타임아웃 30초)
    protected static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    // 대용량 파일 전송 전용 client. Http 의 30초 타임아웃은 큰 파일 업로드/다운로드에 부족하므로
    // 별도 인스턴스로 분리한다.
    protected static readonly HttpClient TransferHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(30)
    };

    /// <summary>
    /// Case-insensitive reads let DTOs without JsonPropertyName still bind. Null properties are
    /// left out of request bodies, so unset optional fields are never sent.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    // PATCH 전용 옵션 — 명시적 null 을 요청 본문에서 제외하지 않고 그대로 보낸다.
    protected static readonly JsonSerializerOptions JsonOptionsWithNulls = new()
    {
        PropertyNameCaseInsensitive = true
        // DefaultIgnoreCondition 생략 → 모든 null 직렬화
    };

    protected readonly ServerSettings Settings;

    protected ApiClientBase(ServerSettings settings)
    {
        Settings = settings;
    }

    /// <summary>
    /// Plain string concatenation, so the path must start with "/" and ServerUrl must not end with
    /// one, or the slash is lost or doubled.
    /// </summary>
    protected string Url(string path) => Settings.ServerUrl + path;

    protected Task<T> GetAsync<T>(string path, string? token = null,
        [CallerMemberName] string op = "")
        => SendJsonAsync<T>(HttpMethod.Get, path, null, token, false, op);

    protected Task<T> PostAsync<T>(string path, object? body, string? token = null,
        [CallerMemberName] string op = "")
        => SendJsonAsync<T>(HttpMethod.Post, path, body, token, false, op);

    /// <summary>
    /// clearNulls picks JsonOptionsWithNulls for the body only, so null properties are sent as
    /// explicit nulls that clear the field. Responses are always read with JsonOptions.
    /// </summary>
    protected Task<T> PatchAsync<T>(string path, object body, string? token = null,
        bool clearNulls = false, [CallerMemberName] string op = "")
        => SendJsonAsync<T>(HttpMethod.Patch, path, body, token, clearNulls, op);

    protected Task<T> DeleteAsync<T>(string path, string? token = null,
        [CallerMemberName] string op = "")
        => SendJsonAsync<T>(HttpMethod.Delete, path, null, token, false, op);

    // 응답 본문을 무시하는 호출 — DELETE /auth/session 처럼 204 No Content 가 오는 경우.
    // 기존 SendJsonAsync 는 빈 본문을 파싱하려고 하기 때문에 별도 경로가 필요하다.
    protected async Task SendNoContentAsync(HttpMethod method, string path,
        object? body = null, string? token = null,
        [CallerMemberName] string op = "")
    {
        // The response is only awaited so that a failure status throws. A success body is disposed
        // unread.
        using var response =
            await SendRawAsync(method, path, body, token, false, op);
    }

    // 응답 본문을 raw 바이트로 받는 호출 — QR pixmap 방식 등 이미지 응답용.
    protected async Task<byte[]> GetBytesAsync(string path, string? token = null,
        [CallerMemberName] string op = "")
    {
        using var response = await SendRawAsync(HttpMethod.Get, path, null, token, false, op);
        return await response.Content.ReadAsByteArrayAsync();
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path,
        object? body, string? token, bool includeNulls, string op)
    {
        // An empty body throws even on success, so endpoints that answer 204 must go through
        // SendNoContentAsync instead.
        using var response = await SendRawAsync(method, path, body, token, includeNulls, op);
        var raw = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(raw))
            throw new ApiException(op, response.StatusCode, "(empty response body)");

        // A JSON literal null deserializes to null and throws here, so T never comes back null.
        var result = JsonSerializer.Deserialize<T>(raw, JsonOptions);
        if (result == null)
            throw new ApiException(op, response.StatusCode, "(failed to deserialize response)");

        return result;
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it. On failure the body is
    /// read and the response disposed before throwing.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path,
        object? body, string? token, bool includeNulls, string op)
    {
        using var request = new HttpRequestMessage(method, Url(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Strings.Locale is sent as Accept-Language so server error messages can come back in the
        // UI language.
        request.Headers.AcceptLanguage.ParseAdd(Strings.Locale);

        // An empty token sends no Authorization header, which lets unauthenticated endpoints share
        // this path.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        }

        if (body != null)
        {
            var options = includeNulls ? JsonOptionsWithNulls : JsonOptions;
            var json = JsonSerializer.Serialize(body, options);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        // Always uses the 30-second client, so large payloads must go through PutPresignedAsync
        // instead.
        var response = await Http.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            var raw = await response.Content.ReadAsStringAsync();
            response.Dispose();
            // The status code is a plain value, so reading it after Dispose is still valid.
            throw new ApiException(op, response.StatusCode, raw);
        }

        return response;
    }

    // ===== Presigned 업로드/다운로드용 공용 헬퍼 =====
    //
    // MinIO/S3 presigned URL 은 이미 전체 authority 를 포함하므로 ServerUrl 을 붙이지 않고
    // 그대로 사용한다. Authorization 헤더도 보내지 않는다 (presigned 서명에 이미 인증 정보가
    // 들어 있음). 헤더는 presigned 생성 시 서명에 포함된 값과 정확히 일치해야 하므로 호출자가
    // 명시적으로 contentType 을 넘기는 형태로 정렬한다.

    /// <summary>
    /// 진행률을 SerializeToStreamAsync 단계에서 계측하는 HttpContent.
    /// 이렇게 하면 HttpInstrumentationStream 같은 래퍼가 끼어들지 않고도 정확한 진행률을 얻는다.
    /// </summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        /// <summary>
        /// Copy chunk size of 80 KB. Progress is reported once per chunk.
        /// </summary>
        private const int BufferSize = 81920;

        private readonly Stream _source;
        private readonly long _length;
        private readonly IProgress<double>? _progress;

        public ProgressStreamContent(Stream source, long length, IProgress<double>? progress)
        {
            _source = source;
            _length = length;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[BufferSize];
            long sent = 0;
            int read;
            // Reads from the source's current position to its end. The stream should be at
            // position 0, or fewer bytes than the declared length are sent.
            while ((read = await _source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read);
                sent += read;
                // Fraction of 0 to 1, for example 163840 sent of 327680 gives 0.5. A zero length
                // reports 0 instead of dividing by zero.
                _progress?.Report(_length > 0 ? (double)sent / _length : 0);
            }
        }

        /// <summary>
        /// Returning the caller's length keeps the upload a fixed Content-Length request rather
        /// than chunked, which presigned PUTs require.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }

    /// <summary>
    /// presigned PUT URL 에 스트림을 그대로 업로드. content 는 호출자가 Dispose 책임을 진다.
    /// 진행률은 HttpContent 의 SerializeToStreamAsync 가 스트림을 내보낼 때마다
    /// progress.Report 로 0~1 범위의 fraction 을 전달한다.
    /// </summary>
    protected static async Task PutPresignedAsync(string uploadUrl, Stream content, long length,
        string contentType, IProgress<double>? progress = null,
        CancellationToken ct = default,
        [CallerMemberName] string op = "")
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
        {
            Content = new ProgressStreamContent(content, length, progress)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Must equal the bytes the stream actually yields, or the request fails mid-send.
        request.Content.Headers.ContentLength = length;

        // TransferHttp 는 타임아웃 30분짜리로 별도 할당. Http(30초)를 그대로 쓰면 대용량 업로드가 중간에 끊긴다.
        using var response = await TransferHttp.SendAsync(request, ct);
        // The presigned-storage error body is passed through as is. ApiException.Parse will
        // usually find no "detail" in it, so DisplayMessage falls back to "HTTP {status}".
        if (!response.IsSuccessStatusCode)
        {
            var raw = await response.Content.ReadAsStringAsync();
            throw new ApiException(op, response.StatusCode, raw);
        }
    }
}
