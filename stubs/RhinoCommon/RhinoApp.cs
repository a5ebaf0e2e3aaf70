// Stand-in for RhinoCommon's Rhino.RhinoApp: console, version, toolbar files, scripts, Idle, UI thread (Rhino can't be had here).
using Rhino.Commands;
using Rhino.StandIn;

namespace Rhino;

public static class RhinoApp
{
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    public static Version Version { get; } = new(8, 0);

    public static ToolbarFileCollection ToolbarFiles { get; } = new();

    /// <summary>Raised on the UI thread whenever its queue is empty.</summary>
    public static event EventHandler? Idle;

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Queues the call on the UI thread and returns at once.</summary>
    public static void InvokeOnUiThread(Delegate method, params object?[] args) =>
        Host.Post(() => method.DynamicInvoke(args));

    /// <summary>
    /// Runs one command line: a registered command by its English name or the built-in
    /// <c>Open</c> (<c>_-Open "path"</c>, quotes doubled inside). A leading <c>_</c> and <c>-</c>
    /// are accepted. True when the command succeeded.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        if (echo) WriteLine($"Command: {script}");
        var line = script.Trim();
        var scripted = false;
        if (line.StartsWith('_')) line = line[1..];
        if (line.StartsWith('-')) { line = line[1..]; scripted = true; }
        var space = line.IndexOf(' ');
        var name = space < 0 ? line : line[..space];
        var argument = space < 0 ? "" : line[(space + 1)..].Trim();

        if (name.Equals("Open", StringComparison.OrdinalIgnoreCase))
            return Open(Unquote(argument));
        if (!Commands.TryGetValue(name, out var command))
        {
            WriteLine($"Unknown command: {name}");
            return false;
        }
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("no active document");
        return command.Run(doc, scripted ? RunMode.Scripted : RunMode.Interactive) == Result.Success;
    }

    internal static void Register(Command command) => Commands[command.EnglishName] = command;

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    internal static bool HasIdleHandlers => Idle is not null;

    private static bool Open(string path)
    {
        if (path.Length == 0 || !File.Exists(path))
        {
            WriteLine($"File not found: {path}");
            return false;
        }
        RhinoDoc.ActiveDoc = new RhinoDoc(System.IO.Path.GetFullPath(path));
        return true;
    }

    /// <summary>"a ""b"" c" → a "b" c; an unquoted argument is taken as it is.</summary>
    private static string Unquote(string argument) =>
        argument.Length >= 2 && argument[0] == '"' && argument[^1] == '"'
            ? argument[1..^1].Replace("\"\"", "\"")
            : argument;
}

public class ToolbarFileCollection
{
    private readonly List<ToolbarFile> _files = new();

    public int Count => _files.Count;

    public ToolbarFile this[int index] => _files[index];

    /// <summary>Adds a toolbar file, named after the file without its extension.</summary>
    public ToolbarFile Open(string path)
    {
        var file = new ToolbarFile(this, path);
        _files.Add(file);
        return file;
    }

    internal bool Remove(ToolbarFile file) => _files.Remove(file);
}

public class ToolbarFile
{
    private readonly ToolbarFileCollection _owner;

    internal ToolbarFile(ToolbarFileCollection owner, string path)
    {
        _owner = owner;
        Path = path;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>Removes the file from the collection (nothing is written); false if already closed.</summary>
    public bool Close(bool prompt) => _owner.Remove(this);
}
