namespace FendeTro.Services;

/// <summary>
/// The focus ruler's page side: a listener that posts the mouse's height to the window, which
/// moves the ruler line to it.
/// </summary>
public static class FocusRulerScript
{
    public const string Script =
        "(function () {\n" +
        "    if (window.__garnonoFocusRuler) { return; }\n" +
        "    window.__garnonoFocusRuler = function (e) {\n" +
        "        try {\n" +
        "            window.chrome.webview.postMessage({ type: 'focusRuler', y: e.clientY });\n" +
        "        } catch (err) { /* quiet */ }\n" +
        "    };\n" +
        "    window.addEventListener('mousemove', window.__garnonoFocusRuler);\n" +
        "})();";

    /// <summary>Adds the listener to the page already open, or takes it away again.</summary>
    public static string ToggleScript(bool on) => on
        ? Script
        : "(function () {\n" +
          "    if (!window.__garnonoFocusRuler) { return; }\n" +
          "    window.removeEventListener('mousemove', window.__garnonoFocusRuler);\n" +
          "    window.__garnonoFocusRuler = null;\n" +
          "})();";
}
