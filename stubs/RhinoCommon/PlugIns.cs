// Stand-in for RhinoCommon's Rhino.PlugIns PlugIn, LoadReturnCode and PersistentSettings (Rhino can't be had here).
namespace Rhino.PlugIns;

public enum LoadReturnCode
{
    Success,
    ErrorShowDialog,
    ErrorNoDialog,
}

public abstract class PlugIn
{
    /// <summary>This plug-in's settings, kept in memory for the life of the process.</summary>
    public PersistentSettings Settings { get; } = new();

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

    internal void Shutdown() => OnShutdown();
}

/// <summary>String settings by key, kept in memory (nothing is written to disk).</summary>
public class PersistentSettings
{
    private readonly Dictionary<string, string> _values = new();

    public string GetString(string key, string defaultValue) =>
        _values.TryGetValue(key, out var value) ? value : defaultValue;

    public void SetString(string key, string value) => _values[key] = value;

    public void DeleteItem(string key) => _values.Remove(key);
}
