using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace SelvoTro.Services.REST;

// 서버가 4xx/5xx 를 반환했을 때 던져지는 예외. 호출자는 Status 나 ErrorCode 로 분기할 수 있다.
public class ApiException : HttpRequestException
{
    public int Status { get; }
    public string? ErrorCode { get; }
    public string? ServerMessage { get; }
    public string Body { get; }

    public ApiException(string operation, HttpStatusCode status, string body)
        : base(BuildMessage(operation, status, body), null, status)
    {
        // Stored as int so callers can compare against plain numbers without casting.
        Status = (int)status;
        Body = body;

        var parsed = Parse(body);
        ErrorCode = parsed.ErrorCode;
        ServerMessage = parsed.Message;
    }

    /// <summary>사용자에게 의미있게 보여줄 1줄 메시지.</summary>
    public string DisplayMessage
        => ServerMessage ?? ErrorCode ?? $"HTTP {Status}";

    private static string BuildMessage(string operation, HttpStatusCode status, string body)
    {
        // Example message: "LoginAsync failed: 401 - {...}". The raw body is appended only when it
        // is non-empty.
        var tail = string.IsNullOrEmpty(body) ? string.Empty : " - " + body;
        return $"{operation} failed: {(int)status}{tail}";
    }

    // 서버 응답 형태는 세 가지를 허용한다.
    //   문자열:  { "detail": "..." }
    //   객체:    { "detail": { "error_code": "...", "message": "..." } }
    //   FastAPI 검증:  { "detail": [ { "loc": [...], "msg": "..." } ] }  → 그대로 표시하기 어려우니 고정 안내 메시지로 폴백
    private static (string? ErrorCode, string? Message) Parse(string body)
    {
        // Empty, non-JSON, non-object and detail-less bodies all return (null, null), which leaves
        // DisplayMessage at "HTTP {Status}".
        if (string.IsNullOrWhiteSpace(body))
            return (null, null);

        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
                return (null, null);

            if (!json.RootElement.TryGetProperty("detail", out var detail))
                return (null, null);

            if (detail.ValueKind == JsonValueKind.Object)
            {
                // A non-string error_code or message is ignored rather than stringified.
                var code = detail.TryGetProperty("error_code", out var c) &&
                           c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                var msg = detail.TryGetProperty("message", out var m) &&
                          m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                return (code, msg);
            }

            if (detail.ValueKind == JsonValueKind.String)
                return (null, detail.GetString());

            // A validation array is replaced by a fixed notice. The raw array stays available in
            // Body.
            if (detail.ValueKind == JsonValueKind.Array)
                return (null, "요청 형식이 올바르지 않습니다 (422)");
        }
        catch (JsonException)
        {
            // 파싱 불가 본문은 그대로 폴백
        }

        return (null, null);
    }
}
