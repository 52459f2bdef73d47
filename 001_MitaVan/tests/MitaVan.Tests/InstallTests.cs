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

    static InstallTests()
    {
        Assert.Equal("/tmp/MitaVan.Tests.home", Home);
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        Directory.CreateDirectory(Home);
    }

    [Fact]
    public void InstallClickInstallsTheBrowserAndRegistersItsUninstaller()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Assert.StartsWith(Home, local);
        var target = Path.Combine(local, "Programs", "FendeTro");
        File.Delete(Path.Combine(local, "Programs"));
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "stale.txt"), "old install");

        var form = new SetupForm();
        var install = form.Controls.OfType<Button>().Single();
        form.Shown += (s, e) => install.PerformClick();
        Application.Run(form);

        Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
        var script = File.ReadAllText(Path.Combine(target, "uninstall.cmd"));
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
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        if (Directory.Exists(programs)) Directory.Delete(programs, true);
        Directory.CreateDirectory(Path.GetDirectoryName(programs)!);
        File.WriteAllText(programs, "in the way");

        var form = new SetupForm();
        var install = form.Controls.OfType<Button>().Single();
        var status = form.Controls.OfType<Label>().Single(l => l.Text == "Ready to install.");
        var messageBoxes = 0;
        var ticks = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // The error message box is the only other window; closing it answers its OK.
            foreach (var other in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
            {
                messageBoxes++;
                other.Close();
            }
            // Twenty seconds at most, so a broken error path fails the asserts below instead of hanging.
            if (install.Enabled || ++ticks > 200) form.Close();
        };
        form.Shown += (s, e) => { install.PerformClick(); timer.Start(); };
        Application.Run(form);
        timer.Dispose();
        File.Delete(programs);

        Assert.Equal(1, messageBoxes);
        Assert.True(install.Enabled);
        Assert.Equal("Installation encountered an error.", status.Text);
    }
}
