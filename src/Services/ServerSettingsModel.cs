/*
 * Holds server connection values: the address and client type start empty, the URLs stay null
 * until set, and the port starts at zero.
 */
namespace SelvoTro.Services
{
    /// <summary>
    /// Server connection settings.
    /// </summary>
    public class ServerSettingsModel
    {
        public string ServerAddress { get; set; } = string.Empty;
        public string ClientType { get; set; } = string.Empty;
        public string? ServerUrl { get; set; }
        public int ServerPort { get; set; }
        public string? WebUrl { get; set; }
        public string? UiManifestUrl { get; set; }
        public string? UiUrl { get; set; }
    }
}
