namespace SelvoTro.Services.UiBundle;

/// <summary>The UI bundle manifest, as served and as cached beside the bundle.</summary>
public sealed class UiManifest
{
    public string Latest { get; set; } = string.Empty;
    public string BundleUrl { get; set; } = string.Empty;
    /// <summary>Minimum shell (plug-in) version per host name, e.g. "rhino".</summary>
    public Dictionary<string, string> MinShellVersion { get; set; } = new();
    public List<UiManifestFile> Files { get; set; } = new();
}

public sealed class UiManifestFile
{
    public string Path { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>What the panel loads: nothing (placeholder), a URL override, or a cached file.</summary>
public enum UiEntryKind { None, Url, File }
