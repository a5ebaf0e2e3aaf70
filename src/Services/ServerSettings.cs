using System.Text.Json;

namespace SelvoTro.Services;

/// <summary>
/// The server connection settings in force, loaded once from appsettings.json beside the
/// plug-in assembly. Missing file or fields leave the model defaults.
/// </summary>
public class ServerSettings : ServerSettingsModel
{
    public static ServerSettings Instance { get; } = Load();

    private static ServerSettings Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(ServerSettings).Assembly.Location)!, "appsettings.json");
        if (!File.Exists(path)) return new ServerSettings();
        return JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(path))?.ServerSettings ?? new ServerSettings();
    }
}
