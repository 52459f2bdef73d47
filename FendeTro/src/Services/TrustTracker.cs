using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FendeTro.Models;
using Windows.Storage;

namespace FendeTro.Services;

/// <summary>
/// Remembers which sites the user has visited and which they have trusted,
/// and answers the badge question for any URL.
/// Saved to trust-data.json in local app data, restored at startup.
/// </summary>
public sealed class TrustTracker
{
    private const string FileName = "trust-data.json";

    /// <summary>
    /// Host lookups ignore case, so "Example.com" and "example.com" share one entry.
    /// </summary>
    private readonly HashSet<string> _visited = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _trusted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>One save at a time, so an older snapshot never overwrites a newer one.</summary>
    private readonly System.Threading.SemaphoreSlim _saveLock = new(1, 1);

    private sealed class TrustData
    {
        public List<string> Visited { get; set; } = new();
        public List<string> Trusted { get; set; } = new();
    }

    /// <summary>
    /// Loads visited and trusted sites from local app data.
    /// Call once at startup, before windows are created.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            var file = await folder.GetFileAsync(FileName);
            string json = await FileIO.ReadTextAsync(file);
            var data = JsonSerializer.Deserialize<TrustData>(json);
            if (data != null)
            {
                // Merges into whatever the sets already hold; null lists in a hand-edited file are
                // skipped.
                if (data.Visited != null) _visited.UnionWith(data.Visited);
                if (data.Trusted != null) _trusted.UnionWith(data.Trusted);
            }
        }
        catch (FileNotFoundException)
        {
            // First run; nothing saved yet.
        }
        catch
        {
            // Unreadable file; start fresh. Never block the browser.
        }
    }

    /// <summary>
    /// Records a page load for the given host and returns its badge.
    /// Hosts the user has marked trusted always report Trusted.
    /// </summary>
    public TrustBadgeLevel RecordVisit(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return TrustBadgeLevel.NewSite;
        // Add returns false when the host was already present, so this is true on a repeat visit.
        bool wasVisited = !_visited.Add(host);
        // Not awaited: every visit rewrites the whole file, and SaveAsync swallows its own errors.
        _ = SaveAsync();
        // Trust outranks history, but the host has already been recorded as visited above.
        if (_trusted.Contains(host)) return TrustBadgeLevel.Trusted;
        return wasVisited ? TrustBadgeLevel.Visited : TrustBadgeLevel.NewSite;
    }

    public bool IsTrusted(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        return _trusted.Contains(host);
    }

    /// <summary>
    /// Returns the current badge for a host without marking it visited.
    /// </summary>
    public TrustBadgeLevel GetBadge(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return TrustBadgeLevel.NewSite;
        if (_trusted.Contains(host)) return TrustBadgeLevel.Trusted;
        return _visited.Contains(host) ? TrustBadgeLevel.Visited : TrustBadgeLevel.NewSite;
    }

    public void SetTrusted(string host, bool isTrusted)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        if (isTrusted) _trusted.Add(host); else _trusted.Remove(host);
        _ = SaveAsync();
    }

    /// <summary>Trusted and visited sites are all forgotten, and the saved file deleted.</summary>
    public void WipePermanent()
    {
        _visited.Clear();
        _trusted.Clear();
        // File.Delete does not throw for a missing file; any other error is ignored.
        try { File.Delete(Path.Combine(AppDataHelper.LocalFolderPath, FileName)); } catch { }
    }

    /// <summary>The hosts the person has trusted, for the start page.</summary>
    public IReadOnlyCollection<string> TrustedHosts => _trusted;

    private async Task SaveAsync()
    {
        await _saveLock.WaitAsync();
        try
        {
            // The lists are copied inside the lock, so each write holds the sets as they were at
            // that moment.
            var data = new TrustData
            {
                Visited = _visited.ToList(),
                Trusted = _trusted.ToList()
            };
            string json = JsonSerializer.Serialize(data);
            var folder = await StorageFolder.GetFolderFromPathAsync(AppDataHelper.LocalFolderPath);
            // ReplaceExisting rewrites the whole file each time.
            var file = await folder.CreateFileAsync(FileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, json);
        }
        catch
        {
            // Saving trust data is best-effort; never block the browser.
        }
        finally { _saveLock.Release(); }
    }
}
