using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FendeTro.Services;

/// <summary>
/// Handles version checking and update downloads against the update website.
/// </summary>
public sealed class UpdateService
{
    public static readonly UpdateService Current = new UpdateService();

    /// <summary>
    /// URL to check for update manifests.
    /// </summary>
    public const string UpdateManifestUrl = "https://updates.example/updates/version.json";

    /// <summary>The version of this running browser, as the update check compares it.</summary>
    public static string CurrentVersion =>
        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// Raised when a new version is available.
    /// </summary>
    public event Action<UpdateInfo>? UpdateAvailable;

    /// <summary>
    /// The latest available update, if one has been found.
    /// </summary>
    public UpdateInfo? LatestUpdate { get; private set; }

    /// <summary>
    /// Checks the website for a newer version than the currently running version.
    /// </summary>
    /// <returns>UpdateInfo if cloud has a newer version, null otherwise.</returns>
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            // The short timeout keeps a slow server from stalling the check.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = await client.GetStringAsync(UpdateManifestUrl);
            // Case-insensitive, so manifest keys like "version" or "sha256" bind to these
            // properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, options);

            if (info != null && !string.IsNullOrWhiteSpace(info.Version))
            {
                var current = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version ?? new Version(1, 0, 0);

                // Parts compare in order: remote 1.2.0 beats current 1.1.9.0. An unparseable
                // version counts as no update.
                if (Version.TryParse(info.Version, out var remote) && remote > current)
                {
                    LatestUpdate = info;
                    UpdateAvailable?.Invoke(info);
                    return info;
                }
            }
        }
        catch
        {
            // Cloud update check is best-effort; never block the browser.
        }
        return null;
    }

    /// <summary>
    /// Downloads the installer/update package and launches it when its SHA-256 matches the manifest.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync(UpdateInfo info)
    {
        try
        {
            // InstallerUrl wins; DownloadUrl is only the fallback.
            string? url = !string.IsNullOrWhiteSpace(info.InstallerUrl)
                ? info.InstallerUrl
                : info.DownloadUrl;

            if (string.IsNullOrWhiteSpace(url)) return false;

            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            // The whole file is held in memory so it is hashed before anything is written to disk.
            var bytes = await client.GetByteArrayAsync(url);
            // Only the installer the manifest names by its hash is saved and started.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                    .Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) return false;

            // LocalPath drops any query string, so the last path segment becomes the file name.
            string fileName = Path.GetFileName(new Uri(url).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "MitaVan.exe";

            // Overwrites any earlier download with the same name in the temp folder.
            string tempPath = Path.Combine(Path.GetTempPath(), fileName);
            await File.WriteAllBytesAsync(tempPath, bytes);

            // Launch the installer; it will handle replacing the running app.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            // Any network, hash, file or launch error reports false instead of throwing.
            return false;
        }
    }
}
