using System;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Eto.Forms;
using SelvoTro.Services;
using SelvoTro.Services.Rpc;
using SelvoTro.Services.UiBundle;

namespace SelvoTro.UI
{
    /// <summary>
    /// Rhino Window Panel host for the norvibex UI. The whole UI is a web app hosted
    /// in a WebView; this side exposes the host through the JSON-RPC bridge
    /// (<see cref="JsonRpc"/> + <see cref="RpcHandlers"/>). The UI bundle is resolved by
    /// <see cref="UiBundleService"/>.
    /// </summary>
    [System.Runtime.InteropServices.Guid("7C3F8E92-1A4B-4D5C-9E2F-8B7A6C5D4E3F")]
    public class NorviBexPanel : Panel
    {
        /// <summary>
        /// Must match the Guid attribute on the class; Rhino looks the panel up by this id.
        /// </summary>
        public static Guid PanelId = new Guid("7C3F8E92-1A4B-4D5C-9E2F-8B7A6C5D4E3F");

        private readonly JsonRpc _rpc;
        private WebView? _webView;

        public NorviBexPanel()
        {
            _rpc = new JsonRpc();
            PluginLog.Debug($"web panel: ctor (log: {PluginLog.Path})");
            // Handlers are installed before the WebView exists, so messages arriving during the
            // first load already have a dispatcher.
            RpcHandlers.Install(_rpc, ReloadUi);
            try
            {
                _webView = CreateWebView();

                // If the interop bridge can't attach, the page would hang silently — say so.
                if (!WebMessageBridge.TryAttach(_webView, OnMessageReceived))
                {
                    // Without a bridge the page could never answer, so the view is dropped and a
                    // text notice is shown instead.
                    _webView.Dispose();
                    _webView = null;
                    Content = new Label { Text = Strings.T("panel.rhinoTooOld"), Wrap = WrapMode.Word };
                    return;
                }

                _webView.DocumentLoading += (_, e) =>
                    PluginLog.Debug($"web panel: loading {e.Uri}");
                _webView.DocumentLoaded += OnDocumentLoaded;
                Content = _webView;
                LoadContent();
            }
            catch (Exception ex)
            {
                PluginLog.Error("web panel init failed", ex);
                Content = new Label { Text = Strings.T("panel.initFailed"), Wrap = WrapMode.Word };
            }

            // Subscribed even when init failed; Dispose unsubscribes, otherwise the static event
            // would keep the panel alive.
            HostEvents.Emitted += OnHostEvent;
            UiBundleService.Instance.CheckForUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                HostEvents.Emitted -= OnHostEvent;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the browser control. When Eto picked the WPF or WinForms browser handler
        /// and the platform offers WebView2, the platform is switched to WebView2 and the
        /// control is recreated.
        /// </summary>
        private static WebView CreateWebView()
        {
            var view = new WebView { BrowserContextMenuEnabled = false };
            var handlerName = view.Handler?.GetType().FullName ?? "?";
            PluginLog.Debug($"web panel: WebView handler = {handlerName}");

            // Only the WPF and WinForms handlers are swapped; any other handler is kept as
            // created.
            if (handlerName.EndsWith(".WpfWebViewHandler", StringComparison.Ordinal) ||
                handlerName.EndsWith(".SwfWebViewHandler", StringComparison.Ordinal))
            {
                var platform = Eto.Platform.Instance;
                // Looked up by reflection because the platform may not offer UseWebView2; when it
                // is absent the original view is kept.
                var method = platform.GetType().GetMethod("UseWebView2");
                if (method != null)
                {
                    method.Invoke(platform, null);
                    // The switch only affects controls created afterwards, so the first view is
                    // disposed and a new one built.
                    view.Dispose();
                    view = new WebView { BrowserContextMenuEnabled = false };
                    PluginLog.Debug($"web panel: WebView handler switched to {view.Handler?.GetType().FullName}");
                }
            }

            return view;
        }

        private void LoadContent()
        {
            // Null when the bridge could not attach; there is then nothing to load into.
            if (_webView == null) return;
            var (kind, value) = UiBundleService.Instance.ResolveEntry();
            PluginLog.Debug($"web panel: loading ui ({kind}): {value}");

            switch (kind)
            {
                case UiEntryKind.None:
                    // No bundle available: show a friendly screen with a retry instead of a blank panel.
                    PluginLog.Warn("web panel: no UI bundle available (cache/embedded) — showing placeholder");
                    _webView.LoadHtml(PlaceholderPage.Build(), null);
                    break;
                default:
                    // Any kind other than None is expected to carry a value that parses as an
                    // absolute URI.
                    _webView.Url = new Uri(value);
                    break;
            }
        }

        /// <summary>Point at the latest cached bundle (called after an update swap, or on demand).</summary>
        public void ReloadUi()
        {
            LoadContent();
        }

        private async void OnDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
        {
            PluginLog.Debug($"web panel: document loaded {e.Uri}");
            // Diagnostic probe: logs which message bridges the page can see.
            try
            {
                var probe = _webView!.ExecuteScript(
                    "(function(){var r=document.getElementById('root');var wk=window.webkit&&window.webkit.messageHandlers;" +
                    "return JSON.stringify({title:document.title,root:!!r,rootLen:r?r.innerHTML.length:-1," +
                    "webview:!!(window.chrome&&window.chrome.webview),eto:!!(window.eto&&window.eto.postMessage)," +
                    "webkit:wk?Object.keys(wk).join(','):null,size:[innerWidth,innerHeight]})})()");
                PluginLog.Debug($"web panel: probe {probe}");
            }
            catch (Exception ex)
            {
                PluginLog.Debug($"web panel: probe failed: {ex.Message}");
            }
            // Only there to satisfy async; the probe above runs synchronously.
            await Task.CompletedTask;
        }

        private async void OnMessageReceived(string message)
        {
            PluginLog.Debug($"rpc ← {Truncate(message)}");
            var responseJson = await _rpc.DispatchAsync(message);
            PluginLog.Debug($"rpc → {Truncate(responseJson)}");
            // The response is serialized twice so it reaches the page as a JS string literal that
            // JSON.parse turns back into an object.
            RunScript($"window.__iglooBridge && window.__iglooBridge.onResponse(JSON.parse({JsonSerializer.Serialize(responseJson)}))");
        }

        private void OnHostEvent(string name, object? payload)
        {
            var envelope = JsonSerializer.Serialize(new { @event = name, payload }, JsonRpc.OutOptions);
            RunScript($"window.__iglooBridge && window.__iglooBridge.onEvent(JSON.parse({JsonSerializer.Serialize(envelope)}))");
        }

        /// <summary>Push a script into the page from any thread.</summary>
        private void RunScript(string script)
        {
            // Marshals to the UI thread because messages and host events can arrive on any thread.
            Application.Instance.AsyncInvoke(async () =>
            {
                try
                {
                    // The panel may have closed before the queued call runs.
                    if (_webView != null && !_webView.IsDisposed)
                        await _webView.ExecuteScriptAsync(script);
                }
                catch (Exception ex) { PluginLog.Error("web panel: script failed", ex); }
            });
        }

        /// <summary>
        /// Caps log lines at 300 characters plus an ellipsis; a 1000-char message logs as 301
        /// chars.
        /// </summary>
        private static string Truncate(string s) => s.Length > 300 ? s[..300] + "…" : s;
    }
}
