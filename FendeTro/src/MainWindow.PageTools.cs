/*
 * Runs the page tools behind the window's toolbar buttons: PDF export, read aloud, private reset,
 * the focus ruler, the start page's messages, and card and password filling. Most handlers act on
 * ActiveBrowser's CoreWebView2 and return early when it is null. Actions that touch page content
 * first require an absolute http or https address. Script results come back from
 * ExecuteScriptAsync as JSON and are deserialized to a string. _speech, _portalService,
 * _isReadingAloudLoading, _focusRulerOn and _focusRulerScriptIds carry state between clicks.
 */
using System.IO;
using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using FendeTro.Models;
using FendeTro.Services;
using FendeTro.Views;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.Graphics;
using Webview = Microsoft.UI.Xaml.Controls.WebView2;

namespace FendeTro
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Prints the active page to a PDF named from the host and today's date, saved in the
        /// user's Downloads folder or, when that folder is missing, in Documents.
        /// </summary>
        private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveBrowser?.CoreWebView2 == null) return;
            string url = ActiveBrowser.CoreWebView2.Source;
            // about:blank parses as an absolute Uri with the scheme "about", so it fails this
            // check just like a relative or empty source.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            {
                ShowWarning("Open a website first, then save it as a PDF.");
                return;
            }

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // The host is passed through SanitizeFileName before it goes into the name, for
            // example "FendeTro - example.com - " followed by the yyyy-MM-dd date and ".pdf".
            string file = Path.Combine(folder, $"FendeTro - {SanitizeFileName(u.Host)} - {DateTime.Now:yyyy-MM-dd}.pdf");

            try
            {
                var settings = ActiveBrowser.CoreWebView2.Environment.CreatePrintSettings();
                // A false result and a thrown exception both end in a warning, so the user always
                // hears back after a click.
                bool ok = await ActiveBrowser.CoreWebView2.PrintToPdfAsync(file, settings);
                ShowWarning(ok ? $"Saved: {file}" : "The page could not be saved as a PDF.");
            }
            catch
            {
                ShowWarning("The page could not be saved as a PDF. Please try again.");
            }
        }

        /// <summary>
        /// Works as a toggle. A click while speech is playing stops it. Otherwise the handler
        /// extracts the page text and starts speaking. While the text and voice load,
        /// _isReadingAloudLoading makes further clicks do nothing.
        /// </summary>
        private async void ReadAloudButton_Click(object sender, RoutedEventArgs e)
        {
            // If currently speaking, stop it
            if (_speech.IsSpeaking)
            {
                _speech.Stop();
                return;
            }

            // If already loading, ignore clicks
            if (_isReadingAloudLoading) return;

            if (ActiveBrowser?.CoreWebView2 == null) return;

            // Set loading state
            _isReadingAloudLoading = true;
            // A small spinner replaces the button content while loading. Each failure path below
            // clears the loading flag and calls Speech_SpeakingChanged(false).
            ReadAloudButton.Content = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
            ToolTipService.SetToolTip(ReadAloudButton, "Loading voice...");

            string text = "";
            try
            {
                // The script reads the reader overlay if one exists, without its first button.
                // Otherwise it reads a copy of the body with scripts, navigation, ads and similar
                // parts removed, and with class, id and style attributes stripped so the page's
                // styles no longer apply to the copy. Media is then dropped. The copy is attached
                // off screen so innerText is computed from a rendered layout, and it is removed
                // again afterwards.
                string raw = await ActiveBrowser.ExecuteScriptAsync(
                    "(function () {\n" +
                    "    var contentToRead;\n" +
                    "    var overlay = document.getElementById('__garnono_reader_overlay');\n" +
                    "    if (overlay) {\n" +
                    "        contentToRead = overlay.cloneNode(true);\n" +
                    "        var closeBtn = contentToRead.querySelector('button');\n" +
                    "        if (closeBtn) closeBtn.remove(); // don't read \"Close Reading View\"\n" +
                    "    } else {\n" +
                    "        contentToRead = document.body.cloneNode(true);\n" +
                    "        var noisy = contentToRead.querySelectorAll('script, style, iframe, nav, aside, noscript, footer, header, .ad, .ads, .social-share, .comments');\n" +
                    "        for (var k = 0; k < noisy.length; k++) { noisy[k].remove(); }\n" +
                    "\n" +
                    "        var all = contentToRead.getElementsByTagName('*');\n" +
                    "        for (var i = 0; i < all.length; i++) {\n" +
                    "            all[i].removeAttribute('class');\n" +
                    "            all[i].removeAttribute('id');\n" +
                    "            all[i].removeAttribute('style');\n" +
                    "        }\n" +
                    "    }\n" +
                    "    \n" +
                    "    // Remove images, videos, svgs so voice doesn't read them\n" +
                    "    var images = contentToRead.querySelectorAll('img, svg, picture, figure, video, canvas');\n" +
                    "    for (var j = 0; j < images.length; j++) { images[j].remove(); }\n" +
                    "\n" +
                    "    var hiddenDiv = document.createElement('div');\n" +
                    "    // Use opacity: 0 instead of visibility: hidden so innerText still computes!\n" +
                    "    hiddenDiv.style.cssText = 'position:absolute;left:-9999px;top:-9999px;opacity:0;pointer-events:none;width:800px;z-index:-9999;';\n" +
                    "    hiddenDiv.appendChild(contentToRead);\n" +
                    "    document.body.appendChild(hiddenDiv);\n" +
                    "    \n" +
                    "    var text = hiddenDiv.innerText || '';\n" +
                    "    hiddenDiv.remove();\n" +
                    "    \n" +
                    "    return text;\n" +
                    "})();");
                // The script returns a JSON string literal, such as "\"Hello\\nWorld\"", which
                // becomes Hello, a line break and World. A JSON null becomes "".
                text = JsonSerializer.Deserialize<string>(raw) ?? "";
            }
            catch
            {
                // Ignore extraction error
            }

            // Covers both a page with no text and a failed extraction, because the catch above
            // leaves text as "".
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowWarning("This page has no words to read out loud.");
                _isReadingAloudLoading = false;
                Speech_SpeakingChanged(false);
                return;
            }

            // On success the loading flag is left set here.
            if (!await _speech.SpeakAsync(text, SpeechService.CurrentPreset))
            {
                ShowWarning("Could not start reading. Try again.");
                _isReadingAloudLoading = false;
                Speech_SpeakingChanged(false);
            }
        }

        /// <summary>
        /// Stops speech, the wind-down timer and any page load. It then resets the private portals
        /// and returns to the start page. Stop is wrapped because the page's core may throw.
        /// </summary>
        private async void PrivateResetButton_Click(object sender, RoutedEventArgs e)
        {
            _speech.Stop();
            _windDown.Stop();
            try { ActiveBrowser?.CoreWebView2?.Stop(); } catch { }

            int closed = await _portalService.ResetPrivatePortalsAsync();
            GoToStartPage();

            WarningBar.Severity = InfoBarSeverity.Success;
            WarningBar.Title = "You are safe";
            // If 2 portals were closed, the bar reads "Closed and wiped 2 ephemeral Private
            // Portal(s)". If none were closed, a calmer general message is shown.
            WarningBar.Message = closed > 0
                ? $"Private Reset: Closed and wiped {closed} ephemeral Private Portal(s). Your trusted places remain safe."
                : "The page is stopped and your temporary browsing data is cleared. Take a slow breath.";
            WarningBar.Visibility = Visibility.Visible;
            WarningBar.IsOpen = true;
        }

        /// <summary>
        /// Toggles the reading-line overlay. When it is turned on, every portal with a CoreWebView2
        /// gets a mousemove listener that posts {type: 'focusRuler', y} with the pointer's viewport
        /// y to the host.
        /// </summary>
        private async void FocusRulerButton_Click(object sender, RoutedEventArgs e)
        {
            // The window flag makes a second run in the same document a no-op. This matters
            // because the script runs both immediately and on document creation.
            const string listenerScript =
                "(function () {\n" +
                "    if (window.__garnonoFocusRuler) { return; }\n" +
                "    window.__garnonoFocusRuler = true;\n" +
                "    window.addEventListener('mousemove', function (e) {\n" +
                "        try {\n" +
                "            window.chrome.webview.postMessage({ type: 'focusRuler', y: e.clientY });\n" +
                "        } catch (err) { /* quiet */ }\n" +
                "    });\n" +
                "})();";

            _focusRulerOn = !_focusRulerOn;
            FocusRuler.Visibility = _focusRulerOn ? Visibility.Visible : Visibility.Collapsed;
            FocusRulerButton.Opacity = _focusRulerOn ? 1.0 : 0.65;
            ToolTipService.SetToolTip(FocusRulerButton, _focusRulerOn
                ? "Hide the reading line"
                : "Show a soft reading line that follows your mouse");
            if (_focusRulerOn)
            {
                foreach (var portal in _portalService.Portals)
                {
                    var core = portal.PageView?.BrowserControl?.CoreWebView2;
                    if (core == null) continue;
                    try
                    {
                        // Runs the listener in the current document now, because the registered
                        // script only takes effect for documents created later.
                        await core.ExecuteScriptAsync(listenerScript);
                    }
                    catch { }

                    // Each core is registered at most once, tracked by _focusRulerScriptIds, so
                    // toggling the ruler on repeatedly does not stack document-created scripts.
                    if (_focusRulerScriptIds.ContainsKey(core)) continue;

                    try
                    {
                        _focusRulerScriptIds[core] = await core.AddScriptToExecuteOnDocumentCreatedAsync(listenerScript);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the active page body's innerText. It returns "" when there is no browser, the
        /// document has no body, or the script fails.
        /// </summary>
        private async Task<string> ReadPageTextAsync()
        {
            var core = ActiveBrowser?.CoreWebView2;
            if (core == null) return "";
            try
            {
                string raw = await core.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
                return JsonSerializer.Deserialize<string>(raw) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Handles messages from the start page by kind and ignores unknown kinds. Most cases call
        /// PushStartPageState afterwards so the page re-renders from current state.
        /// </summary>
        private async void HandleStartPageMessage(string kind, CoreWebView2 core, JsonElement root)
        {
            switch (kind)
            {
                case "setEngine":
                    // State is pushed only when SetEngine returns true.
                    if (_engines.SetEngine(GetString(root, "id") ?? ""))
                    {
                        PushStartPageState(core);
                    }
                    break;

                case "addBookmark":
                    // A null result from Add means the entry was rejected. State is still pushed
                    // so the form redraws from the stored list.
                    if (_bookmarks.Add(GetString(root, "name"), GetString(root, "url")) == null)
                    {
                        PushStartPageNote(core, "That web address does not look right. Please check it and try again.");
                    }
                    PushStartPageState(core);
                    break;

                case "editBookmark":
                    if (!_bookmarks.Update(GetInt(root, "id"), GetString(root, "name"), GetString(root, "url")))
                    {
                        PushStartPageNote(core, "That web address does not look right. Please check it and try again.");
                    }
                    PushStartPageState(core);
                    break;

                case "deleteBookmark":
                    _bookmarks.Remove(GetInt(root, "id"));
                    PushStartPageState(core);
                    break;

                case "hello":
                    PushStartPageState(core);
                    break;

                case "search":
                    string text = GetString(root, "text");
                    if (!string.IsNullOrWhiteSpace(text) &&
                        NavigationService.TryResolveInput(text, _engines.Current.SearchTemplate, out string target, out _))
                    {
                        core.Navigate(target);
                    }
                    break;

                // Only absolute http or https addresses are opened. One of three paths follows:
                // reuse a blank active portal, navigate the active portal when at the limit, or
                // create a new portal.
                case "open":
                    if (!Uri.TryCreate(GetString(root, "url"), UriKind.Absolute, out Uri? url) ||
                        (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                    {
                        break;
                    }

                    // An active portal with an empty Url or about:blank is reused in place. It is
                    // marked Trusted and takes the address as its Url and the host as its Title.
                    if (_portalService.ActivePortal != null &&
                        (string.IsNullOrEmpty(_portalService.ActivePortal.Url) ||
                         _portalService.ActivePortal.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase)))
                    {
                        _portalService.ActivePortal.Kind = PortalKind.Trusted;
                        _portalService.ActivePortal.Url = url.AbsoluteUri;
                        _portalService.ActivePortal.Title = url.Host;
                        core.Navigate(url.AbsoluteUri);
                        RenderPortalPills();
                        UpdateTrustButton(url.Host);
                        break;
                    }

                    // At MaxPortals the active portal's page is navigated instead and marked
                    // Trusted. Its Url and Title are not set here.
                    if (_portalService.Portals.Count >= PortalService.MaxPortals)
                    {
                        if (_portalService.ActivePortal == null) break;
                        _portalService.ActivePortal.Kind = PortalKind.Trusted;
                        core.Navigate(url.AbsoluteUri);
                        RenderPortalPills();
                        UpdateTrustButton(url.Host);
                        break;
                    }

                    // HookCoreEvents runs before Navigate, so the new portal is hooked before its
                    // first navigation. The core parameter is not used on this path.
                    var portal = await _portalService.CreatePortalAsync(url.AbsoluteUri, PortalKind.Trusted);
                    HookCoreEvents(portal);
                    portal.PageView?.BrowserControl?.CoreWebView2?.Navigate(url.AbsoluteUri);
                    break;
            }
        }

        /// <summary>
        /// Fills the active page's card fields with a script built by CardVaultService, and only on
        /// an absolute http or https page.
        /// </summary>
        private async void FillCardAsync(CardDetails card)
        {
            var core = ActiveBrowser?.CoreWebView2;
            if (core == null) return;

            if (!Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? url) ||
                (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            {
                ShowWarning("You are on the start page. Open the payment page first, then fill your card from here.");
                return;
            }

            try
            {
                string raw = await core.ExecuteScriptAsync(CardVaultService.BuildCardFillScript(card));
                string result = JsonSerializer.Deserialize<string>(raw) ?? "";
                // Any result other than "filled", including "", is reported as the fields not
                // being found.
                if (result != "filled")
                {
                    ShowWarning("We could not find the card boxes on this page. They might be hidden, or the page may not have any.");
                }
            }
            catch
            {
                ShowWarning("Your card could not be filled in on this page. Please try again.");
            }
        }

        /// <summary>
        /// Fills the active page's username and password fields through the script from
        /// PasswordVaultService.BuildFillScript. It follows the same address check and result
        /// handling as the card fill.
        /// </summary>
        private async void FillPasswordAsync(CredentialEntry entry, string password)
        {
            var core = ActiveBrowser?.CoreWebView2;
            if (core == null) return;

            if (!Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? url) ||
                (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            {
                ShowWarning("You are on the start page. Open the site first, then fill its sign-in boxes from here.");
                return;
            }

            try
            {
                string raw = await core.ExecuteScriptAsync(
                    PasswordVaultService.BuildFillScript(entry.Username, password));
                string result = JsonSerializer.Deserialize<string>(raw) ?? "";
                // As with cards, any result other than "filled" means the sign-in fields were not
                // found.
                if (result != "filled")
                {
                    ShowWarning("We could not find the sign-in boxes on this page. They might be hidden, or the page may not have any.");
                }
            }
            catch
            {
                ShowWarning("Your sign-in could not be filled in on this page. Please try again.");
            }
        }
    }
}
