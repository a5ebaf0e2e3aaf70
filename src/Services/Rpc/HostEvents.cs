/*
 * Broadcasts named host events, each with an optional payload, to every subscriber of the static
 * Emitted event, and logs each one.
 */
namespace SelvoTro.Services.Rpc;

/// <summary>
/// Host-to-panel push events, raised through <see cref="Emitted"/>.
/// </summary>
public static class HostEvents
{
    public const string AuthSessionExpired = "auth.sessionExpired";
    public const string UiUpdateAvailable = "ui.updateAvailable";
    public const string ModelsUploadProgress = "models.uploadProgress";

    public static event Action<string, object?>? Emitted;

    public static void Emit(string name, object? payload = null)
    {
        PluginLog.Debug("event → " + name);
        // A subscriber that throws is logged, not rethrown, so the caller keeps running.
        // Subscribers later in the invocation list are skipped.
        try { Emitted?.Invoke(name, payload); }
        catch (Exception ex) { PluginLog.Error("event handler failed: " + name, ex); }
    }
}
