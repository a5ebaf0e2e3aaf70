using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SelvoTro.Services.Rpc;

namespace SelvoTro.Services.UiBundle;

/// <summary>
/// Downloads the panel's UI bundle from the manifest's bundle URL and caches it
/// under %AppData%\NorviBex\plugin-ui\{version}\. If nothing usable is cached, the
/// copy embedded in the assembly is used. The cached manifest.json stores the
/// manifest as it was received.
/// </summary>
public sealed class UiBundleService
{
    public const string HostName = "rhino";
    private const string EmbeddedPrefix = "ui-bundle/";

    private static UiBundleService? _instance;
    /// <summary>
    /// The lazy init is not locked, so two first callers on different threads can each build an
    /// instance.
    /// </summary>
    public static UiBundleService Instance => _instance ??= new UiBundleService();

    /// <summary>The shell's own version; compared against the manifest's
    /// minShellVersion["rhino"] on every update check.</summary>
    public static Version ShellVersion
    {
        get
        {
            var v = typeof(UiBundleService).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // A missing Build part reads as -1, so it is clamped to 0; 1.2 becomes 1.2.0, which
            // compares equal to a manifest's "1.2" once ParseVersion pads it.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    private readonly ServerSettings _settings = ServerSettings.Instance;
    private Task? _updateTask;

    public string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorviBex", "plugin-ui");

    /// <summary>When the last update check found a newer bundle this shell can't
    /// run (its minShellVersion exceeds ours): the manifest.</summary>
    public UiManifest? UpdateBlockedBy { get; private set; }

    /// <summary>Payload of the <c>ui.updateAvailable</c> event when a blocked upgrade is
    /// known — <c>{ latest, minPluginVersion }</c> — else null.</summary>
    public object? UpdateAvailable
    {
        get
        {
            if (UpdateBlockedBy is not { } m) return null;
            // A manifest with no "rhino" entry reports minPluginVersion as an empty string rather
            // than null.
            m.MinShellVersion.TryGetValue(HostName, out var min);
            return new { latest = m.Latest, minPluginVersion = min ?? string.Empty };
        }
    }

    /// <summary>Where to point the panel on open: the cached index.html, or a
    /// UiUrl override (custom dev server).</summary>
    public (UiEntryKind Kind, string Target) ResolveEntry()
    {
        // A UiUrl override wins over every cached or embedded bundle.
        if (!string.IsNullOrWhiteSpace(_settings.UiUrl))
            return (UiEntryKind.Url, _settings.UiUrl);

        var dir = CurrentCacheDir();
        if (dir is null)
        {
            // Extraction runs only when no cached dir qualifies, then the lookup is repeated so
            // the extracted copy is picked up through the same compat and index.html checks.
            TryExtractEmbedded();
            dir = CurrentCacheDir();
        }

        return dir is null
            ? (UiEntryKind.None, string.Empty)
            : (UiEntryKind.File, Path.Combine(dir, "index.html"));
    }

    /// <summary>Newest cached dir whose manifest passes the shell-compat check and
    /// that has an index.html; null if none qualifies.</summary>
    public string? CurrentCacheDir()
    {
        if (!Directory.Exists(CacheRoot)) return null;
        // Dirs whose names don't parse as versions, such as the ".tmp-" staging dirs, are dropped
        // here, so a half-written download is never chosen.
        var candidates = Directory.GetDirectories(CacheRoot)
            .Select(d => (dir: d, ver: ParseVersion(Path.GetFileName(d))))
            .Where(x => x.ver is not null)
            .OrderByDescending(x => x.ver);
        // Newest first: a newer dir with a missing or unreadable manifest, an incompatible
        // minShellVersion or no index.html is skipped in favour of an older one.
        foreach (var (dir, _) in candidates)
        {
            var manifest = ReadManifest(Path.Combine(dir, "manifest.json"));
            if (manifest is not null && ShellOk(manifest) && File.Exists(Path.Combine(dir, "index.html")))
                return dir;
        }
        return null;
    }

    /// <summary>Version-named dirs currently in the cache.</summary>
    public IEnumerable<string> CachedVersions() =>
        Directory.Exists(CacheRoot)
            ? Directory.GetDirectories(CacheRoot).Select(Path.GetFileName).Where(n => ParseVersion(n!) is not null)!
            : Enumerable.Empty<string>();

    public void ClearCache()
    {
        if (Directory.Exists(CacheRoot)) Directory.Delete(CacheRoot, recursive: true);
        Log($"cache cleared: {CacheRoot}");
    }

    /// <summary>Silent launch check: fetches and caches a newer compatible bundle in
    /// the background. No-op when a UiUrl override is set or a check is already
    /// running. Never throws.</summary>
    public void CheckForUpdate()
    {
        if (!string.IsNullOrWhiteSpace(_settings.UiUrl)) return;
        // A second call while a check is still running returns without starting another.
        if (_updateTask is { IsCompleted: false }) return;
        _updateTask = CheckForUpdateAsync();
    }

    /// <summary>Fire-and-forget wrapper over <see cref="CheckForUpdateNowAsync"/>.</summary>
    public async Task CheckForUpdateAsync()
    {
        try { await CheckForUpdateNowAsync(); }
        catch (Exception ex) { PluginLog.Warn($"ui: update check failed: {ex.Message}"); }
    }

    /// <summary>Fetch the manifest from the configured URL and, if its latest bundle
    /// is newer and compatible, download it into the cache. Throws on HTTP/parse
    /// failure; <see cref="CheckForUpdateAsync"/> swallows.</summary>
    public async Task<UpdateCheckOutcome> CheckForUpdateNowAsync()
    {
        var url = _settings.UiManifestUrl;
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("manifest url is not configured");

        Log($"checking manifest: {url}");
        using var res = await Http.GetAsync(url);
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"manifest fetch failed (HTTP {(int)res.StatusCode})");
        var body = await res.Content.ReadAsStringAsync();
        var manifest = JsonSerializer.Deserialize<UiManifest>(body, Json)
            ?? throw new InvalidOperationException("manifest parse error");
        // An empty or missing "latest" would otherwise name the cache root itself as the target
        // dir.
        if (manifest.Latest is not { Length: > 0 })
            throw new InvalidOperationException("manifest parse error");

        if (!ShellOk(manifest))
        {
            manifest.MinShellVersion.TryGetValue(HostName, out var minShell);
            PluginLog.Info($"a newer UI ({manifest.Latest}) needs plugin >= {minShell} (installed {ShellVersion}) — please update the plugin");
            // The blocked manifest is kept so UpdateAvailable can rebuild the event payload later.
            UpdateBlockedBy = manifest;
            HostEvents.Emit(HostEvents.UiUpdateAvailable, UpdateAvailable);
            return new UpdateCheckOutcome { Status = "blocked", Latest = manifest.Latest, MinShellVersion = minShell };
        }

        // This shell can run the latest bundle, so an upgrade blocked by an earlier check is stale.
        UpdateBlockedBy = null;

        // ChildPath throws when "latest" would resolve outside the cache root, for example "../x".
        var final = ChildPath(CacheRoot, manifest.Latest);
        // An existing dir of that version counts as cached even if its files are incomplete;
        // DownloadAsync only ever moves complete sets into place.
        if (Directory.Exists(final))
        {
            Log($"ui {manifest.Latest} already cached");
            return new UpdateCheckOutcome { Status = "upToDate", Latest = manifest.Latest };
        }

        await DownloadAsync(manifest, final);
        // DownloadAsync logs and swallows its own failures, so the missing final dir is the only
        // sign that it failed.
        return Directory.Exists(final)
            ? new UpdateCheckOutcome { Status = "downloaded", Latest = manifest.Latest }
            : throw new InvalidOperationException("download failed — see log");
    }

    private async Task DownloadAsync(UiManifest manifest, string finalDir)
    {
        // The process id in the name keeps two Rhino instances from staging into the same temp
        // dir.
        var tmp = ChildPath(CacheRoot, $".tmp-{manifest.Latest}-{Environment.ProcessId}");
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        Log($"downloading ui {manifest.Latest} ({manifest.Files.Count} files) from {manifest.BundleUrl}");
        try
        {
            var baseUrl = manifest.BundleUrl.TrimEnd('/') + "/";
            foreach (var f in manifest.Files)
            {
                var bytes = await Http.GetByteArrayAsync(baseUrl + f.Path);
                // A single mismatch aborts the whole bundle, so the final dir never holds a
                // partial set.
                var got = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if (!string.Equals(got, f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"sha256 mismatch: {f.Path}");
                // Each manifest path is also confined to the temp dir, so "../" entries throw
                // instead of writing elsewhere.
                var dst = ChildPath(tmp, f.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                await File.WriteAllBytesAsync(dst, bytes);
            }
            // The manifest is written last; CurrentCacheDir needs it to accept the dir.
            var body = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(Path.Combine(tmp, "manifest.json"), body);
            if (Directory.Exists(finalDir)) Directory.Delete(finalDir, true);
            // Staging then moving lets readers see either no dir or a complete one.
            Directory.Move(tmp, finalDir);
            PluginLog.Info($"UI {manifest.Latest} downloaded — applied the next time the panel opens");
        }
        catch (Exception ex)
        {
            PluginLog.Warn($"ui: download failed: {ex.Message}");
            // Cleanup errors are ignored so the original failure stays the one that gets logged.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>Extract the bundle embedded in the assembly into the versioned cache
    /// unless that version is already there, so the panel has a UI even with
    /// nothing cached or the network down. Idempotent.</summary>
    public bool TryExtractEmbedded()
    {
        try
        {
            var assembly = typeof(UiBundleService).Assembly;
            var names = assembly.GetManifestResourceNames().Where(n => n.StartsWith(EmbeddedPrefix, StringComparison.Ordinal)).ToList();
            if (names.Count == 0) return false;
            using var mStream = assembly.GetManifestResourceStream(EmbeddedPrefix + "manifest.json");
            if (mStream is null) return false;
            var manifest = JsonSerializer.Deserialize<UiManifest>(mStream, Json);
            if (manifest is null || string.IsNullOrEmpty(manifest.Latest)) return false;
            // Unlike the download path, this name is not passed through ChildPath.
            var final = Path.Combine(CacheRoot, manifest.Latest);
            // The version dir's presence is taken as proof of a complete extract, which holds
            // because it only appears through the move below.
            if (Directory.Exists(final)) return true; // same build already in the cache

            var tmp = Path.Combine(CacheRoot, $".tmp-embedded-{Environment.ProcessId}");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            foreach (var resName in names)
            {
                // Resource names may carry backslashes depending on the build machine; both
                // separators are normalised to '/'.
                var rel = resName.Substring(EmbeddedPrefix.Length).Replace('\\', '/');
                var dst = Path.Combine(tmp, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                using var rs = assembly.GetManifestResourceStream(resName)!;
                using var fs = File.Create(dst);
                rs.CopyTo(fs);
            }
            // Another process can create the same version dir first, making Move throw; that lands
            // in the catch and returns false.
            Directory.Move(tmp, final);
            Log($"embedded ui {manifest.Latest} extracted → {final}");
            return true;
        }
        catch (Exception ex)
        {
            PluginLog.Warn($"ui: embedded extract failed: {ex.Message}");
            return false;
        }
    }

    // ---- helpers ----

    public sealed class UpdateCheckOutcome
    {
        public string Status = "upToDate"; // "blocked" | "upToDate" | "downloaded"
        public string? Latest;
        public string? MinShellVersion;
    }

    /// <summary>
    /// Compatible when the manifest has no "rhino" entry, when that entry doesn't parse, or when
    /// ShellVersion is at least the parsed value.
    /// </summary>
    private static bool ShellOk(UiManifest manifest) =>
        !manifest.MinShellVersion.TryGetValue(HostName, out var min)
        || ParseVersion(min) is not { } want || ShellVersion >= want;

    private static Version? ParseVersion(string s)
    {
        // Accept "x.y.z", "x.y" (→ x.y.0) and pre-release suffixes
        // ("0.20.15-beta") — keep the numeric part.
        var core = s.Split('-', '+')[0];
        // Version.TryParse accepts "0.20", but it would compare below "0.20.0", so two-part forms
        // are padded.
        if (core.Count(c => c == '.') == 1) core += ".0";
        return Version.TryParse(core, out var v) ? v : null;
    }

    private static UiManifest? ReadManifest(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<UiManifest>(File.ReadAllText(path), Json) : null; }
        catch { return null; }
    }

    /// <summary>Full path of <paramref name="relative"/> under <paramref name="baseDir"/>;
    /// throws if it resolves to the base itself or anywhere outside it.</summary>
    private static string ChildPath(string baseDir, string relative)
    {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The trailing separator stops a sibling such as "plugin-ui2" from matching the
        // "plugin-ui" prefix, and it also rejects the root itself.
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"path outside cache: {relative}");
        return full;
    }

    private static void Log(string msg) => PluginLog.Debug("ui: " + msg);

    /// <summary>
    /// Shared across checks so sockets are reused; the 60 s timeout applies to each request, not to
    /// the whole bundle.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Manifest keys match property names in any case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
