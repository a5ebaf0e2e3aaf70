using System;
using System.Reflection;
using Eto.Forms;
using SelvoTro.Services;

namespace SelvoTro.UI
{
    /// <summary>
    /// Wires up <see cref="WebView"/> messages from the web page. Eto's own
    /// <c>MessageReceived</c> event is used when available; otherwise the native
    /// control's <c>WebMessageReceived</c> event is attached, with delegates relayed
    /// through <c>Application.AsyncInvoke</c>.
    /// </summary>
    internal static class WebMessageBridge
    {
        /// <summary>Returns true if any bridge could be attached.</summary>
        public static bool TryAttach(WebView view, Action<string> onMessage)
        {
            // Eto's event is tried first; the native event is only a fallback when it is missing.
            if (TryAttachEto(view, onMessage))
                return true;
            if (TryAttachWebView2(view, onMessage))
                return true;

            var handler = view.Handler?.GetType().FullName ?? "?";
            PluginLog.Warn($"web panel: no message bridge (Rhino {Rhino.RhinoApp.Version}, WebView handler {handler})");
            return false;
        }

        /// <summary>
        /// Attaches to Eto's <c>WebView.MessageReceived</c> event (looked up reflectively) and reads
        /// the event args' <c>Message</c> property.
        /// </summary>
        private static bool TryAttachEto(WebView view, Action<string> onMessage)
        {
            var eventInfo = typeof(WebView).GetEvent("MessageReceived");
            // Takes the second Invoke parameter, the event args, to find the Message property
            // without compiling against it.
            var argsProperty = eventInfo?.EventHandlerType?
                .GetMethod("Invoke")?
                .GetParameters()[1].ParameterType
                .GetProperty("Message");
            if (eventInfo?.EventHandlerType == null || argsProperty == null)
                return false;

            // Eto raises its event on the UI thread, so no re-dispatch is requested here.
            var relay = new Relay(e => argsProperty.GetValue(e) as string, onMessage, view, dispatchToUi: false);
            eventInfo.AddEventHandler(view, relay.CreateDelegate(eventInfo.EventHandlerType));
            PluginLog.Debug("web panel: message bridge = Eto WebView.MessageReceived");
            return true;
        }

        /// <summary>
        /// Attaches to the native control's <c>WebMessageReceived</c> event. Accepts both string
        /// messages and, when the message is not a string, its JSON form.
        /// </summary>
        private static bool TryAttachWebView2(WebView view, Action<string> onMessage)
        {
            object? control;
            // ControlObject can throw on some handlers; that counts as no bridge rather than an
            // error.
            try { control = view.ControlObject; }
            catch { return false; }
            if (control == null) return false;

            var eventInfo = control.GetType().GetEvent("WebMessageReceived");
            var argsType = eventInfo?.EventHandlerType?.GetMethod("Invoke")?.GetParameters()[1].ParameterType;
            var asString = argsType?.GetMethod("TryGetWebMessageAsString", Type.EmptyTypes);
            var asJson = argsType?.GetProperty("WebMessageAsJson");
            // All three members must exist, otherwise the relay could not read every message form.
            if (eventInfo?.EventHandlerType == null || asString == null || asJson == null)
                return false;

            var relay = new Relay(e =>
            {
                string? text = null;
                // Non-string messages throw here; fall back to the JSON form.
                try { text = asString.Invoke(e, null) as string; }
                catch (TargetInvocationException) { }
                // An empty string result also falls back to the JSON form.
                return string.IsNullOrEmpty(text) ? asJson.GetValue(e) as string : text;
            }, onMessage, view, dispatchToUi: true);
            eventInfo.AddEventHandler(control, relay.CreateDelegate(eventInfo.EventHandlerType));
            PluginLog.Debug($"web panel: message bridge = native {control.GetType().FullName}.WebMessageReceived");
            return true;
        }

        /// <summary>Reads a message from a native event and forwards it, on the UI thread when requested.</summary>
        private sealed class Relay
        {
            private readonly Func<object, string?> _extract;
            private readonly Action<string> _onMessage;
            private readonly WebView _view;
            private readonly bool _dispatchToUi;

            public Relay(Func<object, string?> extract, Action<string> onMessage, WebView view, bool dispatchToUi)
            {
                _extract = extract;
                _onMessage = onMessage;
                _view = view;
                _dispatchToUi = dispatchToUi;
            }

            /// <summary>
            /// Binding through the MethodInfo lets Handle's (object, object) accept any handler
            /// signature by contravariance; binding by name would demand an exact match.
            /// </summary>
            public Delegate CreateDelegate(Type handlerType) =>
                Delegate.CreateDelegate(handlerType, this, typeof(Relay).GetMethod(nameof(Handle))!);

            // Generic (object,object) handler so the same type binds to any event signature.
            public void Handle(object sender, object e)
            {
                string? message;
                try { message = _extract(e); }
                catch (Exception ex)
                {
                    PluginLog.Error("web panel: failed to read web message", ex);
                    return;
                }
                // Empty or null messages are dropped silently.
                if (string.IsNullOrEmpty(message)) return;

                if (!_dispatchToUi)
                {
                    _onMessage(message);
                    return;
                }

                Application.Instance.AsyncInvoke(() =>
                {
                    // The view may be disposed between the event and the queued callback.
                    if (!_view.IsDisposed)
                        _onMessage(message);
                });
            }
        }
    }
}
