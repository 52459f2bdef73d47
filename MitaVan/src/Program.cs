/*
 * Runs a one-window, per-user installer. The form shows a sidebar image and welcome text, and its
 * single button starts the install. The click handler hands the work to a background task: it
 * stops running copies of the program, replaces its folder under LocalApplicationData\Programs
 * with the contents of an embedded zip, makes a Start Menu shortcut and an optional desktop
 * shortcut, and registers an uninstall entry backed by a generated cmd script. Back on the UI
 * thread it either launches the installed exe and closes the form, or shows the error and lets the
 * user retry. The shortcut and registry helpers swallow their own errors, so mainly the folder and
 * extraction steps can fail the install.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace MitaVan
{
    /// <summary>
    /// Entry point: applies the app-wide settings before creating the form, then runs the setup
    /// form; the app exits when that form closes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs its UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupForm());
        }
    }

    /// <summary>
    /// Fixed-size dialog whose controls are placed by absolute coordinates; the fields the install
    /// code reads or updates are kept so the click handler can reach them.
    /// </summary>
    public class SetupForm : Form
    {
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly Button _installButton;
        private readonly PictureBox _dialogPicture;
        private readonly CheckBox _desktopShortcutCheck;

        public SetupForm()
        {
            Text = "Garnono Browser Setup";
            Width = 540;
            Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(20, 29, 43);
            ForeColor = Color.FromArgb(240, 244, 248);
            Font = new Font("Segoe UI", 9.5f);

            // Embedded resource names are the default namespace plus the file name; a missing
            // resource returns null and keeps the default icon, and any load error is ignored.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using var iconStream = assembly.GetManifestResourceStream("MitaVan.app.ico");
                if (iconStream != null)
                {
                    Icon = new Icon(iconStream);
                }
            }
            catch { }

            // Left sidebar image (dialog.bmp zoomed to 164 width)
            _dialogPicture = new PictureBox
            {
                Left = 0,
                Top = 0,
                Width = 164,
                Dock = DockStyle.Left,
                BackColor = Color.FromArgb(14, 21, 32),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            // If the bitmap is missing or fails to load, the sidebar stays a plain dark panel.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The image reads from its stream for as long as it lives, so the stream stays open.
                var dialogStream = assembly.GetManifestResourceStream("MitaVan.dialog.bmp");
                if (dialogStream != null)
                {
                    _dialogPicture.Image = Image.FromStream(dialogStream);
                }
            }
            catch { }
            Controls.Add(_dialogPicture);

            // Content starts 16 px right of the 164 px sidebar and spans 330 px, ending at x = 510
            // inside the 540 px window, whose width includes its borders.
            int contentX = 180;
            int contentW = 330;

            // Header Title
            var title = new Label
            {
                Text = "Welcome to Garnono Browser",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(229, 169, 60), // Warm Gold
                Left = contentX,
                Top = 20,
                Width = contentW,
                Height = 35
            };
            Controls.Add(title);

            var subtitle = new Label
            {
                Text = "Your Safe Harbor on the Web.\nCalm, clear, and protected browsing for ages 5 to 95+.\n\nInstalls Garnono Browser to your system with zero administrative prompts.",
                Left = contentX,
                Top = 60,
                Width = contentW,
                Height = 90
            };
            Controls.Add(subtitle);

            // Desktop shortcut checkbox
            _desktopShortcutCheck = new CheckBox
            {
                Text = "Create a desktop shortcut",
                Checked = true,
                Left = contentX,
                Top = 165,
                Width = contentW,
                Height = 25
            };
            Controls.Add(_desktopShortcutCheck);

            // Progress bar
            _progressBar = new ProgressBar
            {
                Left = contentX,
                Top = 210,
                Width = contentW,
                Height = 22,
                Visible = false
            };
            Controls.Add(_progressBar);

            _statusLabel = new Label
            {
                Text = "Ready to install.",
                Left = contentX,
                Top = 240,
                Width = contentW,
                Height = 25,
                ForeColor = Color.FromArgb(198, 211, 227)
            };
            Controls.Add(_statusLabel);

            // Left = contentX + 160 with a width of 160 puts the button's right edge at 500, just
            // inside the 510 content edge.
            _installButton = new Button
            {
                Text = "Install Garnono",
                Left = contentX + 160,
                Top = 315,
                Width = 160,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(229, 169, 60),
                ForeColor = Color.FromArgb(11, 16, 23),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _installButton.FlatAppearance.BorderSize = 0;
            _installButton.Click += InstallButton_Click;
            Controls.Add(_installButton);
        }

        /// <summary>
        /// After the await, the handler resumes on the UI thread through the Windows Forms
        /// synchronization context, so the labels and bar can be set directly. Exceptions thrown
        /// inside Task.Run surface at the await and reach the catch below.
        /// </summary>
        private async void InstallButton_Click(object? sender, EventArgs e)
        {
            // Disabling the button first stops a second click from starting an overlapping
            // install.
            _installButton.Enabled = false;
            _progressBar.Visible = true;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _statusLabel.Text = "Installing Garnono Browser...";

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Per-user folder, so the install needs no administrator rights; this same path is
            // later written into the uninstall script and the registry entry.
            string targetDir = Path.Combine(localAppData, "Programs", "FendeTro");

            try
            {
                await Task.Run(() =>
                {
                    // 1. Stop running browser process
                    foreach (var process in Process.GetProcessesByName("FendeTro"))
                    {
                        // Kill errors, such as a process that already exited or access being
                        // denied, are ignored. Each wait lasts up to 3 seconds so the files are
                        // released before the folder is deleted.
                        try
                        {
                            process.Kill();
                            process.WaitForExit(3000);
                        }
                        catch { }
                        finally { process.Dispose(); }
                    }

                    // 2. Clean existing directory
                    if (Directory.Exists(targetDir))
                    {
                        // Recursive delete of the previous install; a locked file makes this
                        // throw, and the catch below reports it. Starting from an empty folder
                        // matters because this ExtractToDirectory overload throws on any file it
                        // would overwrite.
                        Directory.Delete(targetDir, true);
                    }
                    Directory.CreateDirectory(targetDir);

                    // 3. Extract embedded app package.zip
                    var assembly = Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("MitaVan.package.zip"))
                    {
                        // A missing zip resource skips extraction without an error; the
                        // File.Exists check after the task then skips the launch.
                        if (stream != null)
                        {
                            using (var archive = new ZipArchive(stream))
                            {
                                archive.ExtractToDirectory(targetDir);
                            }
                        }
                    }

                    // 4. Create shortcuts
                    string exePath = Path.Combine(targetDir, "FendeTro.exe");
                    string iconPath = Path.Combine(targetDir, "Assets", "app.ico");
                    // Shortcuts use the packaged icon if Assets\app.ico was extracted, otherwise
                    // the icon inside the exe.
                    string iconLocation = File.Exists(iconPath) ? iconPath : exePath;

                    // Start Menu
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                    string startMenuLink = Path.Combine(startMenuDir, "Garnono Browser.lnk");
                    CreateShortcut(exePath, startMenuLink, iconLocation);

                    // Desktop
                    if (_desktopShortcutCheck.Checked)
                    {
                        // The checkbox only decides whether this link is made; the uninstall
                        // script tries to delete this path either way.
                        string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Garnono Browser.lnk");
                        CreateShortcut(exePath, desktopLink, iconLocation);
                    }

                    // 5. Register in Windows Installed Apps (Add/Remove Programs)
                    RegisterInWindowsInstalledApps(targetDir, exePath, iconPath);
                });

                // Reached only when every step in the task finished without throwing; Blocks style
                // with value 100 fills the bar, since the default maximum is 100.
                _statusLabel.Text = "Installation complete!";
                _progressBar.Style = ProgressBarStyle.Blocks;
                _progressBar.Value = 100;

                // UseShellExecute starts the exe through the shell as its own process, so it keeps
                // running after the installer exits.
                string launchPath = Path.Combine(targetDir, "FendeTro.exe");
                if (File.Exists(launchPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = launchPath,
                        UseShellExecute = true
                    });
                }

                // Closing the main form ends Application.Run, so the installer exits here.
                Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. The controls are reset so the user can
                // press Install again, which repeats every step from the start.
                MessageBox.Show($"Installation failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _installButton.Enabled = true;
                _progressBar.Visible = false;
                _statusLabel.Text = "Installation encountered an error.";
            }
        }

        /// <summary>
        /// Writes an uninstall script into the install folder, then points a per-user Uninstall
        /// registry key at it. Any failure, such as an unwritable file or key, is ignored and the
        /// install still counts as finished.
        /// </summary>
        private static void RegisterInWindowsInstalledApps(string installDir, string exePath, string icoPath)
        {
            try
            {
                string uninstallCmdPath = Path.Combine(installDir, "uninstall.cmd");
                // CRLF line ends and quoted paths let cmd handle folders with spaces. The same
                // shortcut paths as CreateShortcut are deleted, and a desktop link that was never
                // made is ignored.
                // The script is UTF-8, so it switches cmd to UTF-8 (code page 65001) before any path.
                string uninstallScript = "@echo off\r\n" +
                                       "chcp 65001 >nul\r\n" +
                                       "taskkill /f /im FendeTro.exe >nul 2>&1\r\n" +
                                       "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\FendeTro\" /f >nul 2>&1\r\n" +
                                       "del /q \"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Garnono Browser.lnk") + "\" >nul 2>&1\r\n" +
                                       "del /q \"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Garnono Browser.lnk") + "\" >nul 2>&1\r\n" +
                                       "rd /s /q \"" + installDir + "\"\r\n";

                // The script must exist before the registry entry names it; File.WriteAllText
                // replaces any copy left by an earlier install.
                File.WriteAllText(uninstallCmdPath, uninstallScript);

                // CreateSubKey opens the key if it exists or creates it, so a reinstall updates
                // the same entry instead of adding a second one.
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FendeTro"))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "Garnono Browser");
                        key.SetValue("DisplayVersion", "1.0.1");
                        key.SetValue("Publisher", "Sample Works");
                        // Same icon fallback as the shortcuts, checked again here from the raw
                        // .ico path.
                        key.SetValue("DisplayIcon", File.Exists(icoPath) ? icoPath : exePath);
                        key.SetValue("InstallLocation", installDir);
                        // Both commands run the same script through cmd, with the path quoted so
                        // spaces in it are kept.
                        key.SetValue("UninstallString", "cmd.exe /c \"" + uninstallCmdPath + "\"");
                        key.SetValue("QuietUninstallString", "cmd.exe /c \"" + uninstallCmdPath + "\"");
                        key.SetValue("URLInfoAbout", "https://vendor.example");
                        key.SetValue("HelpLink", "https://browser.vendor.example/docs");
                        // DWord value 1 hides the modify and repair options, leaving only
                        // uninstall.
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        // Windows reads EstimatedSize in kilobytes, so 160000 shows as about 156
                        // MB.
                        key.SetValue("EstimatedSize", 160000, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a .lnk through the WScript.Shell COM object, bound late by ProgID with dynamic so
        /// no interop assembly is needed. If the ProgID is unregistered or any COM call fails, it
        /// returns without a shortcut and without an error.
        /// </summary>
        private static void CreateShortcut(string targetPath, string shortcutPath, string iconPath)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;

                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell == null) return;

                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                // The program starts with its own install folder as the current directory.
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                shortcut.Description = "Garnono Browser — Calm, Clear, and Protected Browsing";
                shortcut.IconLocation = iconPath;
                // Nothing is written to disk until Save is called.
                shortcut.Save();
            }
            catch { }
        }
    }
}
