// Stand-in for Rhino itself: the UI thread, plug-in loading and the page side of the WebView (Rhino can't be had here).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto;
using Eto.Forms;
using Command = Rhino.Commands.Command;
using Rhino.PlugIns;

namespace Rhino.StandIn;

public static class Host
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly object Gate = new();
    private static readonly object StartGate = new();
    private static readonly List<WebView> WebViews = new();
    private static int _pending;
    private static Thread? _uiThread;

    /// <summary>Every script the page is asked to run (ExecuteScript / ExecuteScriptAsync).</summary>
    public static event Action<string>? ScriptRun;

    /// <summary>What the WebView last loaded: its Url, or null after LoadHtml.</summary>
    public static Uri? PageUrl { get; private set; }

    /// <summary>Html of the last LoadHtml, null after a Url load.</summary>
    public static string? PageHtml { get; private set; }

    /// <summary>Starts the UI thread with the Eto platform and Application, and an empty document. Idempotent.</summary>
    public static void Start()
    {
        lock (StartGate)
        {
            if (_uiThread is not null) return;
            _uiThread = new Thread(Loop) { IsBackground = true, Name = "Rhino UI" };
            _uiThread.Start();
            RunOnUi(() =>
            {
                var platform = new StandInPlatform();
                Platform.Initialize(platform);
                _ = new Application(platform);
                RhinoDoc.ActiveDoc = new RhinoDoc();
            });
        }
    }

    /// <summary>
    /// What Rhino does to load a plug-in: constructs its PlugIn subclass, calls OnLoad (throws if
    /// that fails) and registers its commands for RunScript.
    /// </summary>
    public static PlugIn LoadPlugIn(Assembly assembly)
    {
        Start();
        var types = assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).ToList();
        var plugInType = types.Single(t => t.IsSubclassOf(typeof(PlugIn)));
        PlugIn? plugIn = null;
        RunOnUi(() =>
        {
            plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
            var message = "";
            if (plugIn.Load(ref message) != LoadReturnCode.Success)
                throw new InvalidOperationException($"{plugInType.Name} failed to load: {message}");
            foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Command))))
                RhinoApp.Register((Command)Activator.CreateInstance(type)!);
        });
        AppDomain.CurrentDomain.ProcessExit += (_, _) => plugIn!.Shutdown();
        return plugIn!;
    }

    /// <summary>Runs the action on the UI thread and waits for it; its exception is rethrown here.</summary>
    public static void RunOnUi(Action action)
    {
        if (Thread.CurrentThread == _uiThread)
        {
            action();
            return;
        }
        if (_uiThread is null) throw new InvalidOperationException("Host.Start has not been called");
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Waits until the UI queue is empty and the work taken from it is done.</summary>
    public static void Drain()
    {
        if (Thread.CurrentThread == _uiThread)
            throw new InvalidOperationException("Drain on the UI thread would wait for itself");
        lock (Gate)
            while (_pending > 0) Monitor.Wait(Gate);
    }

    /// <summary>Delivers a page message to the most recently created live WebView, on the UI thread.</summary>
    public static void PostMessage(string json)
    {
        WebView view;
        lock (WebViews)
        {
            WebViews.RemoveAll(v => v.IsDisposed);
            view = WebViews.LastOrDefault() ?? throw new InvalidOperationException("no WebView is open");
        }
        Post(() => CallbackOf(view).OnMessageReceived(view, new WebViewMessageEventArgs(json)));
    }

    internal static void Post(Action work)
    {
        lock (Gate) _pending++;
        Queue.Add(work);
    }

    internal static WebView.ICallback CallbackOf(WebView view) =>
        (WebView.ICallback)((ICallbackSource)view).Callback;

    internal static void AddWebView(WebView view)
    {
        lock (WebViews) WebViews.Add(view);
    }

    internal static void SetPage(Uri? url, string? html)
    {
        PageUrl = url;
        PageHtml = html;
    }

    internal static void OnScript(string script) => ScriptRun?.Invoke(script);

    private static void Loop()
    {
        var context = new UiContext();
        while (true)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            if (Queue.TryTake(out var work, 50))
            {
                Run(work);
                lock (Gate)
                    if (--_pending == 0) Monitor.PulseAll(Gate);
            }
            else if (RhinoApp.HasIdleHandlers)
            {
                Run(RhinoApp.RaiseIdle);
            }
        }
    }

    private static void Run(Action work)
    {
        try { work(); }
        catch (Exception ex)
        {
            var error = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            Console.Error.WriteLine($"unhandled exception on the UI thread: {error}");
        }
    }

    /// <summary>Sends awaits' continuations back to the UI thread.</summary>
    private sealed class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => Host.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => RunOnUi(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
