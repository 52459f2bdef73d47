/*
 * Builds the strip of portal pills from the portal service's list, pushes theme messages into
 * WebView2 pages, offers saved logins and cards through pick-list dialogs, and turns some
 * new-window requests into new portals. Each pill's controls capture their portal, and their
 * clicks call into the portal service, the trust store, the vault or the card store. Pill colours
 * come from app resources, with fixed colours used when a key is missing.
 */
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
    /// <summary>
    /// Writes property names in camelCase, so a property named PageTitle is written as pageTitle.
    /// </summary>
    private static readonly JsonSerializerOptions StartPageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private void RenderPortalPills()
    {
        // Clearing first makes each call a full rebuild, so calling it again after portals change
        // does not append duplicate pills.
        PortalPillsStack.Children.Clear();

        foreach (var portal in _portalService.Portals)
        {
            // Compared with ==, so exactly the pill whose portal is the service's ActivePortal is
            // drawn as active.
            var isActive = portal == _portalService.ActivePortal;
            
            // The active pill gets the lighter panel fill and an accent border. Each resource
            // brush falls back to a fixed ARGB colour when its key is absent.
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

            // The toggle's checked state, colour and weight all follow portal.Kind, so a Trusted
            // portal shows a checked, bold, accent-coloured label.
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

            // The kind is read again after TogglePortalKind, so nowTrusted is the new kind, not
            // the one the pill was drawn with.
            trustedBtn.Click += (s, ev) =>
            {
                _portalService.TogglePortalKind(portal);
                
                var nowTrusted = portal.Kind == PortalKind.Trusted;
                // The trust store and trust button change only for the active portal with an
                // absolute URL, keyed by host. Other portals only change kind.
                if (portal == _portalService.ActivePortal && Uri.TryCreate(portal.Url, UriKind.Absolute, out var uri))
                {
                    _trust.SetTrusted(uri.Host, nowTrusted);
                    UpdateTrustButton(uri.Host);
                }

                // The message follows the new kind: Trusted keeps cookies and logins, Private
                // wipes them on close.
                ShowWarning(nowTrusted
                    ? $"Portal \"{portal.Title}\" is now Trusted: Cookies and logins will be preserved."
                    : $"Portal \"{portal.Title}\" is now Private: All cookies and session data will be wiped on close.");
            };

            // MaxWidth 32 with character ellipsis cuts long titles to fit the pill.
            var titleText = new TextBlock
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

            // The icon colour follows the kind: the AccentBrush resource for Trusted, orange-red
            // otherwise.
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

            // Only Trusted portals ask first. Other portals close at once.
            closeBtn.Click += async (s, ev) =>
            {
                if (portal.Kind == PortalKind.Trusted)
                {
                    // DefaultButton is Close ("Keep it"), so pressing Enter keeps the portal.
                    var dialog = new ContentDialog
                    {
                        Title = "Close this Trusted Portal?",
                        Content = "Trusted Portals keep their cookies and logins. Closing this one ends the session quietly.",
                        PrimaryButtonText = "Close it",
                        CloseButtonText = "Keep it",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = RootLayout.XamlRoot
                    };
                    // Any result but Primary, including dismissing the dialog, returns without
                    // closing.
                    if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
                }

                await _portalService.ClosePortalAsync(portal);
            };

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0
            };
            // Children go left to right: toggle, a 1-pixel divider, title, close button.
            stack.Children.Add(trustedBtn);
            stack.Children.Add(new Border { Width = 1, Height = 14, Background = WinUiPanel2Brush ?? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 38, 45, 54)) });
            stack.Children.Add(titleText);
            stack.Children.Add(closeBtn);
            container.Child = stack;

            // Tapping anywhere on the pill makes its portal the active one in the service.
            container.Tapped += (s, ev) => { _portalService.ActivePortal = portal; };

            PortalPillsStack.Children.Add(container);
        }
    }

    /// <summary>
    /// Each property looks up its resource on every read and yields null when the key is missing or
    /// is not a Brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush? WinUiPanel2Brush => ResourceBrush("WinUiPanel2Brush");
    private static Microsoft.UI.Xaml.Media.Brush? WinUiInkDeepBrush => ResourceBrush("WinUiInkDeepBrush");
    private static Microsoft.UI.Xaml.Media.Brush? WinUiAccentBrush => ResourceBrush("WinUiAccentBrush");
    private static Microsoft.UI.Xaml.Media.Brush? WinUiHintGreyBrush => ResourceBrush("WinUiHintGreyBrush");
    private static Microsoft.UI.Xaml.Media.Brush? WinUiCanvasWhiteBrush => ResourceBrush("WinUiCanvasWhiteBrush");

    /// <summary>A brush from App.xaml's resources, or null so the pill uses its own colour.</summary>
    private static Microsoft.UI.Xaml.Media.Brush? ResourceBrush(string key)
        => Application.Current.Resources.TryGetValue(key, out var value) ? value as Microsoft.UI.Xaml.Media.Brush : null;

    /// <summary>
    /// Sends {"type":"themeChanged","mode":&lt;current theme&gt;} to the page. A null core returns
    /// at once, and exceptions are swallowed, so pushing a theme never fails the caller.
    /// </summary>
    private void PushThemeToWebView(CoreWebView2 core)
    {
        if (core == null) return;
        try
        {
            var mode = ThemeManager.Current;
            var json = "{\"type\":\"themeChanged\",\"mode\":\"" + mode + "\"}";
            core.PostWebMessageAsJson(json);
        }
        catch { }
    }

    /// <summary>
    /// Same as PushThemeToWebView, but nests the theme under payload.theme and uses the type
    /// dialog-theme-updated.
    /// </summary>
    private void PushAboutThemeToWebView(CoreWebView2 core)
    {
        if (core == null) return;
        try
        {
            var mode = ThemeManager.Current;
            var json = "{\"type\":\"dialog-theme-updated\",\"payload\":{\"theme\":\"" + mode + "\"}}";
            core.PostWebMessageAsJson(json);
        }
        catch { }
    }

    private async void AutofillButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently when there is no active browser, no source, or a source that is not an
        // absolute URL.
        if (ActiveBrowser?.CoreWebView2?.Source is not { } pageUrl ||
            !Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
            return;

        // The lookup runs first. The lock state is checked only when it finds nothing, to tell a
        // locked vault apart from a host with no saved login.
        var candidates = _vault.FindForUrl(uri);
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

        // One button per saved login. Nothing is filled until the user picks one.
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

            // The dialog is hidden before the password is read, and the password is read only for
            // the chosen entry, then passed with it to FillLoginOnPage.
            btn.Click += (s, args) =>
            {
                dialog.Hide();
                var pass = _vault.GetPassword(c);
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

        // Waits until a login is picked, which hides the dialog, or Cancel is pressed.
        await dialog.ShowAsync();
    }

    private async void AutofillCardButton_Click(object sender, RoutedEventArgs e)
    {
        // With an empty store the status line points to 'Save Card' and no dialog opens.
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
            // The label uses CardNumber as List returns it. The full card is fetched only after a
            // click.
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

        // Waits until a card is picked or Cancel is pressed.
        await dialog.ShowAsync();
    }

    private void NewWindowRequested(CoreWebView2 core, CoreWebView2NewWindowRequestedEventArgs ev)
    {
        // Handled only when password autosave or general autofill is off on the profile. Otherwise
        // WebView2 handles the request itself.
        if (!core.Profile.IsPasswordAutosaveEnabled || !core.Profile.IsGeneralAutofillEnabled)
        {
            ev.Handled = true;
            // Marking the request handled stops WebView2 opening its own window, and creating the
            // portal is queued on the window's dispatcher.
            DispatcherQueue.TryEnqueue(() => _portalService.CreatePortalAsync(ev.Uri));
        }
    }
}
