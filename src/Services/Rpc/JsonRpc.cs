using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvoTro.Services.Rpc;

/// <summary>
/// Raised by a handler to return a typed error envelope ({code, message}) to the
/// JS side instead of the generic internal_error from an unexpected exception.
/// </summary>
public class RpcException : Exception
{
    public string Code { get; }
    public RpcException(string code, string message) : base(message) => Code = code;
}

/// <summary>
/// JSON request dispatcher: routes a request's method to a registered handler and
/// serializes either <c>{ id, result }</c> or <c>{ id, error: { code, message } }</c>.
/// </summary>
public sealed class JsonRpc
{
    /// <summary>
    /// A handler gets a default JsonElement (ValueKind Undefined) when the request has no params;
    /// Str and Int give null for it.
    /// </summary>
    public delegate Task<object?> Handler(JsonElement @params);

    public static readonly JsonSerializerOptions OutOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Dictionary<string, Handler> _handlers = new();

    /// <summary>
    /// Registering a method again replaces the earlier handler.
    /// </summary>
    public void On(string method, Handler handler) => _handlers[method] = handler;
    public IEnumerable<string> Methods => _handlers.Keys;

    /// <summary>Handle one raw JSON request; returns the serialized response.</summary>
    public async Task<string> DispatchAsync(string raw)
    {
        // Declared before the try so each error response can still echo the id when one was read.
        string? id = null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // GetString throws when the id is a number, and the JsonException branch answers
            // parse_error with a null id.
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;
            // Clone detaches params from the document disposed at the end of the try, since the
            // handler can run on after an await.
            var p = root.TryGetProperty("params", out var pEl) ? pEl.Clone() : default;

            if (method is null || !_handlers.TryGetValue(method, out var handler))
                return Error(id, "method_not_found", "Unknown method: " + method);

            var result = await handler(p);
            // A null result is serialised as {} so the response always has a result member;
            // OutOptions would otherwise drop a null one.
            return JsonSerializer.Serialize(new { id, result = result ?? new { } }, OutOptions);
        }
        catch (RpcException ex)
        {
            return Error(id, ex.Code, ex.Message);
        }
        catch (JsonException ex)
        {
            // Catches malformed JSON as well as JsonExceptions raised inside handlers, and both
            // are reported as parse_error.
            return Error(id, "parse_error", ex.Message);
        }
        catch (Exception ex)
        {
            PluginLog.Error("rpc handler failed", ex);
            return Error(id, "internal_error", ex.Message);
        }
    }

    private static string Error(string? id, string code, string message) =>
        JsonSerializer.Serialize(new { id, error = new { code, message } }, OutOptions);

    /// <summary>Read an optional string param off the params object without throwing.</summary>
    public static string? Str(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Read an optional integer param off the params object.</summary>
    public static int? Int(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32()
            : null;
}
