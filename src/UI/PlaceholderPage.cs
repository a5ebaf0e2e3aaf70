/*
 * Builds a standalone HTML page as one interpolated string: localized texts come from Strings,
 * HTML-encoded through the local helper H, and the lang attribute follows the Korean, Japanese or
 * English flag. Its inline script sends a system.reload request over the first message channel it
 * finds (WebView2, Eto, then the WebKit iglooBridge handler) and restores the button if none
 * exists.
 */
using System.Net;
using System.Text.Json;
using SelvoTro.Services;

namespace SelvoTro.UI
{
    /// <summary>
    /// Friendly offline/first-run screen shown when no UI bundle is available
    /// (cache + embedded baseline both unavailable). Self-contained: inline CSS only,
    /// local font stack (no CDN), and a retry button that goes through
    /// the same desktop bridge the real UI uses (<c>system.reload</c>).
    /// </summary>
    public static class PlaceholderPage
    {
        public static string Build()
        {
            // Every visible text goes through H, so characters such as < or & in a translation
            // cannot break the markup.
            static string H(string key) => WebUtility.HtmlEncode(Strings.T(key));

            // Korean is tested first, so it wins if both flags are set; en is the fallback.
            var lang = Strings.IsKorean ? "ko" : Strings.IsJapanese ? "ja" : "en";
            // Status is always empty here, so the {status} slot in the template renders nothing.
            var status = string.Empty;

            // CSS and script braces are doubled ({{ }}) because the verbatim string is
            // interpolated; a single brace would start an expression hole.
            return $@"<!doctype html><html lang=""{lang}""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>NorviBex</title>
<style>
body{{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f1f5f9;color:#0f172a;
font-family:""SUIT Variable"",-apple-system,BlinkMacSystemFont,system-ui,""Segoe UI"",""Apple SD Gothic Neo"",""Noto Sans KR"",sans-serif}}
.card{{background:#fff;border-radius:16px;box-shadow:0 12px 32px rgba(15,23,42,.16);padding:32px 28px;width:calc(100% - 32px);max-width:360px;text-align:center;box-sizing:border-box}}
h1{{font-size:18px;font-weight:700;margin:0 0 8px;letter-spacing:-.01em}}
p{{margin:0 0 8px;color:#64748b;font-size:14px;line-height:1.6}}
.hint{{font-size:12px}}
.dev{{font-size:11px;font-family:Consolas,monospace;word-break:break-all;opacity:.7}}
button{{margin-top:16px;height:40px;padding:0 24px;border:0;border-radius:8px;background:#4a97df;color:#fff;font:inherit;font-size:14px;font-weight:600;cursor:pointer}}
button:hover{{background:#3d82c4}} button:disabled{{opacity:.6;cursor:default}}
</style></head><body><div class=""card"">
<h1>{H("placeholder.title")}</h1>
<p>{H("placeholder.body")}</p>
<p class=""hint"">{H("placeholder.hint")}</p>
{status}
<button id=""retry"" type=""button"">{H("placeholder.retry")}</button>
</div>
<script>
(function(){{
  var btn=document.getElementById('retry');
  function send(msg){{
    var json=JSON.stringify(msg);
    if(window.chrome&&window.chrome.webview){{window.chrome.webview.postMessage(json);return true;}}
    if(window.eto&&window.eto.postMessage){{window.eto.postMessage(json);return true;}}
    if(window.webkit&&window.webkit.messageHandlers&&window.webkit.messageHandlers.iglooBridge){{window.webkit.messageHandlers.iglooBridge.postMessage(json);return true;}}
    return false;
  }}
  btn.addEventListener('click',function(){{
    btn.disabled=true;btn.textContent={JsonEncode(Strings.T("placeholder.retrying"))};
    if(!send({{id:'placeholder-reload',method:'system.reload'}})){{btn.disabled=false;btn.textContent={JsonEncode(Strings.T("placeholder.retry"))};}}
  }});
}})();
</script></body></html>";
        }

        /// <summary>
        /// Serializing yields a quoted, escaped JavaScript string literal, e.g. Retry becomes
        /// "Retry", which the script assigns straight to textContent.
        /// </summary>
        private static string JsonEncode(string s) =>
            JsonSerializer.Serialize(s);
    }
}
