/*
 * Connects each portal's WebView2 core to the window's toolbar and portal pills. When the active
 * portal changes, the host container swaps to that portal's page view, and the address box, trust
 * button and back/forward buttons are set from its state. Each portal is hooked once, tracked in
 * _hookedPortals, either at once or when its CoreWebView2 finishes initializing. Per-portal
 * lambdas route core events so navigation, source and history changes touch the toolbar only for
 * the active portal, while every completed navigation refreshes that portal's pill. Context-menu
 * and new-window requests open new portals up to PortalService.MaxPortals.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;
using Windows.Graphics;
using Microsoft.UI;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml.Media;
using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// A null active portal still clears the host and re-renders the pills, but leaves the address
    /// box and buttons as they were.
    /// </summary>
    private void PortalService_ActivePortalChanged(object? sender, PortalItem? activePortal)
    {
        // A portal seen for the first time, such as the one PortalService opens after the last
        // one closes, gets its events here, and the start page when it has no address.
        if (activePortal != null && !_hookedPortals.Contains(activePortal))
        {
            HookCoreEvents(activePortal);
            if (string.IsNullOrEmpty(activePortal.Url)) GoToStartPage();
        }

        // Clearing first leaves at most one page view, the active portal's, in the container.
        PortalHostContainer.Children.Clear();
        if (activePortal?.PageView is not null)
        {
            PortalHostContainer.Children.Add(activePortal.PageView);
            
            if (!string.IsNullOrWhiteSpace(activePortal.Url) && Uri.TryCreate(activePortal.Url, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                {
                    AddressBox.Text = NavigationService.SanitizeUrlForDisplay(uri.AbsoluteUri);
                    UpdateTrustButton(uri.Host);
                }
                else
                {
                    AddressBox.Text = "";
                    UpdateTrustButton("");
                }
            }
            else
            {
                AddressBox.Text = "";
                UpdateTrustButton("");
            }

            // No navigation event fires on a switch, so history state is read straight from the
            // browser control.
            BackButton.IsEnabled = activePortal.PageView.BrowserControl.CanGoBack;
            ForwardButton.IsEnabled = activePortal.PageView.BrowserControl.CanGoForward;
        }
        RenderPortalPills();
    }

    private void HookCoreEvents(PortalItem portal)
    {
        // Returning before the add leaves a portal without a page view unrecorded, so a later call
        // can still hook it.
        if (portal.PageView == null) return;
        // Each portal is hooked once, whichever of its openers gets here first.
        if (!_hookedPortals.Add(portal)) return;

        var browser = portal.PageView.BrowserControl;
        if (browser.CoreWebView2 != null)
        {
            AttachCoreEvents(portal, browser.CoreWebView2);
        }
        else
        {
            // If the core does not exist yet, attaching waits for initialization, and the handler
            // checks again because the core can still be null then.
            browser.CoreWebView2Initialized += (s, e) =>
            {
                if (browser.CoreWebView2 != null)
                {
                    AttachCoreEvents(portal, browser.CoreWebView2);
                }
            };
        }
    }

    private void AttachCoreEvents(PortalItem portal, CoreWebView2 core)
    {
        // The page's preferred colour scheme follows the app theme: dark only for DeepSapphire,
        // light for any other theme.
        core.Profile.PreferredColorScheme = ThemeManager.Current == AppThemeKind.DeepSapphire
            ? CoreWebView2PreferredColorScheme.Dark
            : CoreWebView2PreferredColorScheme.Light;

        // The ContainsKey check keeps the ruler script from being registered twice on the same
        // core.
        if (_focusRulerOn && !_focusRulerScriptIds.ContainsKey(core))
        {
            AttachFocusRulerAsync(core);
        }

        // Each lambda captures the portal, so shared handlers know which portal raised the event.
        core.NavigationStarting += (s, args) => OnPortalNavigationStarting(portal, s, args);
        core.NavigationCompleted += (s, args) => OnPortalNavigationCompleted(portal, s, args);
        core.SourceChanged += (s, args) => OnPortalSourceChanged(portal, s, args);
        core.HistoryChanged += (s, args) => OnPortalHistoryChanged(portal, s, args);
        core.WebMessageReceived += Core_WebMessageReceived;
        // The "*" filter over all contexts sends every request through the two
        // WebResourceRequested handlers, which run in the order they are subscribed.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += Core_WebResourceRequested;
        core.WebResourceRequested += Core_StripThirdPartyCookies;
        // The page scripts of the shield settings are added to this portal as to the others.
        _ = ApplyShieldScriptsAsync();
        core.ContextMenuRequested += OnPortalContextMenuRequested;
        core.NewWindowRequested += OnPortalNewWindowRequested;
    }

    /// <summary>
    /// Fire-and-forget: the id is stored per core before the toggle runs, and any failure is
    /// swallowed, leaving the ruler off for that core.
    /// </summary>
    private async void AttachFocusRulerAsync(CoreWebView2 core)
    {
        try
        {
            _focusRulerScriptIds[core] = await core.AddScriptToExecuteOnDocumentCreatedAsync(FocusRulerScript.Script);
            await core.ExecuteScriptAsync(FocusRulerScript.ToggleScript(true));
        }
        catch { }
    }

    private void OnPortalNavigationStarting(PortalItem portal, object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Only the active portal's navigations reach the shared starting handler.
        if (portal == _portalService.ActivePortal)
        {
            if (sender is CoreWebView2 core)
                Core_NavigationStarting(core, args);
        }
    }

    private void OnPortalNavigationCompleted(PortalItem portal, object sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (sender is CoreWebView2 core)
        {
            // Update pill title logic
            if (Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                portal.Title = uri.Host;
                portal.Url = uri.AbsoluteUri;
            }
            else
            {
                portal.Title = "Safe Harbor";
                portal.Url = "";
            }
            RenderPortalPills();

            // The two shared completion handlers run only for the active portal, in this order.
            if (portal == _portalService.ActivePortal)
            {
                Core_NavigationCompleted(core, args);
                OnNavigationCompleted(core, args);
            }
        }
    }

    private void OnPortalSourceChanged(PortalItem portal, object sender, CoreWebView2SourceChangedEventArgs args)
    {
        if (portal == _portalService.ActivePortal)
        {
            if (sender is CoreWebView2 core)
            {
                Core_SourceChanged(core, args);
                // With no argument, this reads the active browser's core, which here is the
                // sender.
                UpdateHistoryButtonsState();
            }
        }
    }

    private void OnPortalHistoryChanged(PortalItem portal, object sender, object args)
    {
        if (portal == _portalService.ActivePortal)
        {
            UpdateHistoryButtonsState();
        }
    }

    private async void OnPortalContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs args)
    {
        if (sender is CoreWebView2 core)
        {
            // The extra menu item is offered only when the right-clicked target is a link; linkUri
            // is captured for the later click.
            var linkUri = args.ContextMenuTarget.LinkUri;
            if (!string.IsNullOrWhiteSpace(linkUri))
            {
                var openPrivateItem = core.Environment.CreateContextMenuItem(
                    "🛡\uFE0F Open in New Safe Portal",
                    null,
                    CoreWebView2ContextMenuItemKind.Command);

                openPrivateItem.CustomItemSelected += async (s, e) =>
                {
                    // The limit is checked when the item is chosen, not when the menu opens, since
                    // portals may be opened in between.
                    if (_portalService.Portals.Count < PortalService.MaxPortals)
                    {
                        var portal = await _portalService.CreatePortalAsync(linkUri, PortalKind.Private);
                        HookCoreEvents(portal);
                        // The null-conditional chain skips navigation if the new portal's core is
                        // not ready yet.
                        portal.PageView?.BrowserControl?.CoreWebView2?.Navigate(linkUri);
                    }
                    else
                    {
                        ShowWarning("Maximum of 5 Portals reached. Close a Portal to open a new one.");
                    }
                };

                args.MenuItems.Insert(0, openPrivateItem);
            }
        }
    }

    private async void OnPortalNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        if (sender is CoreWebView2 core)
        {
            // Marking the request handled stops WebView2 from opening its own window, even when
            // the address is empty and nothing else happens.
            args.Handled = true;
            if (string.IsNullOrWhiteSpace(args.Uri)) return;

            var targetKind = _bookmarks.GetAll().Any(b => Uri.TryCreate(b.Url, UriKind.Absolute, out var sUri) &&
                                                          Uri.TryCreate(args.Uri, UriKind.Absolute, out var vUri) &&
                                                          string.Equals(sUri.Host, vUri.Host, StringComparison.OrdinalIgnoreCase))
                ? PortalKind.Trusted
                : PortalKind.Private;

            if (_portalService.Portals.Count < PortalService.MaxPortals)
            {
                var portal = await _portalService.CreatePortalAsync(args.Uri, targetKind);
                HookCoreEvents(portal);
                portal.PageView?.BrowserControl?.CoreWebView2?.Navigate(args.Uri);
            }
            else
            {
                // At the limit, the popup's address loads in the requesting portal instead of a
                // new one.
                core.Navigate(args.Uri);
            }
        }
    }

    private async void NewPortalButton_Click(object sender, RoutedEventArgs e)
    {
        if (_portalService.Portals.Count >= PortalService.MaxPortals)
        {
            ShowWarning("Maximum of 5 Portals reached. Close a Portal to open a new one.");
            return;
        }
        // HookCoreEvents ignores a portal that is already hooked, so this call is harmless if the
        // active-portal change has already hooked it.
        var portal = await _portalService.CreatePortalAsync("", PortalKind.Private);
        HookCoreEvents(portal);
        GoToStartPage();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        var core = ActiveBrowser?.CoreWebView2;
        if (core != null && core.CanGoBack)
        {
            // The flag is set before GoBack so the navigation handlers can tell a history step
            // from other navigations.
            _isHistoryNavigation = true;
            core.GoBack();
        }
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        var core = ActiveBrowser?.CoreWebView2;
        if (core != null && core.CanGoForward)
        {
            _isHistoryNavigation = true;
            core.GoForward();
        }
    }

    private void UpdateHistoryButtonsState(CoreWebView2? core = null)
    {
        // Callers may pass a specific core; otherwise the active browser's core is used, and with
        // no browser both buttons are disabled.
        core ??= ActiveBrowser?.CoreWebView2;
        BackButton.IsEnabled = core?.CanGoBack ?? false;
        ForwardButton.IsEnabled = core?.CanGoForward ?? false;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no active browser.
        ActiveBrowser?.Reload();
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        GoToStartPage();
    }
}
