/*
 * Handles the main window's comfort toolbar and its dialogs: a reading overlay toggled inside the
 * active page, smooth scrolling, a clamped page zoom, and the shield, vault and wind-down timer
 * dialogs. Each page action runs JavaScript through ActiveBrowser.ExecuteScriptAsync and discards
 * any exception, so a failed script leaves in place whatever state was already set. The vault
 * dialog hides itself and then passes fill requests to FillPasswordAsync or FillCardAsync. The
 * timer handler branches on the state of _windDown: running, resting, or idle.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using FendeTro.Views;

namespace FendeTro
{
    public sealed partial class MainWindow : Window
    {
        private async void ReaderButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveBrowser?.CoreWebView2 == null) return;

            // The script's result, or the flip here when the script fails, decides the button's
            // look below, so a reading view closed inside the page is seen as off.
            _readerOn = !_readerOn;

            try
            {
                // The script toggles the overlay. If the overlay already exists, it removes it,
                // restores body scrolling and returns 'restored'. Otherwise it clones the body,
                // drops noisy elements and every class, id and style, and sizes any unsized SVG
                // from its viewBox, so '0 0 24 24' gives width 24 and height 24. It then wraps the
                // clone in a fixed full-screen overlay at the top z-index and locks body
                // scrolling. ExecuteScriptAsync returns the result JSON-encoded, hence the quoted
                // "\"success\"" comparison, so 'restored' turns the button off.
                _readerOn = await ActiveBrowser.ExecuteScriptAsync(@"(function () {
    var READER_ID = '__garnono_reader_overlay';
    var existing = document.getElementById(READER_ID);
    if (existing) {
        existing.remove();
        document.body.style.overflow = '';
        return 'restored';
    }

    var clone = document.body.cloneNode(true);

    // Remove noisy elements
    var noisy = clone.querySelectorAll('script, style, iframe, nav, aside, noscript, header, footer, .ad, .ads, .advertisement, .sponsored, .social-share, .comments, .related-posts, .newsletter, .cookie-banner');
    for (var k = 0; k < noisy.length; k++) { noisy[k].remove(); }

    // Strip all classes, ids, and inline styles so our styles take over and nothing is hidden
    var all = clone.getElementsByTagName('*');
    for (var i = 0; i < all.length; i++) {
        all[i].removeAttribute('class');
        all[i].removeAttribute('id');
        all[i].removeAttribute('style');
    }

    // Fix SVGs that rely on CSS for sizing by using their viewBox
    var svgs = clone.getElementsByTagName('svg');
    for (var j = 0; j < svgs.length; j++) {
        var vb = svgs[j].getAttribute('viewBox');
        if (vb && !svgs[j].getAttribute('width')) {
            var parts = vb.trim().split(/\s+|,/);
            if (parts.length >= 4) {
                svgs[j].setAttribute('width', parts[2]);
                svgs[j].setAttribute('height', parts[3]);
            }
        }
    }

    var overlay = document.createElement('div');
    overlay.id = READER_ID;
    overlay.style.cssText = 'position:fixed !important;top:0 !important;left:0 !important;width:100% !important;height:100% !important;background:#FBF8F2 !important;color:#2D271E !important;z-index:2147483647 !important;overflow-y:auto !important;box-sizing:border-box !important;padding:40px 20px 80px !important;font-family:Georgia, Cambria, ""Times New Roman"", serif !important;';

    var styleFix = document.createElement('style');
    styleFix.textContent = 'img, svg, video { max-width: 100% !important; height: auto !important; }';
    overlay.appendChild(styleFix);

    var container = document.createElement('div');
    container.style.cssText = 'max-width:720px !important;margin:0 auto !important;line-height:1.8 !important;font-size:19px !important;';
    
    var closeBar = document.createElement('div');
    closeBar.style.cssText = 'text-align:right !important;margin-bottom:24px !important;';
    closeBar.innerHTML = '<button type=""button"" style=""background:#E2D8C3;color:#4A3F2C;border:none;padding:6px 14px;border-radius:20px;font-family:Segoe UI, sans-serif;font-size:13px;font-weight:600;cursor:pointer;"">Close Reading View</button>';
    closeBar.querySelector('button').onclick = function () {
        overlay.remove();
        document.body.style.overflow = '';
    };

    container.appendChild(closeBar);
    container.appendChild(clone);
    overlay.appendChild(container);

    document.body.style.overflow = 'hidden';
    document.body.appendChild(overlay);

    return 'success';
})();") == "\"success\"";
            }
            catch
            {
            }

            // When reading view is off, the button is dimmed to 0.65 opacity.
            ReaderButton.Opacity = _readerOn ? 1.0 : 0.65;
            ToolTipService.SetToolTip(ReaderButton, _readerOn ? "Show the normal page again" : "Show only the clean, calm words");
        }

        private async void ScrollUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the browser is null-checked here, not CoreWebView2, so a call before the view
            // is ready throws and is caught below.
            if (ActiveBrowser == null) return;

            try
            {
                // A negative top scrolls up by 500 CSS pixels, and the down button mirrors it with
                // +500.
                await ActiveBrowser.ExecuteScriptAsync("window.scrollBy({ top: -500, behavior: 'smooth' });");
            }
            catch
            {
            }
        }

        private async void ScrollDownButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveBrowser == null) return;

            try
            {
                await ActiveBrowser.ExecuteScriptAsync("window.scrollBy({ top: 500, behavior: 'smooth' });");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The method is async void, so callers cannot await it, and the stored factor and label
        /// are updated before the script runs.
        /// </summary>
        private async void ApplyZoomAsync(double zoom)
        {
            if (ActiveBrowser?.CoreWebView2 == null) return;

            zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
            _zoomFactor = zoom;
            // The label shows a rounded percentage, so 1.25 shows "125%" and 0.333 shows "33%".
            ZoomLabel.Text = $"{(int)Math.Round(zoom * 100)}%";

            try
            {
                // The invariant culture keeps a dot as the decimal separator, so 1.5 is written as
                // '1.5' and not '1,5', as it would be in cultures that use a comma.
                await ActiveBrowser.ExecuteScriptAsync("document.body.style.zoom = '" + zoom.ToString(CultureInfo.InvariantCulture) + "';");
            }
            catch
            {
            }
        }

        private async void OpenShieldDialog_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates a fresh ShieldPanelPage inside a dialog with no title.
            var dialog = new ContentDialog
            {
                Title = "",
                Content = new ShieldPanelPage(),
                PrimaryButtonText = "Done",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootLayout.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private async void OpenVaultDialog_Click(object sender, RoutedEventArgs e)
        {
            var vault = new VaultPage();
            ContentDialog dialog = new ContentDialog
            {
                Title = "",
                Content = vault,
                PrimaryButtonText = "Done",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootLayout.XamlRoot
            };

            // Hooks back into MainWindow internal functions to autofill the active website tab view
            vault.FillPasswordRequested += (entry, decryptedSecret) =>
            {
                // The dialog is hidden before the fill starts, and the fill call is not awaited,
                // so the await on ShowAsync below finishes as soon as the dialog closes.
                dialog.Hide();
                FillPasswordAsync(entry, decryptedSecret);
            };

            vault.FillCardRequested += (card) =>
            {
                dialog.Hide();
                FillCardAsync(card);
            };

            await dialog.ShowAsync();
        }

        private async void WindDownButton_Click(object sender, RoutedEventArgs e)
        {
            NumberBox minutesBox;

            // Any result other than Primary, including a dismissal with Escape, stops the timer
            // and resets its UI.
            if (_windDown.IsRunning)
            {
                var runningDialog = new ContentDialog
                {
                    Title = "Wind Down Timer",
                    Content = new TextBlock
                    {
                        Text = "Time to rest in " + FormatMinutes(_windDown.Remaining) + ".",
                        TextWrapping = TextWrapping.Wrap
                    },
                    PrimaryButtonText = "Keep the timer",
                    CloseButtonText = "Stop the timer",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootLayout.XamlRoot
                };

                if (await runningDialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    _windDown.Stop();
                    ResetWindDownUi();
                }
                return;
            }

            // While resting, a click only clears the rest state and shows no dialog.
            if (_windDown.IsResting)
            {
                _windDown.ClearRest();
                return;
            }

            // The box allows 1 to 180 minutes and starts at 30.
            minutesBox = new NumberBox
            {
                Minimum = 1,
                Maximum = 180,
                Value = 30,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
            };

            var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var minutes in new[] { 15, 30, 60 })
            {
                var presetButton = new Button { Content = $"{minutes} minutes" };
                // Since C# 5, each foreach iteration has its own copy of minutes, so every preset
                // button sets its own value.
                presetButton.Click += (s, args) => minutesBox.Value = minutes;
                presets.Children.Add(presetButton);
            }

            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(new TextBlock
            {
                Text = "Pick a rest time. We will remind you gently when it is done.",
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(presets);
            panel.Children.Add(new TextBlock { Text = "Or type your own number of minutes:" });
            panel.Children.Add(minutesBox);

            var dialog = new ContentDialog
            {
                Title = "Wind Down Timer",
                Content = panel,
                PrimaryButtonText = "Start",
                CloseButtonText = "Not now",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootLayout.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            // NumberBox reports NaN when the box is cleared, and that falls back to 30 minutes.
            // The clamp still bounds typed values before starting, so 240 becomes 180.
            var value = double.IsNaN(minutesBox.Value) ? 30 : minutesBox.Value;
            _windDown.Start(TimeSpan.FromMinutes(Math.Clamp(value, 1, 180)));
        }
    }
}
