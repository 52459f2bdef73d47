/*
 * Part of the main window that decides which page scripts run in each browser view, and what is
 * done after each navigation finishes. Four page-protection scripts are kept as constant
 * JavaScript text. ApplyShieldScriptsAsync turns each one on or off for every portal's WebView2
 * core, based on the current shield settings, and tracks each registration in _scriptIds so it can
 * later be removed. OnNavigationCompleted refreshes the history buttons, address box and trust
 * button. It then re-applies per-page effects that do not survive a new document: reading view,
 * zoom and the hidden scrollbar. The focus-ruler script sends mouse height back to the host as web
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using FendeTro.Models;
using FendeTro.Services;
using FendeTro.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace FendeTro
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// JavaScript registered when the BlockPopups setting is on. Notification.requestPermission
        /// is replaced so it always settles as 'denied', and a legacy callback argument is also
        /// called with 'denied'. The permission getter is overridden on its own inside a separate
        /// try, so a failure there leaves the requestPermission override in place. alert does
        /// nothing, confirm returns false and prompt returns null, so page code that waits on these
        /// carries on at once with a refusing answer.
        /// </summary>
        private const string ShieldNagsBlockerScript =
            "// Nags blocker: pages cannot ask for notifications or open noisy\r\n" +
            "// message boxes over and over. Pop-up windows are stopped separately.\r\n" +
            "(function () {\r\n" +
            "    'use strict';\r\n" +
            "\r\n" +
            "    try {\r\n" +
            "        // Say \"no\" to notification requests before the page even asks.\r\n" +
            "        if (window.Notification && window.Notification.requestPermission) {\r\n" +
            "            window.Notification.requestPermission = function (callback) {\r\n" +
            "                try { if (typeof callback === 'function') { callback('denied'); } } catch (e) { /* ignore */ }\r\n" +
            "                return Promise.resolve('denied');\r\n" +
            "            };\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        // Make pages think notifications are already turned off.\r\n" +
            "        try {\r\n" +
            "            Object.defineProperty(window.Notification, 'permission', {\r\n" +
            "                configurable: true,\r\n" +
            "                get: function () { return 'denied'; }\r\n" +
            "            });\r\n" +
            "        } catch (e) { /* ignore */ }\r\n" +
            "\r\n" +
            "        // Turn off the noisy message boxes some pages open again and again.\r\n" +
            "        // confirm() answers \"no\", so a page cannot trick us into agreeing.\r\n" +
            "        window.alert = function () { };\r\n" +
            "        window.confirm = function () { return false; };\r\n" +
            "        window.prompt = function () { return null; };\r\n" +
            "    } catch (e) { /* Never break the page; just quiet it down. */ }\r\n" +
            "})();";

        /// <summary>
        /// JavaScript for the TruthLens setting. RULES are tried in order and only the first
        /// match's note is used. An element is checked only against its own direct text nodes, so a
        /// warning lands on the innermost box holding the words, not on every ancestor. Already
        /// marked elements are skipped, and an existing title is never overwritten. The clock check
        /// needs all four conditions. For example, a span with class "countdown-box" holding "Offer
        /// ends in 04:59" matches no rule, but its 20 characters are under 60, the class contains
        /// "countdown", "04:59" fits COUNTDOWN and "ends" is a time word, so it gets marked.
        /// </summary>
        private const string ShieldTruthLensScript =
            "// Truth Lens: gently marks tricky sales talk and fake warnings.\r\n" +
            "// Matches get a soft amber outline and a plain-language note.\r\n" +
            "(function () {\r\n" +
            "    'use strict';\r\n" +
            "\r\n" +
            "    var STYLE_ID = 'garnono-truth-lens-style';\r\n" +
            "    var WARNING_CLASS = 'garnono-truth-warning';\r\n" +
            "\r\n" +
            "    // Each rule has words to look for, and a friendly note that explains them.\r\n" +
            "    var RULES = [\r\n" +
            "        { pattern: /virus (detected|found|alert)/i, note: 'This page claims your computer has a virus. It is likely a trick to make you click.' },\r\n" +
            "        { pattern: /your (computer|pc|windows) is (infected|damaged|at risk)/i, note: 'This page claims your computer is sick. Real warnings never look like this.' },\r\n" +
            "        { pattern: /windows (defender|security) (alert|warning)/i, note: 'This looks like a fake security warning. Real Windows alerts appear outside the browser.' },\r\n" +
            "        { pattern: /act now|act fast|right now/i, note: 'This pushes you to act right away. Take your time; honest pages never rush you.' },\r\n" +
            "        { pattern: /limited time|only today|expires? (soon|today|in minutes)|hurry/i, note: 'This rushes you with a time limit. It is a common sales trick.' },\r\n" +
            "        { pattern: /you('ve| have) won|winner!|claim your prize|free gift/i, note: 'This claims you won something. Real prizes never ask you to click first.' },\r\n" +
            "        { pattern: /guaranteed (income|profit|results)|make \\$\\d+/i, note: 'This promises easy money. Quick-money promises are almost always tricks.' },\r\n" +
            "        { pattern: /click (here|now|below) to (claim|fix|unlock|download)/i, note: 'This pushes you to click before you think. Read slowly instead.' },\r\n" +
            "        { pattern: /your account (has been|will be|is) (suspended|closed|locked|limited)/i, note: 'This claims your account is in trouble. Check the real website yourself before believing it.' },\r\n" +
            "        { pattern: /final (warning|notice)|last chance/i, note: 'This claims to be a final warning. It wants you to panic and click.' },\r\n" +
            "        { pattern: /call (now|toll.?free|support) at|call \\d{3}/i, note: 'This pushes you to call a phone number. Scammers often use phone calls to pressure you.' },\r\n" +
            "        { pattern: /card (details|number) (to|for) (verify|confirm|unlock)/i, note: 'This asks for your card number to fix or unlock something. Real companies never do this.' }\r\n" +
            "    ];\r\n" +
            "\r\n" +
            "    // A short clock display like 05:00 or 04:59:00 often means a fake deadline.\r\n" +
            "    var COUNTDOWN = /\\b\\d{1,2}:\\d{2}(:\\d{2})?\\b/;\r\n" +
            "\r\n" +
            "    function ensureStyle() {\r\n" +
            "        if (document.getElementById(STYLE_ID)) { return; }\r\n" +
            "        var style = document.createElement('style');\r\n" +
            "        style.id = STYLE_ID;\r\n" +
            "        style.textContent =\r\n" +
            "            '.' + WARNING_CLASS + ' { outline: 3px solid #E8A33D !important; outline-offset: 2px !important; border-radius: 4px; }' +\r\n" +
            "            '.' + WARNING_CLASS + ':hover { outline-color: #C77B12 !important; background-color: rgba(232,163,61,0.10) !important; }';\r\n" +
            "        (document.head || document.documentElement).appendChild(style);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function mark(element, note) {\r\n" +
            "        if (!element || element.nodeType !== 1) { return; }\r\n" +
            "        element.classList.add(WARNING_CLASS);\r\n" +
            "        if (!element.getAttribute('title')) {\r\n" +
            "            element.setAttribute('title', 'Truth Lens: ' + note);\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function noteFor(text) {\r\n" +
            "        for (var i = 0; i < RULES.length; i++) {\r\n" +
            "            if (RULES[i].pattern.test(text)) { return RULES[i].note; }\r\n" +
            "        }\r\n" +
            "        return null;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function scan(element) {\r\n" +
            "        if (!element || element.nodeType !== 1) { return; }\r\n" +
            "        var tag = element.tagName;\r\n" +
            "        if (tag === 'SCRIPT' || tag === 'STYLE' || tag === 'NOSCRIPT') { return; }\r\n" +
            "        if (element.classList && element.classList.contains(WARNING_CLASS)) { return; }\r\n" +
            "\r\n" +
            "        // Read only the words that belong to this box, not its children.\r\n" +
            "        var words = '';\r\n" +
            "        for (var i = 0; i < element.childNodes.length; i++) {\r\n" +
            "            var node = element.childNodes[i];\r\n" +
            "            if (node.nodeType === 3) { words += ' ' + node.data; }\r\n" +
            "        }\r\n" +
            "        if (!words) { return; }\r\n" +
            "\r\n" +
            "        var note = noteFor(words);\r\n" +
            "        if (note) { mark(element, note); return; }\r\n" +
            "\r\n" +
            "        // A tiny box showing a ticking clock pushes people to hurry.\r\n" +
            "        var tagLower = tag.toLowerCase();\r\n" +
            "        var id = (element.id || '').toLowerCase();\r\n" +
            "        var cls = String(element.className || '').toLowerCase();\r\n" +
            "        var looksLikeClock = /timer|countdown|clock|ticking|deadline/.test(id + ' ' + cls + ' ' + tagLower);\r\n" +
            "        var short = words.trim().length < 60;\r\n" +
            "        if (short && looksLikeClock && COUNTDOWN.test(words) && /minute|second|left|ends|hurry|expire/i.test(words)) {\r\n" +
            "            mark(element, 'This ticking clock tries to rush you. You can ignore it and take your time.');\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function scanAll(root) {\r\n" +
            "        ensureStyle();\r\n" +
            "        var boxes = root.querySelectorAll('div,section,article,aside,span,p,h1,h2,h3,h4,h5,h6,li,button,a,strong,em,b,td');\r\n" +
            "        for (var i = 0; i < boxes.length; i++) { scan(boxes[i]); }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function start() {\r\n" +
            "        scanAll(document.body || document.documentElement);\r\n" +
            "\r\n" +
            "        // Pages often add new boxes later. Watch for them, but gently.\r\n" +
            "        try {\r\n" +
            "            var timer = null;\r\n" +
            "            var watcher = new MutationObserver(function () {\r\n" +
            "                if (timer) { return; }\r\n" +
            "                timer = setTimeout(function () {\r\n" +
            "                    timer = null;\r\n" +
            "                    scanAll(document.body || document.documentElement);\r\n" +
            "                }, 800);\r\n" +
            "            });\r\n" +
            "            watcher.observe(document.body || document.documentElement, { childList: true, subtree: true });\r\n" +
            "        } catch (e) { /* Watching is a bonus; the first scan already ran. */ }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    if (document.readyState === 'loading') {\r\n" +
            "        document.addEventListener('DOMContentLoaded', start);\r\n" +
            "    } else {\r\n" +
            "        start();\r\n" +
            "    }\r\n" +
            "})();";

        private const string ShieldSafeFormFillScript =
            "// Safe Form Fill: looks at every form on the page.\r\n" +
            "// Forms that send typing to a different website, or that ask for a\r\n" +
            "// password on an unsecure page, get a red warning with plain words.\r\n" +
            "(function () {\r\n" +
            "    'use strict';\r\n" +
            "\r\n" +
            "    var MARKED_CLASS = 'garnono-form-warning';\r\n" +
            "    var NOTE_CLASS = 'garnono-form-note';\r\n" +
            "\r\n" +
            "    function ensureStyle() {\r\n" +
            "        if (document.getElementById('garnono-safeform-style')) { return; }\r\n" +
            "        var style = document.createElement('style');\r\n" +
            "        style.id = 'garnono-safeform-style';\r\n" +
            "        style.textContent =\r\n" +
            "            '.' + MARKED_CLASS + ' { outline: 3px solid #C0392B !important; outline-offset: 2px !important; }' +\r\n" +
            "            '.' + NOTE_CLASS + ' { background: #FDE8E6 !important; color: #7B241C !important;' +\r\n" +
            "            ' font-family: Segoe UI, sans-serif !important; font-size: 14px !important;' +\r\n" +
            "            ' padding: 10px 12px !important; margin: 6px 0 !important; border-radius: 4px !important;' +\r\n" +
            "            ' border: 1px solid #C0392B !important; }';\r\n" +
            "        (document.head || document.documentElement).appendChild(style);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    // True when the form sends its data to the same website the user is on.\r\n" +
            "    function sendsToSameSite(action) {\r\n" +
            "        try {\r\n" +
            "            var link = document.createElement('a');\r\n" +
            "            link.href = action;\r\n" +
            "            if (!link.protocol || link.protocol === 'javascript:' || link.protocol === 'data:') { return true; }\r\n" +
            "            if (link.origin === 'null') { return false; }\r\n" +
            "            return link.origin === window.location.origin;\r\n" +
            "        } catch (e) { return false; }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function shortName(action) {\r\n" +
            "        var name = action.replace(/^[a-z]+:\\/\\//i, '').split('/')[0];\r\n" +
            "        return name || 'an unknown site';\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function addNote(form, words) {\r\n" +
            "        var existing = form.previousElementSibling;\r\n" +
            "        if (existing && existing.classList.contains(NOTE_CLASS)) { return; }\r\n" +
            "        var note = document.createElement('div');\r\n" +
            "        note.className = NOTE_CLASS;\r\n" +
            "        note.textContent = words;\r\n" +
            "        form.parentNode.insertBefore(note, form);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function check(form) {\r\n" +
            "        if (form.classList.contains(MARKED_CLASS)) { return; }\r\n" +
            "\r\n" +
            "        var action = form.getAttribute('action');\r\n" +
            "        var password = form.querySelector('input[type=\"password\"]');\r\n" +
            "\r\n" +
            "        if (action && !sendsToSameSite(action)) {\r\n" +
            "            form.classList.add(MARKED_CLASS);\r\n" +
            "            if (!form.getAttribute('title')) {\r\n" +
            "                form.setAttribute('title', 'This form sends your typing to a different website. That is often a trick.');\r\n" +
            "            }\r\n" +
            "            addNote(form, 'Careful: this form sends what you type to a DIFFERENT website (' +\r\n" +
            "                shortName(action) + '). Only fill it in if you truly know and trust that site.');\r\n" +
            "            return;\r\n" +
            "        }\r\n" +
            "\r\n" +
            "        if (password && window.location.protocol === 'http:') {\r\n" +
            "            form.classList.add(MARKED_CLASS);\r\n" +
            "            if (!form.getAttribute('title')) {\r\n" +
            "                form.setAttribute('title', 'This page is not secure. Anyone could read your password.');\r\n" +
            "            }\r\n" +
            "            addNote(form, 'Careful: this page is NOT secure. Others could read your password. ' +\r\n" +
            "                'Do not type your real password here.');\r\n" +
            "        }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    function scanForms() {\r\n" +
            "        var forms = document.querySelectorAll('form');\r\n" +
            "        for (var i = 0; i < forms.length; i++) { check(forms[i]); }\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    ensureStyle();\r\n" +
            "    scanForms();\r\n" +
            "\r\n" +
            "    // New forms can appear after the page loads; check those too.\r\n" +
            "    try {\r\n" +
            "        var timer = null;\r\n" +
            "        var watcher = new MutationObserver(function () {\r\n" +
            "            if (timer) { return; }\r\n" +
            "            timer = setTimeout(function () { timer = null; scanForms(); }, 600);\r\n" +
            "        });\r\n" +
            "        watcher.observe(document.body || document.documentElement, { childList: true, subtree: true });\r\n" +
            "    } catch (e) { /* Watching is a bonus; the first scan already ran. */ }\r\n" +
            "})();";

        /// <summary>
        /// JavaScript run on demand, which works as a toggle. If the overlay element exists, it is
        /// removed, page scrolling is restored and the script returns 'restored'. Otherwise it
        /// builds a reading view from a deep copy of the body, so the live page is left untouched
        /// underneath. Every class, id and inline style is stripped so site CSS cannot hide or
        /// restyle the copied content. SVGs with a viewBox but no width get their size from it: "0
        /// 0 24 24" gives width 24 and height 24. The overlay sits at the largest 32-bit z-index
        /// and locks body scrolling until its Close button or the next toggle.
        /// </summary>
        private const string ReaderOverlayScript =
            "(function () {\n" +
            "    var READER_ID = '__garnono_reader_overlay';\n" +
            "    var existing = document.getElementById(READER_ID);\n" +
            "    if (existing) {\n" +
            "        existing.remove();\n" +
            "        document.body.style.overflow = '';\n" +
            "        return 'restored';\n" +
            "    }\n" +
            "\n" +
            "    var clone = document.body.cloneNode(true);\n" +
            "\n" +
            "    // Remove noisy elements\n" +
            "    var noisy = clone.querySelectorAll('script, style, iframe, nav, aside, noscript, header, footer, .ad, .ads, .advertisement, .sponsored, .social-share, .comments, .related-posts, .newsletter, .cookie-banner');\n" +
            "    for (var k = 0; k < noisy.length; k++) { noisy[k].remove(); }\n" +
            "\n" +
            "    // Strip all classes, ids, and inline styles so our styles take over and nothing is hidden\n" +
            "    var all = clone.getElementsByTagName('*');\n" +
            "    for (var i = 0; i < all.length; i++) {\n" +
            "        all[i].removeAttribute('class');\n" +
            "        all[i].removeAttribute('id');\n" +
            "        all[i].removeAttribute('style');\n" +
            "    }\n" +
            "\n" +
            "    // Fix SVGs that rely on CSS for sizing by using their viewBox\n" +
            "    var svgs = clone.getElementsByTagName('svg');\n" +
            "    for (var j = 0; j < svgs.length; j++) {\n" +
            "        var vb = svgs[j].getAttribute('viewBox');\n" +
            "        if (vb && !svgs[j].getAttribute('width')) {\n" +
            "            var parts = vb.trim().split(/\\s+|,/);\n" +
            "            if (parts.length >= 4) {\n" +
            "                svgs[j].setAttribute('width', parts[2]);\n" +
            "                svgs[j].setAttribute('height', parts[3]);\n" +
            "            }\n" +
            "        }\n" +
            "    }\n" +
            "\n" +
            "    var overlay = document.createElement('div');\n" +
            "    overlay.id = READER_ID;\n" +
            "    overlay.style.cssText = 'position:fixed !important;top:0 !important;left:0 !important;width:100% !important;height:100% !important;background:#FBF8F2 !important;color:#2D271E !important;z-index:2147483647 !important;overflow-y:auto !important;box-sizing:border-box !important;padding:40px 20px 80px !important;font-family:Georgia, Cambria, \"Times New Roman\", serif !important;';\n" +
            "\n" +
            "    var styleFix = document.createElement('style');\n" +
            "    styleFix.textContent = 'img, svg, video { max-width: 100% !important; height: auto !important; }';\n" +
            "    overlay.appendChild(styleFix);\n" +
            "\n" +
            "    var container = document.createElement('div');\n" +
            "    container.style.cssText = 'max-width:720px !important;margin:0 auto !important;line-height:1.8 !important;font-size:19px !important;';\n" +
            "    \n" +
            "    var closeBar = document.createElement('div');\n" +
            "    closeBar.style.cssText = 'text-align:right !important;margin-bottom:24px !important;';\n" +
            "    closeBar.innerHTML = '<button type=\"button\" style=\"background:#E2D8C3;color:#4A3F2C;border:none;padding:6px 14px;border-radius:20px;font-family:Segoe UI, sans-serif;font-size:13px;font-weight:600;cursor:pointer;\">Close Reading View</button>';\n" +
            "    closeBar.querySelector('button').onclick = function () {\n" +
            "        overlay.remove();\n" +
            "        document.body.style.overflow = '';\n" +
            "    };\n" +
            "\n" +
            "    container.appendChild(closeBar);\n" +
            "    container.appendChild(clone);\n" +
            "    overlay.appendChild(container);\n" +
            "\n" +
            "    document.body.style.overflow = 'hidden';\n" +
            "    document.body.appendChild(overlay);\n" +
            "\n" +
            "    return 'success';\n" +
            "})();";

        /// <summary>
        /// JavaScript that adds one style element hiding scrollbars for Firefox-style, legacy Edge
        /// and WebKit engines. The id check makes repeated runs on the same document add nothing
        /// more.
        /// </summary>
        private const string HideScrollbarScript =
            "(function () {\n" +
            "    var existing = document.getElementById('__garnono_hide_scrollbar');\n" +
            "    if (!existing) {\n" +
            "        var style = document.createElement('style');\n" +
            "        style.id = '__garnono_hide_scrollbar';\n" +
            "        style.textContent = 'html, body { scrollbar-width: none !important; -ms-overflow-style: none !important; } ::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }';\n" +
            "        (document.head || document.documentElement).appendChild(style);\n" +
            "    }\n" +
            "})();";

        /// <summary>
        /// Syncs the document-created scripts of every portal's browser with the current shield
        /// settings. Scripts added through AddScriptToExecuteOnDocumentCreatedAsync run on
        /// documents loaded afterwards, so a change here shows up from the next navigation on.
        /// Removing a script stops future injection but does not undo what it already did on the
        /// open page. Calling this again with unchanged settings registers nothing new.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyShieldScriptsAsync()
        {
            // Pairs are read from the settings once per call. The fingerprint script comes from
            // ShieldAssets and is handled the same way as the three constants above.
            var candidates = new (bool Enabled, string Source)[]
            {
                (ShieldSettingsStore.Current.BlockPopups, ShieldNagsBlockerScript),
                (ShieldSettingsStore.Current.TruthLens, ShieldTruthLensScript),
                (ShieldSettingsStore.Current.SafeForms, ShieldSafeFormFillScript),
                (ShieldSettingsStore.Current.ResistFingerprinting, ShieldAssets.FingerprintShieldScript),
            };
            // Each portal is handled on its own, so a failure on one browser does not stop the
            // others.
            foreach (var portal in _portalService.Portals)
            {
                // The core is null until the page view and its WebView2 exist; such portals are
                // skipped and will be picked up by a later call.
                var core = portal.PageView?.BrowserControl?.CoreWebView2;
                if (core == null) continue;
                // _scriptIds keeps, for each core, a map from script source text to the id
                // WebView2 returned for it. The source text is used as the key so each script is
                // registered at most once per core.
                if (!_scriptIds.TryGetValue(core, out var slot))
                {
                    // The empty map is stored before any await so later calls see the same
                    // instance for this core.
                    slot = new Dictionary<string, string>();
                    _scriptIds[core] = slot;
                }
                // Any failure (for example, a core that has already closed) ends work on this
                // portal only. Candidates after the failing one are left as they were until the
                // next call; entries already added stay recorded.
                try
                {
                    foreach (var candidate in candidates)
                    {
                        // An enabled script is added only if it is missing. A disabled one is
                        // removed only if an id was recorded, so toggling off a script that was
                        // never added does nothing.
                        if (candidate.Enabled)
                        {
                            // The map entry is written only after the await succeeds, so a failed
                            // registration leaves no stale id behind.
                            if (!slot.ContainsKey(candidate.Source)) slot[candidate.Source] = await core.AddScriptToExecuteOnDocumentCreatedAsync(candidate.Source);
                        }
                        else if (slot.Remove(candidate.Source, out var old)) core.RemoveScriptToExecuteOnDocumentCreated(old);
                    }
                }
                catch { }
            }
        }
        #region Focus Ruler
        /// <summary>
        /// async void with every error caught, so a failing registration cannot crash the window.
        /// The injected script posts { type: 'focusRuler', y } on every mouse move, where y is the
        /// pointer's height in the page's visible area. The window flag keeps a document from
        /// attaching the listener twice.
        /// </summary>
        private async void EnableFocusRulerAsync(CoreWebView2 core)
        {
            try
            {
                var id = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "(function () {\n    if (window.__garnonoFocusRuler) { return; }\n    window.__garnonoFocusRuler = true;\n    window.addEventListener('mousemove', function (e) {\n        try {\n            window.chrome.webview.postMessage({ type: 'focusRuler', y: e.clientY });\n        } catch (err) { /* quiet */ }\n    });\n})();");
                // The registration id is kept per core under _focusRulerScriptIds; a second call
                // for the same core overwrites the stored id.
                _focusRulerScriptIds[core] = id;
            }
            catch { }
        }
        #endregion
        /// <summary>
        /// Runs for every finished navigation, successful or not. async void with each script call
        /// wrapped, so a closed or busy view cannot throw out of the event handler.
        /// </summary>
        private async void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Done before any early return, so back and forward buttons stay correct even on pages
            // that are not web addresses.
            UpdateHistoryButtonsState(sender);
            // A Source that is not an absolute URI leaves the address box and trust button as they
            // were.
            if (!Uri.TryCreate(sender.Source, UriKind.Absolute, out var uri)) return;
            // Only http and https pages get a trust entry; anything else (about:, file:, data: and
            // so on) clears the trust button and skips the page effects below.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            {
                UpdateTrustButton("");
                return;
            }
            // The address box shows a display form of the URL from NavigationService rather than
            // the raw Source.
            AddressBox.Text = NavigationService.SanitizeUrlForDisplay(uri.AbsoluteUri);
            UpdateTrustButton(uri.Host);
            // A visit is recorded per host, so pages on the same host add to one entry.
            _trust.RecordVisit(uri.Host);
            // A new document never has the overlay, so running the toggle script here always
            // builds reading view again while it is switched on. The script runs in ActiveBrowser,
            // the browser currently shown.
            if (_readerOn && ActiveBrowser != null)
            {
                try { await ActiveBrowser.ExecuteScriptAsync(ReaderOverlayScript); }
                catch { }
            }
            // Zoom is reapplied only when it differs from 1.0 by more than 0.001, so rounding
            // noise such as 1.0004 does nothing.
            if (Math.Abs(_zoomFactor - 1.0) > 0.001 && ActiveBrowser != null)
            {
                // Invariant culture keeps the decimal point a dot, so 1.25 becomes '1.25' even
                // where the system writes "1,25", which CSS zoom would not accept.
                try { await ActiveBrowser.ExecuteScriptAsync("document.body.style.zoom = '" + _zoomFactor.ToString(CultureInfo.InvariantCulture) + "';"); }
                catch { }
            }
            // Scrollbar hiding lives in page CSS, so each new document needs it added again; the
            // script's id check makes a repeat run harmless.
            if (ShieldSettingsStore.Current.HideScrollbar && ActiveBrowser != null)
            {
                try { await ActiveBrowser.ExecuteScriptAsync(HideScrollbarScript); }
                catch { }
            }
        }
    }
}
