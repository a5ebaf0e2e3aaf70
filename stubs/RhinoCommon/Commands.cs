// Stand-in for RhinoCommon's Rhino.Commands Command, Result and RunMode (Rhino can't be had here).
namespace Rhino.Commands;

public enum Result
{
    Success,
    Cancel,
    Nothing,
    Failure,
}

public enum RunMode
{
    Interactive,
    Scripted,
}

public abstract class Command
{
    /// <summary>The name RhinoApp.RunScript finds the command by.</summary>
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
