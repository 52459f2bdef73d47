using Microsoft.Win32;
using MitaVan;

namespace MitaVan.Tests;

/// <summary>
/// Runs the real setup window under Mono. home.runsettings starts the test host with HOME and the
/// XDG folders in a folder of the tests' own, emptied here, so the install, Mono's registry and
/// the shortcuts land there and never in the real profile.
/// </summary>
public class InstallTests
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    static InstallTests()
    {
        Assert.Equal("/tmp/MitaVan.Tests.home", Home);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
    }

    [Fact]
    public void InstallClickInstallsTheBrowserAndRegistersItsUninstaller()
    {
        Assert.StartsWith(Home, Local);
        var target = Path.Combine(Local, "Programs", "FendeTro");
        File.Delete(Path.Combine(Local, "Programs"));
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "stale.txt"), "old install");

        // Mono cannot start the installed Windows exe, so the last step reports that in a
        // message box; everything the install promises is in place before it.
        RunInstall(out _, out _, out _);

        Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
        // The embedded package is the browser this repository builds.
        Assert.True(File.Exists(Path.Combine(target, "FendeTro.exe")));
        Assert.True(File.Exists(Path.Combine(target, "Assets", "app.ico")));
        var script = File.ReadAllText(Path.Combine(target, "uninstall.cmd"));
        // cmd reads the UTF-8 paths only after switching to code page 65001.
        Assert.StartsWith("@echo off\r\nchcp 65001 >nul\r\n", script);
        Assert.Contains("rd /s /q \"" + target + "\"", script);
        Assert.Contains("Garnono Browser.lnk", script);

        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FendeTro");
        Assert.NotNull(key);
        Assert.Equal("Garnono Browser", key!.GetValue("DisplayName"));
        Assert.Equal("1.0.1", key.GetValue("DisplayVersion"));
        Assert.Equal(target, key.GetValue("InstallLocation"));
        Assert.Equal("cmd.exe /c \"" + Path.Combine(target, "uninstall.cmd") + "\"", key.GetValue("UninstallString"));
        Assert.Equal(160000, key.GetValue("EstimatedSize"));
    }

    [Fact]
    public void FailedInstallReportsTheErrorAndEnablesInstallAgain()
    {
        // A file where the Programs folder belongs makes creating the install folder throw.
        var programs = Path.Combine(Local, "Programs");
        if (Directory.Exists(programs)) Directory.Delete(programs, true);
        Directory.CreateDirectory(Local);
        File.WriteAllText(programs, "in the way");

        RunInstall(out var messageBoxes, out var install, out var status);
        File.Delete(programs);

        Assert.Equal(1, messageBoxes);
        Assert.True(install.Enabled);
        Assert.Equal("Installation encountered an error.", status.Text);
        Assert.False(Directory.Exists(Path.Combine(programs, "FendeTro")));
    }

    /// <summary>
    /// Shows the setup window as Program does, clicks Install, answers any message box, and
    /// closes the window once the install has ended (or after twenty seconds at most).
    /// </summary>
    private static void RunInstall(out int messageBoxes, out Button install, out Label status)
    {
        var form = new SetupForm();
        var button = form.Controls.OfType<Button>().Single();
        status = form.Controls.OfType<Label>().Single(l => l.Text == "Ready to install.");
        var boxes = 0;
        var ticks = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                boxes++;
                other.Close();
            }
            if (button.Enabled || ++ticks > 200) form.Close();
        };
        form.Shown += (s, e) => { button.PerformClick(); timer.Start(); };
        Application.Run(form);
        timer.Dispose();
        messageBoxes = boxes;
        install = button;
    }
}
