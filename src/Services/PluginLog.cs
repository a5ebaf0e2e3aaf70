using System;
using System.IO;
using Rhino;

namespace SelvoTro.Services;

/// <summary>
/// One shared log file for the whole plugin, so errors survive closing the
/// command-history window and can be sent in a bug report.
/// </summary>
public static class PluginLog
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorviBex", "rhino-plugin.log");

    private static readonly object Lock = new();

#if DEBUG
    private const bool DebugToConsole = true;
#else
    private const bool DebugToConsole = false;
#endif

    public static void Debug(string message) => Write("DEBUG", message, consoleLine: false);

    public static void Info(string message) => Write("INFO", message, consoleLine: true);

    public static void Warn(string message) => Write("WARN", message, consoleLine: true);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}", consoleLine: true);

    private static void Write(string level, string message, bool consoleLine)
    {
        if (consoleLine || DebugToConsole)
        {
            var tag = level == "INFO" ? "[NorviBex]" : $"[NorviBex {level}]";
            try { RhinoApp.WriteLine($"{tag} {message}"); }
            catch { /* Rhino console unavailable; file log still kept */ }
        }

        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                File.AppendAllText(Path, $"{DateTime.Now:HH:mm:ss.fff} {level,-5} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the plugin down with it.
        }
    }
}
