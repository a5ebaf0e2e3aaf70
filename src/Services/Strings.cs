using System.Globalization;

namespace SelvoTro.Services;

/// <summary>
/// Localised texts for the host-side screens. The locale is the bare language code pinned by
/// settings.set (plug-in setting NorviBex.UI.Locale), else the OS UI language; only en, ja and ko
/// have texts, any other language reads English.
/// </summary>
public static class Strings
{
    public static string Locale
    {
        get
        {
            var pinned = SelvoTroPlugin.Instance?.Settings?.GetString("NorviBex.UI.Locale", string.Empty);
            if (!string.IsNullOrEmpty(pinned)) return pinned;
            var ui = CultureInfo.CurrentUICulture;
            return ui.Name.Length == 0 ? "en" : ui.TwoLetterISOLanguageName;
        }
    }

    public static bool IsKorean => Locale == "ko";
    public static bool IsJapanese => Locale == "ja";

    /// <summary>The text for the key in the current locale, else English, else the key itself.</summary>
    public static string T(string key) =>
        (Texts.TryGetValue(Locale, out var texts) && texts.TryGetValue(key, out var text)) ||
        Texts["en"].TryGetValue(key, out text)
            ? text
            : key;

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["en"] = new()
        {
            ["panel.rhinoTooOld"] = "This version of Rhino can't host the NorviBex panel. Please update Rhino.",
            ["panel.initFailed"] = "The NorviBex panel could not start. See the plug-in log for details.",
            ["placeholder.title"] = "NorviBex isn't ready yet",
            ["placeholder.body"] = "The panel's interface hasn't been downloaded.",
            ["placeholder.hint"] = "Check your internet connection, then try again.",
            ["placeholder.retry"] = "Retry",
            ["placeholder.retrying"] = "Retrying…",
        },
        ["ja"] = new()
        {
            ["panel.rhinoTooOld"] = "このバージョンの Rhino では NorviBex パネルを表示できません。Rhino を更新してください。",
            ["panel.initFailed"] = "NorviBex パネルを開始できませんでした。詳細はプラグインのログを確認してください。",
            ["placeholder.title"] = "NorviBex の準備ができていません",
            ["placeholder.body"] = "パネルの画面がまだダウンロードされていません。",
            ["placeholder.hint"] = "インターネット接続を確認して、もう一度お試しください。",
            ["placeholder.retry"] = "再試行",
            ["placeholder.retrying"] = "再試行中…",
        },
        ["ko"] = new()
        {
            ["panel.rhinoTooOld"] = "이 버전의 Rhino 에서는 NorviBex 패널을 열 수 없습니다. Rhino 를 업데이트해 주세요.",
            ["panel.initFailed"] = "NorviBex 패널을 시작하지 못했습니다. 자세한 내용은 플러그인 로그를 확인해 주세요.",
            ["placeholder.title"] = "NorviBex 를 아직 사용할 수 없습니다",
            ["placeholder.body"] = "패널 화면을 아직 내려받지 못했습니다.",
            ["placeholder.hint"] = "인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
            ["placeholder.retry"] = "다시 시도",
            ["placeholder.retrying"] = "다시 시도하는 중…",
        },
    };
}
