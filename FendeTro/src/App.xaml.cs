using System.Runtime.CompilerServices;
using FendeTro.Services;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

namespace FendeTro;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>The saved theme is restored first, so the window opens in it.</summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        ThemeManager.RestoreSaved();
        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>
    /// Loads the Windows App SDK runtime that ships beside the exe before any of its classes is
    /// used, as the package's own initializer would for a self-contained app.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadWindowsAppRuntime()
    {
        if (!OperatingSystem.IsWindows()) return;
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        // The folder counts for this process only, not for processes it starts.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
