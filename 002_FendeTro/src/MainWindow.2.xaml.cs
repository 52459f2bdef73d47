using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.Web.WebView2.Core;
using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro;

public sealed partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions StartPageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private void RenderPortalPills()
    {
        PortalPillsStack.Children.Clear();

        foreach (var portal in _portalService.Portals)
        {
            var isActive = portal == _portalService.ActivePortal;
            
            var container = new Border
            {
                Width = 88,
                Height = 34,
                Background = isActive ? (WinUiPanel2Brush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 38, 45, 54)))
                                      : (WinUiInkDeepBrush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 10, 14, 20))),
                BorderBrush = isActive ? (WinUiAccentBrush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 108, 197, 162)))
                                       : (WinUiPanel2Brush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 38, 45, 54))),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };

            var trustedBtn = new ToggleButton
            {
                Content = "Trusted",
                IsChecked = portal.Kind == PortalKind.Trusted,
                Width = 44,
                Height = 32,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Foreground = portal.Kind == PortalKind.Trusted
                    ? (Application.Current.Resources["AccentBrush"] as Microsoft.UI.Xaml.Media.Brush ?? new SolidColorBrush(Microsoft.UI.Colors.SpringGreen))
                    : (WinUiHintGreyBrush ?? new SolidColorBrush(Microsoft.UI.Colors.Gray)),
                BorderThickness = new Thickness(0),
                FontSize = 11,
                CornerRadius = new CornerRadius(8, 0, 0, 8),
                MinHeight = 32,
                MinWidth = 44,
                Padding = new Thickness(0),
                FontWeight = portal.Kind == PortalKind.Trusted
                    ? Microsoft.UI.Text.FontWeights.Bold
                    : Microsoft.UI.Text.FontWeights.Normal
            };

            trustedBtn.Click += (s, ev) =>
            {
                _portalService.TogglePortalKind(portal);
                
                var nowTrusted = portal.Kind == PortalKind.Trusted;
                if (portal == _portalService.ActivePortal && Uri.TryCreate(portal.Url, UriKind.Absolute, out var uri))
                {
                    _trust.SetTrusted(uri.Host, nowTrusted);
                    UpdateTrustButton(uri.Host);
                }

                ShowWarning(nowTrusted
                    ? $"Portal \"{portal.Title}\" is now Trusted: Cookies and logins will be preserved."
                    : $"Portal \"{portal.Title}\" is now Private: All cookies and session data will be wiped on close.");
            };

            var page = new TextBlock
            {
                Text = portal.Title,
                FontSize = 11,
                Foreground = portal == _portalService.ActivePortal
                    ? (WinUiCanvasWhiteBrush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 255, 255)))
                    : (WinUiHintGreyBrush ?? new SolidColorBrush(Microsoft.UI.Colors.Gray)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 32,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var closeBtn = new Button
            {
                Content = new FontIcon { Glyph = "\uE8BB", FontSize = 8, Foreground = portal.Kind == PortalKind.Trusted ? (Application.Current.Resources["AccentBrush"] as Microsoft.UI.Xaml.Media.Brush) : new SolidColorBrush(Microsoft.UI.Colors.OrangeRed) },
                Width = 24,
                Height = 32,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0, 8, 8, 0),
                MinHeight = 32,
                MinWidth = 24,
                Padding = new Thickness(0)
            };

            closeBtn.Click += async (s, ev) =>
            {
                if (portal.Kind == PortalKind.Trusted)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Close this Trusted Portal?",
                        Content = "Trusted Portals keep their cookies and logins. Closing this one ends the session quietly.",
                        PrimaryButtonText = "Close it",
                        CloseButtonText = "Keep it",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = RootLayout.XamlRoot
                    };
                    if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
                }

                await _portalService.ClosePortalAsync(portal);
            };

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0
            };
            stack.Children.Add(trustedBtn);
            stack.Children.Add(new Border { Width = 1, Height = 14, Background = WinUiPanel2Brush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 38, 45, 54)) });
            stack.Children.Add(page);
            stack.Children.Add(closeBtn);
            container.Child = stack;

            container.Tapped += (s, ev) => { _portalService.ActivePortal = portal; };

            PortalPillsStack.Children.Add(container);
        }
    }

    private void WarningBar_Closed(InfoBar sender, InfoBarClosedEventArgs args) {}

    private void NewPortalButton_Click(object sender, RoutedEventArgs e)
    {
        _portalService.CreatePortalAsync("about:blank", PortalKind.Private);
    }

    private async void HookCoreEvents(PortalItem portal)
    {
        if (portal == null || portal.PageView?.BrowserControl == null) return;

        TryUpdateChromeForPortal(portal);

        try
        {
            await portal.PageView.BrowserControl.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"EnsureCoreWebView2Async failed for portal {portal.Title}: {ex}");
            return;
        }

        var core = portal.PageView.BrowserControl.CoreWebView2;
        if (core == null) return;

        try
        {
            await core.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Profile cache clear failed for {portal.Title}: {ex.Message}");
        }

        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;

        core.Settings.AreDevToolsEnabled = true; 
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false; 

        // Snap back to 100% zoom on startup
        portal.PageView.BrowserControl.ZoomFactor = 1.0;
        ZoomLabel.Text = "100%";

        portal.PageView.BrowserControl.AllowDrop = true;

        var basePath = AppContext.BaseDirectory;
        var startPagePath = Path.Combine(basePath, "WebUI", "StartPage.html");
        if (File.Exists(startPagePath))
        {
            core.AddHostObjectToScript("garnono", new GarnonoHostObject(
                _storage,
                _vault,
                _credStore,
                _recoveryService,
                () => _portalService.ActivePortal?.PageView?.BrowserControl?.CoreWebView2,
                Application.Current.Resources));
        }

        core.NavigationStarting += async (s, ev) =>
        {
            if (!ev.IsUserInitiated || string.IsNullOrWhiteSpace(ev.Uri)) return;
            if (!Uri.TryCreate(ev.Uri, UriKind.Absolute, out var target)) return;
            var targetIsGovt = TrustStore.IsGov(target.Host);

            TryUpdateChromeForPortal(portal);

            if (!targetIsGovt)
            {
                var portalUrl = portal.Url;
                if (portalUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(portalUrl))
                {
                    TryUpdateChromeForPortal(portal);
                    return;
                }

                if (Uri.TryCreate(portalUrl, UriKind.Absolute, out var currentPortalUri))
                {
                    if (!TrustStore.IsGov(currentPortalUri.Host)) return;
                }
                else return;

                ev.Cancel = true;

                var dialog = new ContentDialog
                {
                    Title = "Leaving government site",
                    Content = $"You're about to go from {currentPortalUri.Host} to {target.Host}, which is not a government site.\n\nHow do you want to handle it?",
                    PrimaryButtonText = "Open in new portal (Private)",
                    SecondaryButtonText = "Open here and switch to Trusted",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootLayout.XamlRoot
                };

                dialog.Closed += async (s, args) =>
                {
                    dialog.Hide();

                    if (_portalService.ActivePortal != null &&
                        (string.IsNullOrEmpty(_portalService.ActivePortal.Url) ||
                         _portalService.ActivePortal.Url.Equals("about:blank", StringComparison.OrdinalIgnoreCase)))
                    {
                        _portalService.ActivePortal.Kind = PortalKind.Trusted;
                        _portalService.ActivePortal.Url = ev.Uri;
                        _portalService.ActivePortal.Title = Uri.TryCreate(ev.Uri, UriKind.Absolute, out var u) ? u.Host : "Trusted Portal";
                        ActiveBrowser?.CoreWebView2?.Navigate(ev.Uri);
                        RenderPortalPills();
                        if (Uri.TryCreate(ev.Uri, UriKind.Absolute, out var uri)) UpdateTrustButton(uri.Host);
                        return;
                    }

                    if (args.Result == ContentDialogResult.Primary)
                    {
                        if (_portalService.Portals.Count < 5)
                        {
                            var newPortal = await _portalService.CreatePortalAsync(ev.Uri, PortalKind.Trusted);
                            HookCoreEvents(newPortal);
                            newPortal.PageView?.BrowserControl?.CoreWebView2?.Navigate(ev.Uri);
                        }
                    }
                    else if (args.Result == ContentDialogResult.Secondary)
                    {
                        if (_portalService.ActivePortal != null)
                        {
                            _portalService.ActivePortal.Kind = PortalKind.Trusted;
                            ActiveBrowser?.CoreWebView2?.Navigate(ev.Uri);
                            RenderPortalPills();
                        }
                    }
                };

                await dialog.ShowAsync();
            }
            else
            {
                portal.Kind = PortalKind.Trusted;

                RenderPortalPills();
                UpdateTrustButton(target.Host);
                if (CookieBar?.Visibility == Visibility.Visible) RefreshCookieSummary();
            }
        };

        core.NavigationCompleted += (s, ev) =>
        {
            var url = core.Source;
            if (string.IsNullOrWhiteSpace(url)) return;

            portal.BackStack.Clear();
            portal.ForwardStack.Clear();

            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                portal.Url = uri.ToString();
                if (url.IndexOf(Uri.SchemeDelimiter, StringComparison.Ordinal) >= 0 || url.IndexOf("://", StringComparison.Ordinal) >= 0 || url.IndexOf(".", StringComparison.Ordinal) >= 0)
                {
                    portal.Title = uri.Host;
                }

                TryUpdateChromeForPortal(portal);
                
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var html = await core.ExecuteScriptAsync("document.documentElement.outerHTML");
                        _detector.CheckAndMaybeOffer(html, uri, this);
                    }
                    catch { }
                });

                if (CookieBar?.Visibility == Visibility.Visible) RefreshCookieSummary();
            }
            else
            {
                portal.Url = url;
                portal.Title = "start";
                TryUpdateChromeForPortal(portal);
            }

            _ = ExtractFeaturesAsync(core, portal);
            _ = RenderZoomStateAsync(portal, core);
        };
    }

    private void PushStartPageState(CoreWebView2 core)
    {
        if (core == null) return;

        var safeServers = _storage.GetSafeServers();
        var bookmarks = _storage.GetBookmarks();
        var initialState = new
        {
            safeServers = new
            {
                servers = safeServers.Servers,
                lastVerified = safeServers.LastVerified,
                mediapipeAccess = safeServers.MediapipeAccess,
                ipLiteralBlocked = safeServers.BlockIpLiteralNavigation,
                punycodeDetection = safeServers.FlagPunycodeHosts
            },
            bookmarks = new { bookmarks.Bookmarks },
            vaultUnlocked = _vault.IsUnlocked
        };

        try
        {
            var json = JsonSerializer.Serialize(initialState, StartPageJsonOptions);
            core.PostWebMessageAsJson(json);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Failed to push start page state: {ex.Message}");
        }
    }

    private void PushThemeToWebView(CoreWebView2 core)
    {
        if (core == null) return;
        try
        {
            var mode = _storage.GetTheme().Mode;
            var json = "{\"type\":\"themeChanged\",\"mode\":\"" + mode + "\"}";
            core.PostWebMessageAsJson(json);
        }
        catch { }
    }

    private void PushAboutThemeToWebView(CoreWebView2 core)
    {
        if (core == null) return;
        try
        {
            var mode = _storage.GetTheme().Mode;
            var json = "{\"type\":\"dialog-theme-updated\",\"payload\":{\"theme\":\"" + mode + "\"}}";
            core.PostWebMessageAsJson(json);
        }
        catch { }
    }

    private async void AutofillButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveBrowser?.CoreWebView2?.Source is not { } pageUrl ||
            !Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
            return;

        var candidates = _credStore.FindForUrl(uri);
        if (candidates.Count == 0)
        {
            string reason;
            if (!_vault.IsUnlocked)
                reason = "The password vault is locked. Unlock it in the Vault window and try again.";
            else
                reason = $"No saved login for {uri.Host}.";
            FillStatus.Text = reason;
            return;
        }

        var dialog = new ContentDialog
        {
            Title = $"Saved logins for {uri.Host}",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootLayout.XamlRoot
        };

        var list = new StackPanel { Spacing = 8 };
        foreach (var c in candidates)
        {
            var btn = new Button
            {
                Content = $"{c.Username}    —    {c.Url}"
            };

            btn.Click += (s, args) =>
            {
                dialog.Hide();
                var pass = _credStore.GetPassword(c);
                FillLoginOnPage(c, pass);
            };

            list.Children.Add(btn);
        }

        dialog.Content = new ScrollViewer
        {
            Content = list,
            Width = 520,
            MaxHeight = 360
        };

        await dialog.ShowAsync();
    }

    private async void FillLoginOnPage(CredentialEntry entry, string password)
    {
        if (ActiveBrowser?.CoreWebView2 == null) return;

        var userJson = JsonSerializer.Serialize(entry.Username);
        var passJson = JsonSerializer.Serialize(password);

        var script =
            "(function(){" +
              "var nodes=document.querySelectorAll('input');" +
              "var user=null,pass=null;" +
              "for(var i=0;i<nodes.length;i++){" +
                "var n=nodes[i];" +
                "if(n.type==='password'&&!pass)pass=n;" +
                "else if(!user&&!n.type||(n.type!=='password'&&n.type!=='hidden'&&n.type!=='submit'&&n.type!=='button')){" +
                  "if(n.name&&/user|email|login|id/i.test(n.name))user=n;" +
                  "else if(n.id&&/user|email|login|id/i.test(n.id))user=n;" +
                  "else if(!user)user=n;" +
                "}" +
              "}" +
              "if(user){user.value=" + userJson + ";user.dispatchEvent(new Event('input',{bubbles:true}));}" +
              "if(pass){pass.value=" + passJson + ";pass.dispatchEvent(new Event('input',{bubbles:true}));}" +
              "return(user!==null)+','+(pass!==null);" +
            "})()";

        var result = await ActiveBrowser.CoreWebView2.ExecuteScriptAsync(script);
        FillStatus.Text = result.Contains("true") ? "Filled." : "Couldn't find login fields.";
    }

    private async void SaveCurrentCredentialAsync()
    {
        if (ActiveBrowser?.CoreWebView2 is not { } core) return;
        if (core.Source is not { } pageUrl || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri)) return;
        if (!LooksHttps(uri)) return;

        var dialog = new ContentDialog
        {
            Title = "Save login",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootLayout.XamlRoot
        };

        var list = new StackPanel { Spacing = 8 };
        var options = _vault.IsUnlocked ? _credStore.ExtractFromPage() : new List<ExtractedCredential>();

        if (options.Count > 0)
        {
            var prompt = new TextBlock { Text = "I see a login form. Pick one to save:" };
            list.Children.Add(prompt);

            foreach (var o in options)
            {
                var btn = new Button
                {
                    Content = $"{o.Username} @ {o.Url}"
                };

                btn.Click += async (s, args) =>
                {
                    dialog.Hide();
                    var ci = await PromptNewCredAsync(o.Url, o.Username);
                    if (ci.ok)
                    {
                        var entry = new CredentialEntry { Url = ci.url, Username = ci.user };
                        _credStore.Save(entry, ci.pass);
                    }
                };
                list.Children.Add(btn);
            }
        }
        else
        {
            var manual = new Button
            {
                Content = "Type username + password manually"
            };

            manual.Click += async (s, args) =>
            {
                dialog.Hide();
                var ci = await PromptNewCredAsync(pageUrl, "");
                if (ci.ok)
                {
                    var entry = new CredentialEntry { Url = ci.url, Username = ci.user };
                    _credStore.Save(entry, ci.pass);
                }
            };
            list.Children.Add(manual);
        }

        dialog.Content = new ScrollViewer
        {
            Content = list,
            Width = 520,
            MaxHeight = 360
        };

        await dialog.ShowAsync();
    }

    private async void AutofillCardButton_Click(object sender, RoutedEventArgs e)
    {
        var cards = _cardStore.List();
        if (cards.Count == 0)
        {
            FillStatus.Text = "No saved cards. Use 'Save Card' to add one.";
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Saved cards",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootLayout.XamlRoot
        };

        var list = new StackPanel { Spacing = 8 };
        foreach (var c in cards)
        {
            var btn = new Button { Content = $"{c.Nickname}  —  {c.CardNumber}" };
            btn.Click += (s, args) =>
            {
                dialog.Hide();
                var full = _cardStore.GetFull(c);
                FillCardOnPage(full);
            };
            list.Children.Add(btn);
        }

        dialog.Content = new ScrollViewer
        {
            Content = list,
            Width = 520,
            MaxHeight = 360
        };

        await dialog.ShowAsync();
    }

    private async void FillCardOnPage(CardDetails card)
    {
        if (ActiveBrowser?.CoreWebView2 == null) return;

        var json =
            "{\"number\":" + JsonSerializer.Serialize(card.CardNumber) + "," +
            "\"name\":" + JsonSerializer.Serialize(card.CardholderName) + "," +
            "\"month\":" + JsonSerializer.Serialize(card.ExpiryMonth) + "," +
            "\"year\":" + JsonSerializer.Serialize(card.ExpiryYear) + "," +
            "\"cvv\":" + JsonSerializer.Serialize(card.CvvCode) + "}";

        var script = @"(function(){
            var d=" + json + @";
            function setVal(sel,val){var el=document.querySelector(sel);if(!el)return false;el.value=val;el.dispatchEvent(new Event('input',{bubbles:true}));return true;}
            var candidates=[
                ['input[autocomplete=""cc-number""]',d.number],
                ['input[name*=""cardnumber""],input[name*=""card-number""],input[name*=""cardNumber""]',d.number],
                ['input[autocomplete=""cc-name""]',d.name],
                ['input[name*=""cardname""],input[name*=""card-name""],input[name*=""nameoncard""],input[name*=""card-holder""],input[name*=""cardholder""]',d.name],
                ['input[autocomplete=""cc-exp-month""]',d.month],
                ['input[name*=""expirymonth""],input[name*=""exp-month""],select[name*=""month""]',d.month],
                ['input[autocomplete=""cc-exp-year""]',d.year],
                ['input[name*=""expiryyear""],input[name*=""exp-year""],select[name*=""year""]',d.year],
                ['input[autocomplete=""cc-csc""]',d.cvv],
                ['input[name*=""cvv""],input[name*=""cvc""],input[name*=""security""]',d.cvv]
            ];
            var any=false;
            for(var i=0;i<candidates.length;i++){if(setVal(candidates[i][0],candidates[i][1]))any=true;}
            return any?'filled':'no-fields-found';
        })()";

        var result = await ActiveBrowser.CoreWebView2.ExecuteScriptAsync(script);
        FillStatus.Text = result.Contains("filled") ? "Filled." : "Couldn't find card fields.";
    }

    private async void SaveCurrentCardAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Save card",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = RootLayout.XamlRoot
        };
        dialog.Content = new SaveCardUserControl();
        await dialog.ShowAsync();
    }

    private void NewWindowRequested(CoreWebView2 core, CoreWebView2NewWindowRequestedEventArgs ev)
    {
        if (!core.Profile.IsPasswordAutosaveEnabled || !core.Profile.IsGeneralAutofillEnabled)
        {
            ev.Handled = true;
            DispatcherQueue.TryEnqueue(() => _portalService.CreatePortalAsync(ev.Uri));
        }
    }

    private void ApplyPortalZoom(WebView2 control, double factor)
    {
        if (control == null) return;
        double clamped = Math.Max(0.25, Math.Min(5.0, factor));
        control.ZoomFactor = clamped;
        ZoomLabel.Text = $"{Math.Round(clamped * 100)}%";

        if (ActiveBrowser != null && _portalService.ActivePortal != null)
        {
            _portalService.ActivePortal.ZoomScale = clamped;
        }
    }

    private async Task RenderZoomStateAsync(PortalItem portal, CoreWebView2 core)
    {
        if (portal == null || core == null) return;

        portal.PageView.BrowserControl.ZoomFactor = portal.ZoomScale;
        ZoomLabel.Text = $"{Math.Round(portal.ZoomScale * 100)}%";

        try
        {
            await core.ExecuteScriptAsync(PagerOptimiserScript);
            await core.ExecuteScriptAsync(FocusRulerScript);
        }
        catch { }
    }

    private async Task ExtractFeaturesAsync(CoreWebView2 core, PortalItem portal)
    {
        try
        {
            var raw = await core.ExecuteScriptAsync(ServiceFeatureScanner.ExtractionScript);
            var features = ServiceFeatureScanner.ReadResult(raw);

            portal.LoginFormDetected = features.LoginForm;
            portal.FileInputs = features.FileInputs;

            if (portal == _portalService.ActivePortal) TryUpdateChromeForPortal(portal);
        }
        catch { }
    }
}
