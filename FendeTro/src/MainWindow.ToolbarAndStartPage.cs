/*
 * Handles the browser window's toolbar, WebView2 navigation events and the built-in start page.
 * Typed input is turned into a URL or a search and navigated in the active portal.
 * NavigationStarting screens hosts and upgrades to https, and NavigationCompleted updates the
 * address box and indexes the page's text. The start page is loaded from a string, so it sits at
 * about:blank; its JSON messages reach HandleStartPageMessage, which changes engines, bookmarks,
 * trusted hosts, vault entries, shield settings and portals, then posts a fresh "state" message
 * back. The one-shot _isHistoryNavigation flag links ToggleStartPageAsync to the next
 * NavigationStarting, and _focusRulerOn is shared between the ruler messages and the state sent to
 * the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Input;
using Garnono;
using FendeTro.Models;
using FendeTro.Services;
using FendeTro.Pages;
using Microsoft.UI;
using Windows.UI;

namespace FendeTro;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The Go button and the Enter key both call OpenTypedAddress, so both open the same
    /// destination.
    /// </summary>
    private void GoButton_Click(object sender, RoutedEventArgs e) => OpenTypedAddress();

    private void AddressBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Marking Enter as handled stops it from being processed further by the box or its
            // parents after the navigation starts.
            e.Handled = true;
            OpenTypedAddress();
        }
    }

    private void OpenTypedAddress()
    {
        var engine = _engines.Current;
        // TryResolveInput decides from the typed text and the current engine's search template
        // whether to open an address or run a search; when it fails, nothing happens and no
        // message is shown.
        if (!NavigationService.TryResolveInput(AddressBox.Text, engine.SearchTemplate, out var destination, out _))
        {
            return;
        }

        // If there is no active browser, or its CoreWebView2 is not initialised yet, the
        // null-conditional calls skip the navigation silently.
        ActiveBrowser?.CoreWebView2?.Navigate(destination);
    }

    private void Core_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Any read-aloud in progress stops as soon as the page starts to change.
        _speech.Stop();
        // The update notice is recognised only by its title and stays open across navigations;
        // every other message in the bar is closed when a new page starts loading.
        if (WarningBar.Title != "A newer version of Garnono is available")
        {
            WarningBar.IsOpen = false;
        }

        // The host check runs before anything else, so even back/forward navigations and https
        // retries are screened; an address that does not parse as absolute skips it.
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) &&
            NavigationService.IsSuspiciousHost(uri.Host, out var reason))
        {
            args.Cancel = true;
            // The reason text comes from NavigationService, and this sentence is appended to it.
            ShowWarning($"{reason} We stopped this page to keep you safe.");
            return;
        }

        // ToggleStartPageAsync sets this flag just before GoBack; clearing it here means only the
        // first navigation after it skips the https step below.
        if (_isHistoryNavigation)
        {
            // Back/forward: reuse the built-in session history without duplication.
            _isHistoryNavigation = false;
            return;
        }

        // Cancelling and starting a new navigation to the https address raises NavigationStarting
        // again, so the retried address passes through this handler once more, host check
        // included.
        if (NavigationService.TryUpgradeToHttps(args.Uri, out var secureUrl))
        {
            args.Cancel = true;
            sender.Navigate(secureUrl);
        }
    }

    /// <summary>
    /// async void because it is an event handler; nothing awaits it, and nothing inside it is
    /// awaited either.
    /// </summary>
    private async void Core_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Back and forward buttons follow the WebView's own history after every finished
        // navigation.
        BackButton.IsEnabled = sender.CanGoBack;
        ForwardButton.IsEnabled = sender.CanGoForward;
        // Only http and https addresses are shown; the start page at about:blank and any other
        // scheme leave the address box empty.
        if (sender.Source is string current && Uri.TryCreate(current, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
        {
            AddressBox.Text = NavigationService.SanitizeUrlForDisplay(u.AbsoluteUri);
        }
        else
        {
            AddressBox.Text = "";
        }
        // A page still on plain http after the upgrade attempt gets the insecure-page warning
        // here.
        CheckHttpsForSite();

        // Title and address are read now, before the script runs; the continuation may run off the
        // UI thread and touches only these captured values and the database.
        var title = sender.DocumentTitle;
        var url = sender.Source?.ToString() ?? "";
        // ExecuteScriptAsync returns its result as JSON, so page text "Hi" arrives as "\"Hi\"";
        // the || '' makes a page without a body give an empty string rather than null.
        sender.ExecuteScriptAsync("document.body?.innerText || ''").AsTask().ContinueWith(async t =>
        {
            try
            {
                // t.Result throws when the script failed; the empty catch then drops the page, and
                // pages whose text is empty or whitespace are not stored either.
                var encoded = System.Text.Json.JsonSerializer.Deserialize<string>(t.Result);
                if (!string.IsNullOrWhiteSpace(encoded))
                {
                    await _browserDatabase.AddDocumentAsync(title, url, encoded);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Keeps the buttons and address box in step whenever Source changes, including changes that do
    /// not finish a new document load; unlike NavigationCompleted it runs no https check and
    /// indexes nothing.
    /// </summary>
    private void Core_SourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs args)
    {
        BackButton.IsEnabled = sender.CanGoBack;
        ForwardButton.IsEnabled = sender.CanGoForward;
        if (Uri.TryCreate(sender.Source, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            AddressBox.Text = NavigationService.SanitizeUrlForDisplay(uri.AbsoluteUri);
        }
        else
        {
            AddressBox.Text = "";
        }
    }

    /// <summary>
    /// An empty host or about:blank, as GoToStartPage passes, hides both the button and the badge.
    /// </summary>
    private void UpdateTrustButton(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            TrustButton.Visibility = Visibility.Collapsed;
            TrustBadgeLabel.Visibility = Visibility.Collapsed;
            return;
        }

        bool inSafeHarbor = _trust.IsTrusted(host) || _bookmarks.GetAll().Any(b =>
            Uri.TryCreate(b.Url, UriKind.Absolute, out var u) && string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase));

        TrustButton.Visibility = Visibility.Visible;
        TrustButton.Content = inSafeHarbor ? "⭐" : "🛡️";
        ToolTipService.SetToolTip(TrustButton, inSafeHarbor 
            ? "⭐ Trusted Website: Cookies and logins are preserved. Click to switch to Private Mode."
            : "🛡️ Private Mode: Cookies are wiped on close. Click to make this site Trusted.");

        // Trust overrides the badge service; any level other than Trusted or Visited shows "New
        // site".
        var level = inSafeHarbor ? TrustBadgeLevel.Trusted : _trust.GetBadge(host);
        TrustBadgeLabel.Text = level switch
        {
            TrustBadgeLevel.Trusted => "Trusted",
            TrustBadgeLevel.Visited => "Seen before",
            _ => "New site"
        };
        TrustBadgeLabel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Flips trust for the host of the current page; pages that are not http or https, or have no
    /// host, are ignored.
    /// </summary>
    private void TrustButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return;
        }

        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            string.IsNullOrEmpty(uri.Host))
        {
            return;
        }

        var host = uri.Host;
        // Uses the same trusted test as UpdateTrustButton, so the click reverses what the button
        // is currently showing.
        var currentlyTrusted = _trust.IsTrusted(host) || _bookmarks.GetAll().Any(b =>
            Uri.TryCreate(b.Url, UriKind.Absolute, out var u) && string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase));
        var newTrusted = !currentlyTrusted;

        _trust.SetTrusted(host, newTrusted);

        // Demote current session to Temporary (Private) if getting untrusted
        if (_portalService.ActivePortal != null)
        {
            // The kind changes for the whole active portal, not just this host: Safe when the site
            // becomes trusted, Temporary when it does not.
            _portalService.ActivePortal.Kind = newTrusted ? PortalKind.Safe : PortalKind.Temporary;
        }

        // Button, portal pills and the confirmation in the warning bar are all refreshed from the
        // new state.
        UpdateTrustButton(host);
        RenderPortalPills();
        ShowWarning(newTrusted 
            ? $"\"{host}\" is now a Trusted Website: Cookies and logins will be preserved."
            : $"\"{host}\" is now in Private Mode: All cookies and session data will be wiped on close.");
    }

    /// <summary>
    /// The bookmarks button shows the start page, or goes back to the page the user came from when
    /// the start page is already showing.
    /// </summary>
    private async void BookmarksButton_Click(object sender, RoutedEventArgs e) => await ToggleStartPageAsync();

    /// <summary>
    /// Every message, confirmations included, uses the one bar with Warning severity and the title
    /// "Careful"; Visibility is set as well because WarningBar_Closed collapses the bar.
    /// </summary>
    private void ShowWarning(string message)
    {
        WarningBar.Severity = InfoBarSeverity.Warning;
        WarningBar.Title = "Careful";
        WarningBar.Message = message;
        WarningBar.Visibility = Visibility.Visible;
        WarningBar.IsOpen = true;
    }

    /// <summary>
    /// Restores the default severity and title after closing, so a bar that showed another message,
    /// such as the update notice with its own title, starts from the defaults next time.
    /// </summary>
    private void WarningBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        sender.Visibility = Visibility.Collapsed;
        sender.IsOpen = false;
        sender.Severity = InfoBarSeverity.Warning;
        sender.Title = "Careful";
    }

    /// <summary>
    /// The setting is read on every request, so turning ad blocking on or off applies at once;
    /// setting Response answers the request locally instead of sending it.
    /// </summary>
    private void Core_WebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!ShieldSettingsStore.Current.BlockAds)
        {
            return;
        }

        if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) &&
            _shields.ShouldBlock(uri, args.ResourceContext))
        {
            args.Response = _shields.CreateBlockResponse(sender);
        }
    }

    /// <summary>
    /// With "Block third-party cookies" on, requests a page makes to other sites go without the
    /// person's cookies for those sites.
    /// </summary>
    private void Core_StripThirdPartyCookies(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // Top-level document loads always keep their cookies; only subresources such as scripts,
        // images and frames are checked.
        if (!ShieldSettingsStore.Current.BlockThirdPartyCookies ||
            args.ResourceContext == CoreWebView2WebResourceContext.Document)
        {
            return;
        }

        // The page must be an http or https page, so requests made by the start page at
        // about:blank are never stripped. Only the outgoing Cookie header is removed; the response
        // is left as it is.
        if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var request) &&
            Uri.TryCreate(sender.Source, UriKind.Absolute, out var page) &&
            (page.Scheme == Uri.UriSchemeHttps || page.Scheme == Uri.UriSchemeHttp) &&
            ShieldService.IsThirdParty(request, page))
        {
            args.Request.Headers.RemoveHeader("Cookie");
        }
    }

    /// <summary>
    /// Builds the dialog from the current settings. The dialog result is ignored, so closing it in
    /// any way saves whatever the boxes show.
    /// </summary>
    private async void ShieldsButton_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 10 };
        var blockAds = new CheckBox { Content = $"Block ads & trackers ({_shields.BlockedHosts.Count} hosts)", IsChecked = ShieldSettingsStore.Current.BlockAds };
        var cookies = new CheckBox { Content = "Block third-party cookies", IsChecked = ShieldSettingsStore.Current.BlockThirdPartyCookies };
        var fp = new CheckBox { Content = "Resist fingerprinting", IsChecked = ShieldSettingsStore.Current.ResistFingerprinting };
        var hideScrollbar = new CheckBox { Content = "Hide scrollbar", IsChecked = ShieldSettingsStore.Current.HideScrollbar };
        panel.Children.Add(blockAds);
        panel.Children.Add(cookies);
        panel.Children.Add(fp);
        panel.Children.Add(hideScrollbar);
        panel.Children.Add(new TextBlock { Text = "Advanced (optional)", Margin = new Thickness(0, 6, 0, 0) });
        var listUrl = new TextBox { PlaceholderText = "Blocklist URL", Text = ShieldSettingsStore.Current.BlockListUrl };
        panel.Children.Add(listUrl);
        // The number box accepts -1 up to 365; the value is cut to a whole number by the (int)
        // cast when saving.
        var refreshDays = new NumberBox { Header = "Refresh every (days)", Value = ShieldSettingsStore.Current.RefreshIntervalDays, Minimum = -1, Maximum = 365 };
        panel.Children.Add(refreshDays);

        var dialog = new ContentDialog
        {
            Title = "Anti-Tracking Shields",
            Content = panel,
            PrimaryButtonText = "Done",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();

        ShieldSettingsStore.Update(s =>
        {
            // IsChecked is bool?, so comparing it with true treats an indeterminate box as off.
            s.BlockAds = blockAds.IsChecked == true;
            s.BlockThirdPartyCookies = cookies.IsChecked == true;
            s.ResistFingerprinting = fp.IsChecked == true;
            s.HideScrollbar = hideScrollbar.IsChecked == true;
            s.BlockListUrl = listUrl.Text;
            s.RefreshIntervalDays = (int)refreshDays.Value;
        });
        // Runs after the update so the shield service uses the new blocklist address and refresh
        // interval.
        await _shields.RefreshAsync();
    }

    private async void VaultButton_Click(object sender, RoutedEventArgs e)
    {
        // The user must authenticate before the vault dialog is even created; a failed or
        // cancelled check leaves the page untouched.
        if (!await VaultDialog.AuthenticateAsync(Content.XamlRoot))
        {
            return;
        }

        var dialog = new VaultDialog { XamlRoot = Content.XamlRoot };
        await dialog.ShowAsync();
        // A chosen login is handled before a chosen card; only the login's password is revealed,
        // and only at the moment of filling.
        if (dialog.SelectedLogin is { } login)
        {
            var pass = _vault.Revealed(login);
            FillLoginOnPage(login, pass);
        }
        else if (dialog.SelectedCard is { } card)
        {
            FillCardOnPage(card);
        }
    }

    private async void FillLoginOnPage(CredentialEntry entry, string password)
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return;
        }

        // Serialising to JSON turns each value into a quoted JavaScript string literal, so a quote
        // or backslash in a username or password cannot end the literal inside the script.
        var userJson = JsonSerializer.Serialize(entry.Username);
        var passJson = JsonSerializer.Serialize(password);
        // The script takes the first password input on the page, then the first text or email
        // input in the same form (or anywhere on the page when there is no form) as the username.
        // Input events are sent so the page's own scripts notice the new values.
        var script = $@"(function () {{
    var pass = document.querySelector('input[type=""password""]');
    if (!pass) return 'no-password-field';
    var scope = pass.form || document;
    var candidates = scope.querySelectorAll('input');
    var user = null;
    for (var i = 0; i < candidates.length; i++) {{
        var el = candidates[i];
        var t = (el.type || 'text').toLowerCase();
        if (el !== pass && (t === 'text' || t === 'email')) {{ user = el; break; }}
    }}
    if (user) {{ user.value = {userJson}; user.dispatchEvent(new Event('input', {{ bubbles: true }})); }}
    pass.value = {passJson};
    pass.dispatchEvent(new Event('input', {{ bubbles: true }}));
    return user ? 'filled' : 'password-only';
}})()";

        var result = await core.ExecuteScriptAsync(script);
        // The result comes back JSON-encoded, so "\"filled\"" becomes filled; a script error gives
        // null, which falls to the "no login form" message. The logger receives the page address
        // and this outcome, not the values.
        var outcome = result.Trim().Trim('"');
        AutoFillInteropLogger.LogCredentialInjection(
            core.Source ?? "about:blank",
            outcome,
            hasUsername: true,
            hasPassword: true);

        ShowWarning(outcome switch
        {
            "filled" => $"\"{entry.Title}\" details filled in securely inside the website.",
            "password-only" => $"Password filled in securely. No username field was found on this page.",
            _ => "There is no login form on this page."
        });
    }

    private async void FillCardOnPage(CardDetails card)
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return;
        }

        // CardDetails is serialised into a JavaScript object literal whose property names
        // (CardNumber, ExpiryShort and so on) are what the script reads.
        var payload = JsonSerializer.Serialize(card);
        // Fields are filled by fixed element ids. An expiry of "08/27" is split into "08" for the
        // month field and "27" for both year fields. The page helper object, if present, is given
        // the number and the page text and may return the card scheme and bank.
        var script = $@"(function () {{
    var card = {payload};
    function setField(id, value) {{ var el = document.getElementById(id); if (el && value !== undefined && value !== null) el.value = value; }}
    setField('cc-number', card.CardNumber); setField('cc-name', card.CardholderName); setField('cc-exp', card.ExpiryShort);
    setField('billing-name', card.BillingName); setField('billing-address', card.BillingAddress);
    setField('billing-city', card.BillingCity); setField('billing-zip', card.BillingPostalCode);
    if (card.ExpiryShort && card.ExpiryShort.includes('/')) {{
        var parts = card.ExpiryShort.split('/'); setField('cc-exp-month', parts[0]); setField('cc-exp-year', parts[1]); setField('cc-exp-2digit', parts[1]);
    }}
    var bodyText = (document.title + ' ' + (document.body ? document.body.innerText : '')).toLowerCase();
    var cardInfo = null;
    if (window.__GarnonoAutofill && card.CardNumber) {{
        cardInfo = window.__GarnonoAutofill.fillFieldsOnPage(document, card.CardNumber, bodyText);
    }}
    return cardInfo ? JSON.stringify({{ ok: true, scheme: cardInfo.scheme, bank: cardInfo.bank }}) : JSON.stringify({{ ok: true, scheme: null, bank: null }});
}})()";

        // The script returns a string made by JSON.stringify, and ExecuteScriptAsync encodes it
        // once more; the quoted form is unwrapped once, so "\"{\\\"ok\\\":true}\"" becomes
        // {"ok":true} before it is parsed.
        var raw = (await core.ExecuteScriptAsync(script)).Trim();
        if (raw.StartsWith('"'))
        {
            try { raw = JsonSerializer.Deserialize<string>(raw); } catch { }
        }
        var info = JsonSerializer.Deserialize<JsonElement>(raw);
        // A script that failed on the page gives null, not the object it returns.
        if (info.ValueKind != JsonValueKind.Object)
        {
            ShowWarning("Your card details could not be filled in on this page.");
            return;
        }
        AutoFillInteropLogger.LogCardFillResult(
            core.Source ?? "about:blank",
            info.TryGetProperty("scheme", out _),
            ok: true);

        // The label prefers the scheme the page reported, in lower case, then the stored card
        // type, then "card"; a bank name goes in front, so scheme "VISA" with bank "B" gives "B
        // visa".
        var cardType = "card";
        if (info.TryGetProperty("scheme", out var scheme) && !string.IsNullOrEmpty(scheme.GetString()))
            cardType = scheme.GetString()!.ToLower();
        else if (!string.IsNullOrEmpty(card.CardType))
            cardType = card.CardType;

        if (info.TryGetProperty("bank", out var bank) && !string.IsNullOrEmpty(bank.GetString()))
            cardType = $"{bank.GetString()} {cardType}";

        ShowWarning($"Your {cardType} details (including expiry and full billing address) have been filled in securely inside the website.");
    }

    /// <summary>
    /// The confirmation's default button is Cancel, so pressing Enter does not wipe anything.
    /// </summary>
    private async void PanicButton_Click(object sender, RoutedEventArgs e)
    {
        var confirm = new ContentDialog
        {
            Title = "Emergency Loyalty Cards Wipe",
            Content = "This will instantly lock your vault, wipe all cookies and browsing sessions, and delete all Safe Harbor/Loyalty cards from this computer.\n\nAre you sure?",
            PrimaryButtonText = "Yes, Wipe Everything",
            CloseButtonText = "Cancel",
            XamlRoot = Content.XamlRoot,
            DefaultButton = ContentDialogButton.Close
        };

        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The vault is locked first, then every portal is marked Temporary before the profile wipe
        // runs, then history, bookmarks, trusted hosts and custom search engines are deleted.
        _vault.Lock();

        foreach (var portal in _portalService.Portals.ToList())
        {
            portal.Kind = PortalKind.Temporary;
        }

        await _portalService.WipeProfileDataAsync();
        _browserDatabase.WipePermanent(deleteHistory: true);
        _bookmarks.WipePermanent();
        _trust.WipePermanent();
        await _engines.WipePermanentAsync();

        // Clear the UI immediately without disposing native WebView2 to avoid shutdown freezes
        PortalHostContainer.Children.Clear();
        AddressBox.Text = "";
        // With no active portal and the host container empty, the window shows no page until it is
        // restarted, as the final dialog asks.
        _portalService.ActivePortal = null;
        
        // Wind-down timer and read-aloud stop, and the wind-down overlay and status are reset, so
        // nothing from the old session stays on screen.
        _windDown.Stop();
        _speech.Stop();
        ResetWindDownUi();
        RenderPortalPills();

        var done = new ContentDialog
        {
            Title = "Done",
            Content = "Your vault is locked, cookies are wiped, and all custom cards have been deleted.\n\nPlease restart Garnono to refresh your clean session.",
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await done.ShowAsync();
    }

    // ---- Anti-tracking shields ---------------------------------------

    private void ShieldSettingsStore_Changed()
    {
        // Shield scripts are reapplied without waiting; the returned task is discarded, so its
        // failures are not seen here.
        _ = ApplyShieldScriptsAsync();

        if (ActiveBrowser is not null)
        {
            try
            {
                // Only the active page is changed here. The style element carries a fixed id, so
                // repeated calls add at most one style, and turning the option off removes that
                // same element.
                if (ShieldSettingsStore.Current.HideScrollbar)
                {
                    _ = ActiveBrowser.ExecuteScriptAsync(@"(function () {
    var existing = document.getElementById('__garnono_hide_scrollbar');
    if (!existing) {
        var style = document.createElement('style');
        style.id = '__garnono_hide_scrollbar';
        style.textContent = 'html, body { scrollbar-width: none !important; -ms-overflow-style: none !important; } ::-webkit-scrollbar { display: none !important; width: 0 !important; height: 0 !important; }';
        (document.head || document.documentElement).appendChild(style);
    }
})();");
                }
                else
                {
                    _ = ActiveBrowser.ExecuteScriptAsync(@"(function () {
    var existing = document.getElementById('__garnono_hide_scrollbar');
    if (existing) {
        existing.remove();
    }
})();");
                }
            }
            catch { }
        }
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        // Alternates between the two themes; the window restyles itself when ThemeManager raises
        // Applied, which ThemeManager_Applied handles.
        var next = ThemeManager.Current == AppThemeKind.DeepSapphire ? AppThemeKind.ClearGlass : AppThemeKind.DeepSapphire;
        ThemeManager.Apply(next);
    }

    private void ThemeManager_Applied() => UpdateTheme(ThemeManager.Current);

    private void UpdateTheme(AppThemeKind kind)
    {
        // Only DeepSapphire counts as dark; any other theme is treated as light.
        bool isDark = kind == AppThemeKind.DeepSapphire;

        if (RootLayout != null)
        {
            RootLayout.RequestedTheme = isDark ? ElementTheme.Dark : ElementTheme.Light;
        }

        foreach (var portal in _portalService.Portals)
        {
            if (portal.PageView?.BrowserControl?.CoreWebView2 is { } core && core.Profile != null)
            {
                // The profile's preferred color scheme is what pages see through
                // prefers-color-scheme; the posted {"type":"theme","kind":...} message lets the
                // start page switch its own styles.
                core.Profile.PreferredColorScheme = isDark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
                try
                {
                    var msg = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        type = "theme",
                        kind = isDark ? "dark" : "light"
                    });
                    core.PostWebMessageAsJson(msg);
                }
                catch { }
            }
        }

        UpdateCaptionColors();
        RenderPortalPills();
    }

    private void UpdateCaptionColors()
    {
        bool isDark = ThemeManager.Current == AppThemeKind.DeepSapphire;
        // Alpha 160 of 255 is about 63% opacity for inactive buttons; hover uses 40/255 (about
        // 16%) white on dark and 30/255 (about 12%) black on light.
        var fgColor = isDark ? Colors.White : ColorHelper.FromArgb(255, 30, 40, 55);
        var inactiveFg = isDark ? ColorHelper.FromArgb(160, 255, 255, 255) : ColorHelper.FromArgb(160, 30, 40, 55);
        var hoverBg = isDark ? ColorHelper.FromArgb(40, 255, 255, 255) : ColorHelper.FromArgb(30, 0, 0, 0);
        var pressedBg = isDark ? ColorHelper.FromArgb(60, 255, 255, 255) : ColorHelper.FromArgb(50, 0, 0, 0);

        AppWindow.TitleBar.ButtonForegroundColor = fgColor;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = inactiveFg;
        // Transparent button backgrounds let the themed title bar show through behind the caption
        // buttons.
        AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        AppWindow.TitleBar.ButtonHoverForegroundColor = isDark ? Colors.White : Colors.Black;
        AppWindow.TitleBar.ButtonHoverBackgroundColor = hoverBg;
        AppWindow.TitleBar.ButtonPressedForegroundColor = isDark ? Colors.White : Colors.Black;
        AppWindow.TitleBar.ButtonPressedBackgroundColor = pressedBg;

        // The button shows a moon in the dark theme and a sun in the light one.
        ThemeButton.Content = isDark ? "🌙" : "☀️";
    }

    // ---- Zoom, read aloud, bookmarks ---------------------------------

    private void SetZoom(double zoom)
    {
        if (ActiveBrowser is null)
        {
            return;
        }

        // The factor is kept between MinZoom and MaxZoom, so repeated clicks stop at either limit;
        // ApplyZoomAsync is not awaited.
        ApplyZoomAsync(Math.Clamp(zoom, MinZoom, MaxZoom));
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveBrowser?.CoreWebView2 is null)
        {
            return;
        }
        // Steps from the stored _zoomFactor, so each click moves one ZoomStep from the last
        // applied value before clamping.
        SetZoom(_zoomFactor + ZoomStep);
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveBrowser?.CoreWebView2 is null)
        {
            return;
        }
        SetZoom(_zoomFactor - ZoomStep);
    }

    /// <summary>
    /// Reset goes straight to 100%; SetZoom still returns early when no browser is active.
    /// </summary>
    private void ZoomResetButton_Click(object sender, RoutedEventArgs e) => SetZoom(1.0);

    private void Speech_SpeakingChanged(bool speaking)
    {
        // The media player reports the end of reading from its own thread.
        if (!DispatcherQueue.HasThreadAccess)
        {
            // The handler calls itself again on the UI thread; TryEnqueue's result is not checked.
            DispatcherQueue.TryEnqueue(() => Speech_SpeakingChanged(speaking));
            return;
        }
        // The loading flag is cleared whether reading has started or stopped, and the button
        // switches between stop and speaker.
        _isReadingAloudLoading = false;
        ReadAloudButton.Content = speaking ? "⏹️" : "🔊";
        ToolTipService.SetToolTip(ReadAloudButton, speaking ? "Stop reading" : "Read this page out loud");
    }

    private void Core_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // Malformed JSON, or a root that is not an object, throws inside the try and the
            // message is ignored; messages without a "type" are ignored too.
            using var doc = JsonDocument.Parse(args.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeElement))
            {
                return;
            }

            var kind = typeElement.GetString() ?? "";

            // The ruler's position carries y; the start page's toggle of the same name does not.
            if (kind == "focusRuler" && root.TryGetProperty("y", out _))
            {
                // Ruler positions are accepted from any page, since the ruler script runs on
                // websites, but move the ruler only while it is switched on.
                if (_focusRulerOn && root.TryGetProperty("y", out var yElement) && yElement.TryGetDouble(out var y))
                {
                    FocusRuler.Margin = new Thickness(0, y, 0, 0);
                }
                return;
            }

            var s = sender.Source;
            // Every other kind is taken only from the start page, an empty address or about:blank,
            // the same test IsStartPage uses.
            bool isStartPage = string.IsNullOrEmpty(s) || s.Equals("about:blank", StringComparison.OrdinalIgnoreCase);
            if (!isStartPage)
            {
                return;
            }

            HandleStartPageMessage(sender, root, kind);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Dispatches start-page messages by their "type". Most cases end with PushStartPageState, so
    /// the page redraws from the window's current state, and PushStartPageNote shows a short
    /// message.
    /// </summary>
    private async void HandleStartPageMessage(CoreWebView2 core, JsonElement root, string kind)
    {
        switch (kind)
        {
            case "open":
                var openUrl = GetString(root, "url");
                if (openUrl is not null)
                {
                    core.Navigate(openUrl);
                }
                break;

            case "engine":
                var engineId = GetString(root, "value");
                // The page is refreshed only when SetEngine accepts the id; an unknown id changes
                // nothing and sends nothing back.
                if (engineId is not null && _engines.SetEngine(engineId))
                {
                    PushStartPageState(core);
                }
                break;

            case "addEngine":
                // Three outcomes: an address that gives no engine, a new engine that is added, or
                // one that AddCustom refuses because it is already there.
                var newEngine = SearchEngine.TryFromAddress(GetString(root, "value") ?? "");
                if (newEngine is null)
                {
                    PushStartPageNote(core, "That address is not valid.");
                }
                else if (_engines.AddCustom(newEngine))
                {
                    PushStartPageState(core);
                }
                else
                {
                    PushStartPageNote(core, "That search engine is already available.");
                }
                break;

            case "removeEngine":
                // Targeted by id so a Delete click removes whatever engine its own card
                // shows - never the engine that last happened to be selected.
                var removeId = GetString(root, "value");
                if (removeId is not null && _engines.Remove(removeId))
                {
                    PushStartPageState(core);
                }
                break;

            case "bookmark":
                var bookmarkUrl = GetString(root, "url") ?? "";
                var bookmarkName = GetString(root, "name") ?? "";
                var saved = _bookmarks.Add(bookmarkName, bookmarkUrl);
                // A note goes back whether or not the bookmark was saved, and the state is pushed
                // in both cases.
                PushStartPageNote(core, saved is null
                    ? "That web address could not be saved. Please check it and try again."
                    : $"\"{saved.Name}\" is now in your Safe Harbor.");
                PushStartPageState(core);
                break;

            case "removeBookmark":
                _bookmarks.Remove(GetString(root, "url") ?? "");
                PushStartPageState(core);
                break;

            case "addHost":
                var newHost = (GetString(root, "host") ?? "").Trim().Trim('/');
                if (!IsValidHostLike(newHost))
                {
                    PushStartPageNote(core, "That does not look like a web address.");
                    break;
                }
                _trust.SetTrusted(newHost, true);
                PushStartPageState(core);

                // Adding trust live from the new-tab page must take effect immediately,
                // with no restart - demote this tab's session and refresh trust UI.
                if (_portalService.ActivePortal != null)
                {
                    _portalService.ActivePortal.Kind = PortalKind.Safe;
                    RenderPortalPills();
                }
                // The trust button is redrawn only when the page says its current host is the one
                // just added.
                if ((GetString(root, "currentHost") ?? "").Equals(newHost, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateTrustButton(newHost);
                }
                break;

            case "removeHost":
                _trust.SetTrusted(GetString(root, "host") ?? "", false);
                PushStartPageState(core);
                break;

            case "checkNow":
                // The first note shows at once; the second replaces it once the check finishes,
                // and a null result means no newer version exists.
                PushStartPageNote(core, "Checking for updates...");
                var newer = await UpdateService.Current.CheckForUpdatesAsync();
                PushStartPageNote(core, newer is null
                    ? $"You are on the newest version of Garnono ({UpdateService.CurrentVersion})."
                    : $"Version {newer.Version} is available - check the banner above.");
                break;

            case "addAccount":
                if (ActiveBrowser is not null)
                {
                    var title = (GetString(root, "title") ?? "").Trim();
                    var username = (GetString(root, "username") ?? "").Trim();
                    var url = (GetString(root, "url") ?? "").Trim();
                    // The password is not trimmed, so leading or trailing spaces stay part of it;
                    // the URL may be empty.
                    var password = GetString(root, "password") ?? "";

                    // Title, username and password are required; nothing is saved unless all three
                    // have text.
                    if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                    {
                        PushStartPageNote(core, "Please fill in title, username/email, and password.");
                        break;
                    }

                    _vault.Save(new CredentialEntry
                    {
                        Title = title,
                        Username = username,
                        Password = password,
                        Url = url
                    });

                    PushStartPageNote(core, $"Saved \"{title}\" successfully securely inside your private Vault.");
                    PushStartPageState(core);
                }
                break;

            case "removeAccount":
                var entryId = GetString(root, "id");
                if (entryId is not null)
                {
                    _vault.Remove(entryId);
                    PushStartPageNote(core, "Account removed from Vault.");
                    PushStartPageState(core);
                }
                break;

            case "addCard":
                if (ActiveBrowser is not null)
                {
                    var cardTitle = (GetString(root, "title") ?? "").Trim();
                    var cardNum = (GetString(root, "cardNumber") ?? "").Trim();
                    var cardName = (GetString(root, "cardholderName") ?? "").Trim();
                    var cardExp = (GetString(root, "expiry") ?? "").Trim();
                    var cardCvv = (GetString(root, "cvv") ?? "").Trim();
                    var cardType = (GetString(root, "cardType") ?? "card").Trim().ToLower();

                    var cardBName = (GetString(root, "billingName") ?? "").Trim();
                    var cardBAddr = (GetString(root, "billingAddress") ?? "").Trim();
                    var cardBCity = (GetString(root, "billingCity") ?? "").Trim();
                    var cardBZip = (GetString(root, "billingZip") ?? "").Trim();
                    // Checks run in order: billing name and address both empty refuses the save,
                    // then title, number, name and expiry are required, then the number is checked
                    // and duplicates are looked for.
                    if (string.IsNullOrWhiteSpace(cardBName) && string.IsNullOrWhiteSpace(cardBAddr))
                    {
                        PushStartPageNote(core, "⚠️ Nothing saved. Fill in the Billing Name & Address first — there is no card button yet, it stays hidden until this is done. Tab through the same boxes a shop's checkout form uses, in the same order.");
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(cardTitle) || string.IsNullOrWhiteSpace(cardNum) || string.IsNullOrWhiteSpace(cardName) || string.IsNullOrWhiteSpace(cardExp))
                    {
                        PushStartPageNote(core, "Please fill in card title, number, name, and expiry.");
                        break;
                    }

                    // Only digits are checked, so "4111 1111-…" is tested as one unbroken number.
                    // A failing check only adds a note; the save goes on.
                    var cardDigits = System.Text.RegularExpressions.Regex.Replace(cardNum, @"\D", "");
                    if (!NavigationService.IsValidCreditCardNumber(cardDigits))
                    {
                        PushStartPageNote(core, "This card number does not pass a basic validity check - please recheck, it may have been read incorrectly.");
                    }

                    // Stored numbers are compared with the number as typed, before digits are
                    // extracted, so "1234 5678" and "12345678" are counted as different cards.
                    var existing = _browserDatabase.LoadVaultEntries()
                        .Where(e => string.Equals(e.CardDetails?.CardNumber ?? "", cardNum, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // A duplicate is saved only when the message carries forceDuplicate set to
                    // JSON true; otherwise the note explains how to repeat the save.
                    if (existing.Count > 0 && root.TryGetProperty("forceDuplicate", out var forceDup) &&
                        forceDup.ValueKind == JsonValueKind.True)
                    {
                        // A confirmed duplicate is saved as a separate copy; the saved cards stay.
                    }
                    else if (existing.Count > 0)
                    {
                        PushStartPageNote(core, $"You already have a card saved with that number. Saving it again will create a separate copy - repeat the save with \"forceDuplicate\": true if that is genuinely what you want.");
                        break;
                    }

                    // The card is stored as a vault entry with the cardholder name as username,
                    // the number as password and the fixed Url marker "card-details-type", plus
                    // the full CardDetails.
                    _vault.Save(new CredentialEntry
                    {
                        Title = cardTitle,
                        Username = cardName,
                        Password = cardNum,
                        Url = "card-details-type",
                        CardDetails = new CardDetails
                        {
                            CardType = cardType,
                            BillingName = cardBName,
                            BillingAddress = cardBAddr,
                            BillingCity = cardBCity,
                            BillingPostalCode = cardBZip,
                            CardNumber = cardNum,
                            CardholderName = cardName,
                            ExpiryShort = cardExp,
                            Cvv = cardCvv
                        }
                    });

                    // The type was lower-cased when read, so "Visa" is shown here as VISA.
                    PushStartPageNote(core, $"Saved {cardType.ToUpper()} \"{cardTitle}\" securely inside your encrypted Vault.");
                    PushStartPageState(core);
                }
                break;

            case "removeCard":
                var cardEntryId = GetString(root, "id");
                if (cardEntryId is not null)
                {
                    _vault.Remove(cardEntryId);
                    PushStartPageNote(core, "Card removed from Vault.");
                    PushStartPageState(core);
                }
                break;

            case "privacy":
                if (ActiveBrowser is not null && root.TryGetProperty("settings", out var settingsEl))
                {
                    // Only the keys present in "settings" change; a missing key keeps its old
                    // value.
                    ShieldSettingsStore.Update(s =>
                    {
                        if (settingsEl.TryGetProperty("blockAds", out var v)) s.BlockAds = v.GetBoolean();
                        if (settingsEl.TryGetProperty("blockThirdPartyCookies", out var v2)) s.BlockThirdPartyCookies = v2.GetBoolean();
                        if (settingsEl.TryGetProperty("resistFingerprinting", out var v3)) s.ResistFingerprinting = v3.GetBoolean();
                        if (settingsEl.TryGetProperty("blockListUrl", out var v4)) s.BlockListUrl = v4.GetString() ?? "";
                        if (settingsEl.TryGetProperty("refreshIntervalDays", out var v5)) s.RefreshIntervalDays = v5.GetInt32();
                    });
                    _ = _shields.RefreshAsync();
                    PushStartPageNote(core, "Privacy shields updated.");
                    PushStartPageState(core);
                }
                break;

            case "removePortal":
                var id = GetString(root, "id");
                var portal = _portalService.Portals.FirstOrDefault(p => p.Id == id);
                // The default portal can never be removed. Bookmarks are matched to the portal by
                // its title, ignoring case, not by its id.
                if (portal is not null && portal.Kind != PortalKind.Default)
                {
                    _browserDatabase.DeletePortal(portal.Id);
                    _bookmarks.RemoveWhere(b => string.Equals(b.Instance, portal.Title, StringComparison.OrdinalIgnoreCase));
                    await _portalService.ClosePortalAsync(portal);
                }
                break;

            case "changePortalColor":
                var cId = GetString(root, "id");
                var cColor = GetString(root, "color");
                var cPortal = _portalService.Portals.FirstOrDefault(p => p.Id == cId);
                if (cPortal is not null && cColor is not null)
                {
                    // The colour string is stored as sent, then saved to the database and shown in
                    // the pills and the page.
                    cPortal.ColorHex = cColor;
                    _browserDatabase.UpdatePortal(cPortal);
                    RenderPortalPills();
                    PushStartPageState(core);
                }
                break;

            case "addPortal":
                // "New Portal" is used only when the name is missing; a name of spaces trims to an
                // empty title.
                var pName = (GetString(root, "name") ?? "New Portal").Trim();
                var pKindStr = GetString(root, "portalKind") ?? "volatile";
                // "safe" maps to Safe, "temporary" to Temporary, and any other value, or none, to
                // Volatile.
                var pKind = pKindStr == "safe" ? PortalKind.Safe : pKindStr == "temporary" ? PortalKind.Temporary : PortalKind.Volatile;
                var pColor = GetString(root, "color") ?? "#1E88E5";

                var newPortal = new PortalItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Title = pName,
                    ColorHex = pColor,
                    Kind = pKind
                };
                // The portal is saved before it opens; neither the opening nor the start-page
                // toggle is awaited.
                _browserDatabase.UpsertPortal(newPortal);
                _ = _portalService.OpenPortalAsync(newPortal);
                ToggleStartPageAsync();
                break;

            case "focusRuler":
                // Without a "y" this is the start page's ruler switch; turning it on injects the
                // ruler script into this page.
                _focusRulerOn = !_focusRulerOn;
                FocusRuler.Visibility = _focusRulerOn ? Visibility.Visible : Visibility.Collapsed;
                RenderPortalPills();
                if (_focusRulerOn)
                {
                    _ = core.ExecuteScriptAsync(FocusRulerScript.Script);
                }
                PushStartPageState(core);
                break;

            default:
                // hello, search, setEngine and the bookmark messages are answered by the other handler.
                HandleStartPageMessage(kind, core, root);
                break;
        }
    }

    /// <summary>
    /// Sends the whole start-page state, but only while that WebView is on the start page.
    /// </summary>
    private void PushStartPageState(CoreWebView2 core)
    {
        try
        {
            if (!IsStartPage(core.Source))
            {
                return;
            }

            var state = JsonSerializer.Serialize(new
            {
                type = "state",
                theme = ThemeManager.Current == AppThemeKind.DeepSapphire ? "dark" : "light",
                engineId = _engines.CurrentId,
                bookmarks = _bookmarks.GetAll(),
                engines = _engines.All,
                trustedHosts = _trust.TrustedHosts,
                portals = _portalService.Portals.Select(p => new { p.Id, p.Title, kind = p.Kind == PortalKind.Trusted ? "Trusted" : "Private", p.ColorHex }),
                accounts = _browserDatabase.LoadVaultEntries().Where(v => v.CardDetails == null).Select(v => new { v.Id, v.Title, v.Username, v.Url }),
                cards = _browserDatabase.LoadVaultEntries().Where(v => v.CardDetails != null).Select(v => new { v.Id, v.Title, v.CardDetails!.CardType, last4 = v.CardDetails.Number.Length >= 4 ? v.CardDetails.Number[^4..] : v.CardDetails.Number }),
                shields = ShieldSettingsStore.Current,
                focusRuler = _focusRulerOn,
                version = UpdateService.CurrentVersion
            }, StartPageJsonOptions);
            core.PostWebMessageAsJson(state);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Static, so the start page is read from disk once per process and shared by every window; a
    /// failed read leaves it null, so the next call tries again.
    /// </summary>
    private static string? _startPageHtml;

    /// <summary>
    /// Shows the start page shipped in WebUI in the active portal. It is loaded as a string, so
    /// its address is about:blank, which is how its messages are told apart from a website's.
    /// </summary>
    private void GoToStartPage()
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return;
        }

        try
        {
            // Missing files and folders raise IOException subclasses, so both end in the warning
            // below.
            _startPageHtml ??= File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "WebUI", "StartPage.html"));
            core.NavigateToString(_startPageHtml);
        }
        catch (IOException)
        {
            ShowWarning("The start page could not be found. Please install Garnono again.");
        }
        // The address box is cleared and the trust button hidden by passing an empty host.
        AddressBox.Text = "";
        UpdateTrustButton("");
    }

    /// <summary>From a web page to the start page, and from the start page back to that page.</summary>
    private Task ToggleStartPageAsync()
    {
        // Goes back only when the start page is showing and there is history to return to; in
        // every other case the start page is loaded fresh.
        if (ActiveBrowser?.CoreWebView2 is { } core && IsStartPage(core.Source) && core.CanGoBack)
        {
            // Set before GoBack so the NavigationStarting this raises skips the https step once.
            _isHistoryNavigation = true;
            core.GoBack();
        }
        else
        {
            GoToStartPage();
        }
        // Everything here happens at once, so an already-finished task is returned.
        return Task.CompletedTask;
    }

    private static bool IsStartPage(string? source)
        => string.IsNullOrEmpty(source) || source.Equals("about:blank", StringComparison.OrdinalIgnoreCase);

    /// <summary>A plain http page (one the https upgrade could not reach) gets a warning.</summary>
    private void CheckHttpsForSite()
    {
        if (Uri.TryCreate(ActiveBrowser?.CoreWebView2?.Source, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            ShowWarning("This page is not secure: others could read what you type here.");
        }
    }

    /// <summary>A website name such as "example.org": letters, digits, dots and dashes, with a dot.</summary>
    private static bool IsValidHostLike(string host)
        => host.Contains('.') && Uri.CheckHostName(host) == UriHostNameType.Dns;

    /// <summary>
    /// Posts {"type":"note","text":...}. Unlike PushStartPageState it does not check the page
    /// first, and errors from posting are swallowed.
    /// </summary>
    private void PushStartPageNote(CoreWebView2 core, string text)
    {
        try
        {
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "note", text }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when the property is missing or JSON null; a number or other non-string value
    /// makes GetString throw.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) ? element.GetString() : null;

    /// <summary>
    /// Returns -1 when the property is missing or is not a whole number that fits in Int32.
    /// </summary>
    private static int GetInt(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.TryGetInt32(out var value) ? value : -1;

    private void AddBookmarkButton_Click(object sender, RoutedEventArgs e)
    {
        // Only http and https pages can be bookmarked; anything else, the start page included,
        // gets a warning.
        var current = ActiveBrowser?.CoreWebView2?.Source;
        if (string.IsNullOrWhiteSpace(current) ||
            !Uri.TryCreate(current, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            ShowWarning("Open a website first, then add it here.");
            return;
        }

        // The active portal's title, or an empty string when none is active, is passed with the
        // page address.
        var container = _portalService.ActivePortal?.Title ?? "";
        var bookmark = _bookmarks.Add(container, current);
        if (bookmark is null)
        {
            ShowWarning("That web address could not be saved. Please check it and try again.");
            return;
        }

        ShowWarning($"\"{bookmark.Name}\" is now in your Safe Harbor.");
        // PushStartPageState sends nothing while a website is showing, so this refreshes only a
        // start page that happens to be current.
        if (ActiveBrowser?.CoreWebView2 is not null)
        {
            PushStartPageState(ActiveBrowser.CoreWebView2);
        }
    }

    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return;
        }

        try
        {
            var url = core.Source;
            // Characters not allowed in file names become '_', and an empty title falls back to
            // "webpage"; an earlier print with the same name in the temp folder is overwritten.
            var fileName = SanitizeFileName(core.DocumentTitle);
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "webpage";
            var outPath = Path.Combine(Path.GetTempPath(), $"{fileName}_print.pdf");
            
            var printScript = @"(function() { return document.body ? document.body.innerText : ''; })();";
            var result = await core.ExecuteScriptAsync(printScript);
            var text = System.Text.Json.JsonSerializer.Deserialize<string>(result) ?? "";
            
            // Backslashes are escaped before parentheses, so the escapes added for "(" and ")" are
            // not doubled; this makes the text a valid PDF string literal.
            var safeUrl = url.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            // The page's lines are kept and long ones wrapped, each shown on a line of its own (T*).
            var wrapped = System.Text.RegularExpressions.Regex.Replace((text ?? "").Replace("\r", ""), @"(.{1,90})(?:\s+|$)", "$1\n");
            // Each line break becomes ") Tj T* (", so every line is a separate string drawn 12
            // points (the TL value) below the previous one.
            var safeText = wrapped.TrimEnd('\n').Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\n", ") Tj T* (");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("%PDF-1.1");
            sb.AppendLine("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj");
            sb.AppendLine("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj");
            // One 612 by 792 point page; the header is drawn at y 720, the address at 700 and the
            // body starting at 650 from the bottom.
            sb.AppendLine("3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >> endobj");
            var contentStream = "BT /F1 12 Tf 50 720 Td (FendeTro Print View) Tj ET\nBT /F1 10 Tf 50 700 Td (" + safeUrl + ") Tj ET\nBT /F1 10 Tf 12 TL 50 650 Td (" + safeText + ") Tj ET";
            sb.AppendLine($"4 0 obj << /Length {contentStream.Length} >> stream");
            sb.AppendLine(contentStream);
            sb.AppendLine("endstream endobj");
            sb.AppendLine("5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >> endobj");
            sb.AppendLine("trailer << /Root 1 0 R >>");
            // One byte a character, so /Length counts the stream's bytes; other characters become '?'.
            System.IO.File.WriteAllText(outPath, sb.ToString(), System.Text.Encoding.Latin1);
            
            // Shell execution opens the file with whatever program handles .pdf files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = outPath,
                UseShellExecute = true
            });

            ShowWarning($"Automatically saved a clean PDF printout of this page to {outPath} and opened it for printing.");
        }
        catch (Exception ex)
        {
            // Any failure while building, writing or opening the file is reported in the bar with
            // the exception's message.
            ShowWarning($"Failed to print page to PDF: {ex.Message}");
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Each invalid character is replaced one at a time, so on Windows "A/B: C" becomes "A_B_
        // C".
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name;
    }

    private void WindDown_Tick(TimeSpan remaining)
    {
        WindDownStatus.Visibility = Visibility.Visible;
        // FormatMinutes shows the time left, so 125 seconds left reads "2:05".
        WindDownStatus.Text = "Rest soon: " + FormatMinutes(remaining);
        ToolTipService.SetToolTip(WindDownButton, "Rest soon: " + FormatMinutes(remaining));

        // Gentle progressive light, only as bedtime approaches.
        var left = remaining.TotalMinutes;
        var window = WindDownService.SoftLightTime.TotalMinutes;
        if (left <= window)
        {
            // The ramp runs from 0 at the start of the soft-light window to 1 at zero, giving
            // opacity 0.05 to 0.3; halfway through, ramp 0.5 gives 0.175. Before the window the
            // opacity is left as it was.
            var ramp = 1 - (left / window);
            WindDownOverlay.Opacity = 0.05 + (0.25 * ramp);
        }
    }

    private void WindDown_Finished()
    {
        // 0.3 is the value the ramp ends at, so the light stays at its strongest until cleared.
        WindDownOverlay.Opacity = 0.3;
        WindDownStatus.Text = "Time to rest. Click the clock to clear the light.";
        ToolTipService.SetToolTip(WindDownButton, "Time to rest. Click the clock to clear the light.");
    }

    private void WindDown_Cleared() => ResetWindDownUi();

    /// <summary>
    /// Used when the timer is cleared and after the emergency wipe; it hides the light and the
    /// status text.
    /// </summary>
    private void ResetWindDownUi()
    {
        WindDownOverlay.Opacity = 0;
        WindDownStatus.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(WindDownButton, "A gentle timer that reminds you to rest");
    }

    /// <summary>
    /// Whole minutes followed by two-digit seconds; times over an hour stay in minutes, so 90
    /// minutes 5 seconds reads "90:05".
    /// </summary>
    private static string FormatMinutes(TimeSpan time) => $"{(int)time.TotalMinutes}:{time.Seconds:00}";

    private void GuardianButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click shows the panel if it is hidden and hides it if it is showing.
        GuardianPanel.Visibility = GuardianPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private async Task<string> GetPageTextAsync()
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core)
        {
            return "";
        }

        // The script's result is JSON; a missing browser, a null result or anything that is not a
        // JSON string gives "".
        var result = await core.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<string>(result) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // Remove static event subscriptions memory leaks
        ThemeManager.Applied -= ThemeManager_Applied;
        // All event handlers this window attached are detached, including those on static stores,
        // so those stores do not keep the closed window alive.
        _speech.SpeakingChanged -= Speech_SpeakingChanged;
        _windDown.Tick -= WindDown_Tick;
        _windDown.Finished -= WindDown_Finished;
        _windDown.Cleared -= WindDown_Cleared;
        ShieldSettingsStore.Changed -= ShieldSettingsStore_Changed;
        GeminiKeyStore.KeyChanged -= GeminiKeyStore_KeyChanged;

        // Stop background services
        _speech.Stop();
        _windDown.Stop();

        // Close and suspend native WebView2 components cleanly to prevent freeze on shutdown
        _portalService.IsShuttingDown = true;
        try
        {
            // The list is copied first so that closing a portal cannot disturb the loop if it
            // changes the collection.
            foreach (var portal in _portalService.Portals.ToList())
            {
                _ = _portalService.ClosePortalAsync(portal);
            }
        }
        catch
        {
        }
    }
}
