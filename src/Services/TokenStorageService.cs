using System.Text.Json;

namespace SelvoTro.Services;

/// <summary>
/// Keeps the signed-in tokens in a file beside the plug-in log, so a sign-in survives a restart
/// of Rhino.
/// </summary>
public static class TokenStorageService
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorviBex", "tokens.json");

    private record Stored(string AccessToken, string RefreshToken, string Email);

    public static void SaveTokens(string accessToken, string refreshToken, string email)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored(accessToken, refreshToken, email)));
    }

    /// <summary>Nulls when nothing (readable) is stored.</summary>
    public static (string? AccessToken, string? RefreshToken, string? Email) LoadTokens()
    {
        try
        {
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            return (s?.AccessToken, s?.RefreshToken, s?.Email);
        }
        catch (Exception) { return (null, null, null); }
    }

    public static void ClearTokens()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
