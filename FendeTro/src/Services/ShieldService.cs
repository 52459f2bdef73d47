using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FendeTro.Services;

/// <summary>
/// Decides which subresource requests to block, either by host domain or by text in the URL path.
/// </summary>
public sealed class ShieldService
{
    private readonly List<string> _blockedHosts = new();
    private readonly List<string> _blockedPathParts = new();

    /// <summary>
    /// Entries are lowercased here so ShouldBlock can compare ordinally. Each call appends, so
    /// calling twice duplicates entries without changing any result.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Embedded seed list.
            string seed = @"{
  ""version"": 1,
  ""hosts"": [
    ""doubleclick.net"",""googlesyndication.com"",""googleadservices.com"",""adservice.google.com"",
    ""googletagmanager.com"",""googletagservices.com"",""google-analytics.com"",
    ""adnxs.com"",""adsrvr.org"",""rubiconproject.com"",""pubmatic.com"",""openx.net"",
    ""criteo.com"",""criteo.net"",""taboola.com"",""outbrain.com"",""scorecardresearch.com"",
    ""hotjar.com"",""mixpanel.com"",""segment.io"",""facebook.net"",""amazon-adsystem.com"",
    ""casalemedia.com"",""moatads.com"",""adform.net"",""smartadserver.com"",""teads.tv"",
    ""zemanta.com"",""quantserve.com"",""chartbeat.com"",""crazyegg.com"",""fullstory.com"",
    ""newrelic.com"",""2mdn.net"",""yieldmo.com"",""sharethrough.com"",""sovrn.com"",""lijit.com""
  ],
  ""pathPatterns"": [
    ""/ads/"",""/adserver/"",""/adframe"",""doubleclick"",""/pixel.gif"",""/px.gif"",""/beacon"",""analytics.js"",""gtag""
  ]
}";
            using var doc = JsonDocument.Parse(seed);
            if (doc.RootElement.TryGetProperty("hosts", out var hosts))
            {
                foreach (var h in hosts.EnumerateArray())
                    _blockedHosts.Add(h.GetString()!.ToLowerInvariant());
            }
            if (doc.RootElement.TryGetProperty("pathPatterns", out var paths))
            {
                foreach (var p in paths.EnumerateArray())
                    _blockedPathParts.Add(p.GetString()!.ToLowerInvariant());
            }
        }
        catch { }
        await RefreshAsync();
    }

    public IReadOnlyCollection<string> BlockedHosts => _blockedHosts;

    private static string CachePath => Path.Combine(AppDataHelper.LocalFolderPath, "blocklist-cache.txt");

    /// <summary>
    /// Adds the hosts of the block list at ShieldSettings.BlockListUrl. The downloaded copy is
    /// kept, and fetched again once it is older than RefreshIntervalDays (never while that is
    /// negative) or was made for another address. Without a connection the kept copy is used.
    /// </summary>
    public async Task RefreshAsync()
    {
        var settings = ShieldSettingsStore.Current;
        var url = (settings.BlockListUrl ?? "").Trim();
        if (url.Length == 0) return;

        string? kept = File.Exists(CachePath) ? await File.ReadAllTextAsync(CachePath) : null;
        var header = "# " + url + "\n";
        if (kept != null && !kept.StartsWith(header, StringComparison.Ordinal)) kept = null;
        var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath);
        if (kept == null || (settings.RefreshIntervalDays >= 0 && age >= TimeSpan.FromDays(settings.RefreshIntervalDays)))
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                kept = header + await http.GetStringAsync(url);
                await File.WriteAllTextAsync(CachePath, kept);
            }
            catch { }
        }
        if (kept != null) AddList(kept);
    }

    /// <summary>
    /// Reads a block list: the JSON form of the built-in list, or one entry a line as a plain
    /// host, a hosts-file line ("0.0.0.0 host") or an adblock host rule ("||host^").
    /// </summary>
    public void AddList(string text)
    {
        var hosts = new List<string>();
        if (text.TrimStart().StartsWith('{'))
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("hosts", out var list))
                hosts.AddRange(list.EnumerateArray().Select(h => h.GetString() ?? ""));
        }
        else
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] is '#' or '!' or '[') continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var host = parts.Length > 1 ? parts[1] : parts[0];
                if (host.StartsWith("||", StringComparison.Ordinal)) host = host[2..].TrimEnd('^');
                hosts.Add(host);
            }
        }
        foreach (var host in hosts.Select(h => h.Trim().ToLowerInvariant()))
        {
            if (host.Contains('.') && !host.Contains('/') && !_blockedHosts.Contains(host)) _blockedHosts.Add(host);
        }
    }

    /// <summary>
    /// True when a request goes to another site than the page's own, compared by the last two
    /// labels of each host, so "cdn.news.example" and "www.news.example" are one site.
    /// </summary>
    public static bool IsThirdParty(Uri request, Uri page)
    {
        static string Site(string host)
        {
            var labels = host.ToLowerInvariant().Split('.');
            return labels.Length <= 2 ? host.ToLowerInvariant() : string.Join('.', labels[^2..]);
        }
        return !string.Equals(Site(request.Host), Site(page.Host), StringComparison.Ordinal);
    }

    public bool ShouldBlock(Uri uri, CoreWebView2WebResourceContext context)
    {
        // Typing a listed site's address still loads it. Only the resources that page requests are
        // checked.
        if (context == CoreWebView2WebResourceContext.Document)
            return false; // never block the main page navigation
        // A relative Uri throws on Host. Any such error lets the request through.
        try
        {
            string host = uri.Host.ToLowerInvariant();
            // Matches the host itself or any subdomain, so "stats.g.doubleclick.net" matches. The
            // leading dot keeps "notcriteo.com" from matching "criteo.com".
            foreach (string blockedHost in _blockedHosts)
                if (host == blockedHost || host.EndsWith("." + blockedHost, StringComparison.Ordinal))
                    return true;

            // Only the path is checked, not the query string. Matching is by substring, so
            // "/js/gtag.js" matches "gtag".
            string path = uri.AbsolutePath.ToLowerInvariant();
            foreach (string part in _blockedPathParts)
                if (path.Contains(part, StringComparison.Ordinal))
                    return true;

            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Null content together with status 204 gives the page an empty reply.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateBlockResponse(CoreWebView2 webView)
    {
        // 204 No Content with an empty body.
        return webView.Environment.CreateWebResourceResponse(
            null, 204, "Blocked", "Content-Type: text/plain");
    }
}
