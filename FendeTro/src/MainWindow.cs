/*
 * Sets up the main browser window. The constructor applies the window icon, draws content into the
 * title bar, applies the theme and subscribes to the speech and wind-down events. When the root
 * layout first loads, the window wires its toolbar buttons and loads the stored settings and
 * services one after another. It then opens the password and card vaults, creates a first private
 * portal and shows the start page. Last, it starts a background model-catalog fetch and an update
 * check, and an available update appears in the warning bar with a download button. The Guardian
 * button is shown only while a Gemini key is stored.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using FendeTro.Models;
using FendeTro.Services;
using WinRT.Interop;
using FendeTro.Views;

namespace FendeTro;

public sealed partial class MainWindow : Window
{
    private readonly TrustTracker _trust = new();
    private readonly ShieldService _shields = new();
    private readonly SpeechService _speech = SpeechService.Current;
    private readonly WindDownService _windDown = new();
    private readonly BookmarkService _bookmarks = new();
    private readonly SearchEngineService _engines = new();
    private readonly PortalService _portalService = new();
    /// <summary>The named portals and the page history.</summary>
    private readonly BrowserDatabase _browserDatabase = new();
    /// <summary>
    /// Portals whose core events have been hooked; being a set, it holds each portal at most once.
    /// </summary>
    private readonly HashSet<PortalItem> _hookedPortals = new();
    /// <summary>One vault for sign-ins (and the cards the start page saves), opened at start.</summary>
    private PasswordVaultService _vault = null!;
    /// <summary>
    /// Stays null until the Loaded handler assigns it, after the password vault has been created.
    /// </summary>
    private CardVaultService _cardStore = null!;

    private bool _readerOn;
    private bool _focusRulerOn;
    private bool _isHistoryNavigation;

    /// <summary>
    /// Zoom runs from 0.5 to 3.0 in steps of 0.1, so from the default 1.0 it is five steps out to
    /// the minimum and twenty steps in to the maximum.
    /// </summary>
    private const double MinZoom = 0.5;
    private const double MaxZoom = 3.0;
    private const double ZoomStep = 0.1;
    private double _zoomFactor = 1.0;

    private bool _isReadingAloudLoading;

    /// <summary>
    /// Keyed by each CoreWebView2 instance, so every page view keeps its own map from a script name
    /// to the id of the script added to it.
    /// </summary>
    private readonly Dictionary<CoreWebView2, Dictionary<string, string>> _scriptIds = new();
    private readonly Dictionary<CoreWebView2, string> _focusRulerScriptIds = new();

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

    /// <summary>
    /// Null when there is no active portal, or when that portal has no page view or browser control
    /// yet.
    /// </summary>
    private WebView2? ActiveBrowser => _portalService.ActivePortal?.PageView?.BrowserControl;

    public MainWindow()
    {
        InitializeComponent();

        try
        {
            // The icon is looked for in the Assets folder first, then next to the executable.
            var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            if (!File.Exists(icoPath)) icoPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
            
            if (File.Exists(icoPath))
            {
                // Besides the AppWindow icon, the native big and small icons are set through
                // WM_SETICON on the raw window handle.
                this.AppWindow.SetIcon(icoPath);
                var hwnd = WindowNative.GetWindowHandle(this);
                if (hwnd != IntPtr.Zero)
                {
                    // A zero handle means the load failed, and the matching message is then not
                    // sent.
                    var hIcon = LoadImage(IntPtr.Zero, icoPath, 1, 32, 32, 0x00000050); // LR_LOADFROMFILE | LR_DEFAULTSIZE
                    var hIconSmall = LoadImage(IntPtr.Zero, icoPath, 1, 16, 16, 0x00000050);
                    if (hIcon != IntPtr.Zero) SendMessage(hwnd, 0x0080, (IntPtr)1, hIcon); // WM_SETICON, ICON_BIG
                    if (hIconSmall != IntPtr.Zero) SendMessage(hwnd, 0x0080, (IntPtr)0, hIconSmall); // WM_SETICON, ICON_SMALL
                }
            }
        }
        catch { }

        // AppTitleDragRegion becomes the area that drags the window once the content covers the
        // title bar.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleDragRegion);

        ThemeManager.Applied += ThemeManager_Applied;
        // Applies the current theme now instead of waiting for Applied to be raised.
        UpdateTheme(ThemeManager.Current);

        _speech.SpeakingChanged += Speech_SpeakingChanged;
        _windDown.Tick += WindDown_Tick;
        _windDown.Finished += WindDown_Finished;
        _windDown.Cleared += WindDown_Cleared;

        // The Guardian panel gets page text by calling GetPageTextAsync whenever it needs it.
        GuardianPanel.PageTextProvider = GetPageTextAsync;
        GuardianPanel.CloseRequested += (s, e) =>
        {
            GuardianPanel.Visibility = Visibility.Collapsed;
        };

        Closed += MainWindow_Closed;
        RootLayout.Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the setup below run once, even if Loaded is raised again when the
        // layout re-enters the tree.
        RootLayout.Loaded -= MainWindow_Loaded;
        // The spacer's width matches the right inset that the system caption buttons take up.
        SystemWindowSpacer.Width = this.AppWindow.TitleBar.RightInset;

        GoButton.Click += GoButton_Click;
        AddressBox.KeyDown += AddressBox_KeyDown;
        BackButton.Click += BackButton_Click;
        ForwardButton.Click += ForwardButton_Click;
        RefreshButton.Click += RefreshButton_Click;
        HomeButton.Click += HomeButton_Click;
        ShieldsButton.Click += ShieldsButton_Click;
        BookmarksButton.Click += BookmarksButton_Click;
        VaultButton.Click += VaultButton_Click;
        TrustButton.Click += TrustButton_Click;
        PanicButton.Click += PanicButton_Click;
        GuardianButton.Click += GuardianButton_Click;
        ThemeButton.Click += ThemeButton_Click;
        ZoomOutButton.Click += ZoomOutButton_Click;
        ZoomInButton.Click += ZoomInButton_Click;
        ZoomResetButton.Click += ZoomResetButton_Click;
        ReadAloudButton.Click += ReadAloudButton_Click;
        ReaderButton.Click += ReaderButton_Click;
        FocusRulerButton.Click += FocusRulerButton_Click;
        WindDownButton.Click += WindDownButton_Click;
        ScrollUpButton.Click += ScrollUpButton_Click;
        ScrollDownButton.Click += ScrollDownButton_Click;
        AddBookmarkButton.Click += AddBookmarkButton_Click;
        PrintButton.Click += PrintButton_Click;

        GeminiKeyStore.KeyChanged += GeminiKeyStore_KeyChanged;
        // Sets visibility for the key state at startup, before any KeyChanged event arrives.
        UpdateGuardianVisibility();

        ShieldSettingsStore.Changed += ShieldSettingsStore_Changed;
        // The loads are awaited in sequence, and the password vault exists before it is handed to
        // the browser database.
        await ShieldSettingsStore.LoadAsync();
        await _shields.LoadAsync();
        await _trust.LoadAsync();
        await _bookmarks.LoadAsync();
        await _engines.LoadAsync();
        _vault = (await PasswordVaultService.CreateAsync())!;
        _cardStore = (await CardVaultService.CreateAsync())!;
        _browserDatabase.Vault = _vault;

        // Subscribed before the first portal is created, so the events that creation raises are
        // handled.
        _portalService.ActivePortalChanged += PortalService_ActivePortalChanged;
        _portalService.PortalsChanged += (s, ev) =>
        {
            RenderPortalPills();
        };

        // The first portal starts with an empty address and the private kind, and its events are
        // hooked before the start page is opened.
        var initial = await _portalService.CreatePortalAsync("", PortalKind.Private);
        HookCoreEvents(initial);

        GoToStartPage();

        // Pre-fetch Gemini model catalog in background
        _ = GeminiModelCatalogService.LoadAsync();

        var updateService = UpdateService.Current;
        updateService.UpdateAvailable += OnUpdateAvailable;
        _ = updateService.CheckForUpdatesAsync();
    }

    private void OnUpdateAvailable(UpdateInfo info)
    {
        // The UI changes are queued on the window's dispatcher so they run on the UI thread,
        // whatever thread raised the event.
        DispatcherQueue.TryEnqueue(() =>
        {
            WarningBar.Severity = InfoBarSeverity.Informational;
            WarningBar.Title = "A newer version of Garnono is available";
            WarningBar.Message = $"Version {info.Version} is ready to download.";
            
            var updateButton = new Button
            {
                Content = "Update Now",
                Command = new RelayCommand(async () =>
                {
                    WarningBar.Message = $"Downloading version {info.Version}... This may take a minute.";
                    // ActionButton is the button created here; disabling it while the download
                    // runs stops repeated clicks.
                    if (WarningBar.ActionButton is Button btn) 
                    {
                        btn.IsEnabled = false;
                        btn.Content = "Downloading...";
                    }
                    
                    var success = await UpdateService.Current.DownloadAndInstallUpdateAsync(info);
                    // On failure the button becomes a retry; on success nothing here changes.
                    if (!success)
                    {
                        WarningBar.Message = "Download failed. Please check your connection.";
                        if (WarningBar.ActionButton is Button b) 
                        {
                            b.IsEnabled = true;
                            b.Content = "Try Again";
                        }
                    }
                })
            };
            
            WarningBar.ActionButton = updateButton;
            WarningBar.IsOpen = true;
            WarningBar.Visibility = Visibility.Visible;
        });
    }

    private void UpdateGuardianVisibility()
    {
        // Removing the key also collapses an open panel, so it does not stay visible without a
        // key.
        GuardianButton.Visibility = GeminiKeyStore.HasKey ? Visibility.Visible : Visibility.Collapsed;
        if (!GeminiKeyStore.HasKey)
        {
            GuardianPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void GeminiKeyStore_KeyChanged(object? sender, EventArgs e)
    {
        UpdateGuardianVisibility();
    }
}
