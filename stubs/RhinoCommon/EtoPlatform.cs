// Stand-in for the Eto platform Rhino supplies to plug-ins: Application, Panel, Label, WebView and SaveFileDialog handlers (Rhino can't be had here).
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.StandIn;

internal sealed class StandInPlatform : Platform
{
    public StandInPlatform()
    {
        Add(() => DispatchProxy.Create<Application.IHandler, ApplicationHandler>());
        Add(() => DispatchProxy.Create<Panel.IHandler, HandlerStub>());
        Add(() => DispatchProxy.Create<Label.IHandler, HandlerStub>());
        Add(() => DispatchProxy.Create<WebView.IHandler, WebViewHandler>());
        Add(() => DispatchProxy.Create<SaveFileDialog.IHandler, SaveFileDialogHandler>());
    }

    public override string ID => "RhinoStandIn";
}

/// <summary>
/// A handler that keeps property values in a dictionary; other members do nothing and return
/// the default, unless a subclass handles them in <see cref="Handle"/>.
/// </summary>
internal class HandlerStub : DispatchProxy
{
    private readonly Dictionary<string, object?> _values = new();

    protected object? this[string property]
    {
        get => _values.GetValueOrDefault(property);
        set => _values[property] = value;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method is null) return null;
        args ??= [];
        if (Handle(method.Name, args, out var result)) return result;
        if (method.Name.StartsWith("set_") && args.Length == 1)
        {
            _values[method.Name[4..]] = args[0];
            return null;
        }
        if (method.Name.StartsWith("get_") && args.Length == 0 && _values.TryGetValue(method.Name[4..], out var value))
            return value;
        var type = method.ReturnType;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }

    /// <summary>Explicit behaviour for a member; true when handled (result is returned as is).</summary>
    protected virtual bool Handle(string member, object?[] args, out object? result)
    {
        result = null;
        return false;
    }
}

internal class ApplicationHandler : HandlerStub
{
    protected override bool Handle(string member, object?[] args, out object? result)
    {
        result = null;
        switch (member)
        {
            case "AsyncInvoke": Host.Post((Action)args[0]!); return true;
            case "Invoke": Host.RunOnUi((Action)args[0]!); return true;
            default: return false;
        }
    }
}

/// <summary>
/// The renderer stand-in: loads raise DocumentLoading then DocumentLoaded (queued on the UI
/// thread, as a browser would), and scripts go to <see cref="Host.ScriptRun"/>.
/// </summary>
internal class WebViewHandler : HandlerStub
{
    protected override bool Handle(string member, object?[] args, out object? result)
    {
        result = null;
        switch (member)
        {
            case "set_Widget":
                Host.AddWebView((WebView)args[0]!);
                return false;
            case "set_Url":
                Load((Uri?)args[0], null);
                return false;
            case "LoadHtml":
                this["Url"] = args[1];
                Load((Uri?)args[1], (string?)args[0] ?? "");
                return true;
            case "ExecuteScript":
                Host.OnScript((string)args[0]!);
                result = "";
                return true;
            case "ExecuteScriptAsync":
                Host.OnScript((string)args[0]!);
                result = Task.FromResult("");
                return true;
            default:
                return false;
        }
    }

    private void Load(Uri? url, string? html)
    {
        var view = (WebView)this["Widget"]!;
        Host.Post(() =>
        {
            var callback = Host.CallbackOf(view);
            var uri = url ?? new Uri("about:blank");
            var loading = new WebViewLoadingEventArgs(uri, true);
            callback.OnDocumentLoading(view, loading);
            if (loading.Cancel) return;
            Host.SetPage(html is null ? url : null, html);
            callback.OnDocumentLoaded(view, new WebViewLoadedEventArgs(uri));
        });
    }
}

/// <summary>Answers Ok at once, with the file name resolved in the current folder.</summary>
internal class SaveFileDialogHandler : HandlerStub
{
    protected override bool Handle(string member, object?[] args, out object? result)
    {
        result = null;
        if (member != "ShowDialog") return false;
        var name = this["FileName"] as string;
        this["FileName"] = Path.GetFullPath(string.IsNullOrEmpty(name) ? "untitled" : name);
        result = DialogResult.Ok;
        return true;
    }
}
