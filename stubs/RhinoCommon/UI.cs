// Stand-in for RhinoCommon's Rhino.UI Panels and RhinoEtoApp (Rhino can't be had here).
using Rhino.PlugIns;
using Rhino.StandIn;

namespace Rhino.UI;

public static class Panels
{
    private static readonly Dictionary<Guid, Type> Registered = new();
    private static readonly Dictionary<Guid, object> Created = new();

    /// <summary>Registers a panel type under the Guid of its [Guid] attribute. Icons are not shown here.</summary>
    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, object? icon)
    {
        lock (Registered) Registered[panelType.GUID] = panelType;
    }

    /// <summary>
    /// Opens a registered panel: the first time it is created on the UI thread with its
    /// parameterless constructor and kept. False when no panel has that id.
    /// </summary>
    public static bool OpenPanel(Guid panelId)
    {
        Type? type;
        lock (Registered)
            if (!Registered.TryGetValue(panelId, out type)) return false;
        Host.RunOnUi(() =>
        {
            if (!Created.ContainsKey(panelId))
                Created[panelId] = Activator.CreateInstance(type)!;
        });
        return true;
    }
}

public static class RhinoEtoApp
{
    /// <summary>Rhino's main window; there is none here, and dialogs accept a null owner.</summary>
    public static Eto.Forms.Window? MainWindow => null;
}
