using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using FendeTro.Models;
using FendeTro.Views;

namespace FendeTro.Services;

/// <summary>
/// Owns at most MaxPortals tabs and keeps one of them active while any are open.
/// </summary>
public sealed class PortalService
{
    public const int MaxPortals = 5;

    public ObservableCollection<PortalItem> Portals { get; } = new();

    private PortalItem? _activePortal;
    
    public bool IsShuttingDown { get; set; }
    
    public PortalItem? ActivePortal
    {
        get => _activePortal;
        set
        {
            // The old portal's IsActive is cleared before the new one is set, so at most one is
            // flagged. The event fires only on an actual change.
            if (_activePortal != value)
            {
                if (_activePortal != null) _activePortal.IsActive = false;
                _activePortal = value;
                if (_activePortal != null) _activePortal.IsActive = true;
                ActivePortalChanged?.Invoke(this, _activePortal!);
            }
        }
    }

    public event EventHandler<PortalItem>? ActivePortalChanged;
    public event EventHandler? PortalsChanged;

    public async Task<PortalItem> CreatePortalAsync(string initialUrl = "", PortalKind kind = PortalKind.Private)
    {
        // At the cap no portal is created. The caller gets an existing one back and cannot tell
        // the difference.
        if (Portals.Count >= MaxPortals)
        {
            // Default back to first if too many
            return ActivePortal ?? Portals[0]; 
        }

        // The "N" format is 32 hex digits without dashes, so the id is 8 hex characters.
        var id = Guid.NewGuid().ToString("N")[..8];

        var portal = new PortalItem
        {
            Id = id,
            Title = string.IsNullOrWhiteSpace(initialUrl) ? "Safe Harbor" : "New Portal",
            Url = initialUrl,
            Kind = kind,
        };
        return await OpenPortalAsync(portal);
    }

    /// <summary>
    /// Gives a portal item (a new one, or a named portal from the start page) its page view and
    /// makes it the active portal. At the cap the active portal is returned instead.
    /// </summary>
    public async Task<PortalItem> OpenPortalAsync(PortalItem portal)
    {
        if (Portals.Count >= MaxPortals)
        {
            return ActivePortal ?? Portals[0];
        }

        // Every portal gets this same folder under LocalApplicationData.
        string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeTro", "UserEnvironment");
        Directory.CreateDirectory(userDataFolder);
        portal.UserDataFolder = userDataFolder;

        var page = new WebView2Page();
        portal.PageView = page;
        try
        {
            // If this throws, the shared environment is used instead, and the assets host mapping
            // below is not applied.
            var env = await CoreWebView2Environment.CreateWithOptionsAsync(null, userDataFolder, WebViewEnvironmentService.CreateEnvironmentOptions());
            await page.BrowserControl.EnsureCoreWebView2Async(env);

            // Map the app's own Assets folder to a virtual host
            var assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
            if (Directory.Exists(assetsPath))
            {
                // Lets pages load files from the app's Assets folder under the host name
                // assets.fendetro.
                page.BrowserControl.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "assets.fendetro",
                    assetsPath,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
        }
        catch
        {
            // Fall back to the shared environment if the custom UserDataFolder fails
            var env = await WebViewEnvironmentService.GetEnvironmentAsync();
            await page.BrowserControl.EnsureCoreWebView2Async(env);
        }

        // The portal is added and activated only once its engine is ready. If the fallback also
        // throws, the portal is never added.
        Portals.Add(portal);
        
        ActivePortal = portal;
        PortalsChanged?.Invoke(this, EventArgs.Empty);

        return portal;
    }

    public async Task ClosePortalAsync(PortalItem portal)
    {
        // The index is taken before removal so the neighbour can take the closed tab's place.
        var idx = Portals.IndexOf(portal);
        if (idx < 0) return;

        Portals.Remove(portal);
        
        if (portal.PageView != null)
        {
            portal.PageView.Dispose();
            portal.PageView = null;
        }

        // Queue deletion of the User Data Folder for Private Portals
        if (portal.Kind == PortalKind.Private && !string.IsNullOrWhiteSpace(portal.UserDataFolder))
        {
            // Safety check: ensure the folder is actually our temp profile to prevent catastrophic deletion
            if (portal.UserDataFolder.Contains("PrivatePortals") || portal.UserDataFolder.Contains("SafePortals"))
            {
                var folderToDelete = portal.UserDataFolder;
                // Deletion runs in the background and is not awaited, so ClosePortalAsync does not
                // wait for the folder to go.
                _ = Task.Run(() =>
                {
                    try 
                    { 
                        if (Directory.Exists(folderToDelete))
                            Directory.Delete(folderToDelete, true); 
                    } 
                    catch { /* Ignore file locks or permissions issues for temp private data */ }
                });
            }
        }

        // Handle Active Portal re-assignment ONLY after cleanup is queued
        if (ActivePortal == portal)
        {
            if (Portals.Count > 0)
            {
                // Closing the last of 3 (index 2) leaves 2 portals, and clamp(2, 0, 1) selects
                // index 1.
                var nextIdx = Math.Clamp(idx, 0, Portals.Count - 1);
                ActivePortal = Portals[nextIdx];
            }
            else
            {
                // If this is happening because the app is closing, DO NOT create a new portal.
                if (!IsShuttingDown)
                    await CreatePortalAsync("", PortalKind.Private);
            }
        }

        PortalsChanged?.Invoke(this, EventArgs.Empty);
    }
    
    /// <summary>Closes every open Private Portal, wiping its tab state. Returns how many were wiped.</summary>
    public async Task<int> ResetPrivatePortalsAsync()
    {
        // A snapshot is needed because ClosePortalAsync changes Portals. A replacement portal
        // created while closing is neither closed nor counted.
        var privatePortals = Portals.Where(p => p.Kind == PortalKind.Private).ToList();
        foreach (var p in privatePortals)
        {
            await ClosePortalAsync(p);
        }
        return privatePortals.Count;
    }

    /// <summary>Clears cookies, cache, history and stored site data from every open portal's profile.</summary>
    public async Task WipeProfileDataAsync()
    {
        foreach (var portal in Portals.ToList())
        {
            var core = portal.PageView?.BrowserControl?.CoreWebView2;
            if (core == null) continue;
            try { await core.Profile.ClearBrowsingDataAsync(); }
            catch { }
        }
    }

    public void TogglePortalKind(PortalItem portal)
    {
        portal.Kind = portal.Kind == PortalKind.Public ? PortalKind.Private : PortalKind.Public;
        PortalsChanged?.Invoke(this, EventArgs.Empty);
    }
}
