using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FendeTro.Services;

/// <summary>Shield toggles + SecureDNS preference.</summary>
public sealed class ShieldSettings
{
    public bool BlockAds { get; set; } = true;
    public bool BlockPopups { get; set; } = true;
    public bool TruthLens { get; set; } = true;
    public bool SafeForms { get; set; } = true;
    public bool HideScrollbar { get; set; } = false;
    public SecureDnsMode SecureDns { get; set; } = SecureDnsMode.Quad9;
    public bool BlockThirdPartyCookies { get; set; } = true;
    public bool ResistFingerprinting { get; set; } = true;
    /// <summary>An extra block list to download; blank means the built-in list only.</summary>
    public string BlockListUrl { get; set; } = "";
    /// <summary>Days between downloads of BlockListUrl; 0 downloads at every start, -1 never again.</summary>
    public int RefreshIntervalDays { get; set; } = 7;
}

/// <summary>
/// Current is a single instance that is never replaced, so code holding it sees loaded values.
/// LoadAsync copies fields into it.
/// </summary>
public static class ShieldSettingsStore
{
    private static string FilePath =>
        Path.Combine(AppDataHelper.LocalFolderPath, "shield-settings.json");

    public static ShieldSettings Current { get; } = new ShieldSettings();
    public static event Action? Changed;
    /// <summary>One write at a time, so the newest settings are the ones left in the file.</summary>
    private static readonly System.Threading.SemaphoreSlim SaveLock = new(1, 1);

    /// <summary>Load saved toggles into <see cref="Current"/>.</summary>
    public static async Task LoadAsync()
    {
        try
        {
            // With no saved file, the defaults above stay in place.
            if (!File.Exists(FilePath)) return;
            string json = await File.ReadAllTextAsync(FilePath);
            // Properties absent from the JSON keep their class defaults, so files lacking a newer
            // toggle still load.
            ShieldSettings? loaded = JsonSerializer.Deserialize<ShieldSettings>(json);
            if (loaded != null)
            {
                Current.BlockAds = loaded.BlockAds;
                Current.BlockPopups = loaded.BlockPopups;
                Current.TruthLens = loaded.TruthLens;
                Current.SafeForms = loaded.SafeForms;
                Current.HideScrollbar = loaded.HideScrollbar;
                Current.SecureDns = loaded.SecureDns;
                Current.BlockThirdPartyCookies = loaded.BlockThirdPartyCookies;
                Current.ResistFingerprinting = loaded.ResistFingerprinting;
                Current.BlockListUrl = loaded.BlockListUrl ?? "";
                Current.RefreshIntervalDays = loaded.RefreshIntervalDays;
            }
        }
        catch { }
    }

    /// <summary>Changes <see cref="Current"/>, then notifies and saves as SaveAndNotify does.</summary>
    public static void Update(Action<ShieldSettings> change)
    {
        change(Current);
        SaveAndNotify();
    }

    /// <summary>Notify listeners and persist <see cref="Current"/>.</summary>
    public static async void SaveAndNotify()
    {
        // Listeners run before the write, so they see the change even if saving fails. Because
        // this is async void, callers cannot await the save.
        Changed?.Invoke();
        await SaveLock.WaitAsync();
        try
        {
            string json = JsonSerializer.Serialize(Current);
            await File.WriteAllTextAsync(FilePath, json);
        }
        catch { }
        finally { SaveLock.Release(); }
    }
}
