using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FendeTro.Services;

/// <summary>
/// Provides a shared WebView2 environment so every tab uses the same
/// user data folder, profile, cache, cookies, adblock state, and DoH settings.
/// Without this, each new WebView2 control could create its own environment
/// and split signed-in Google, YouTube, X, and adblock sessions across internal tabs.
/// </summary>
public static class WebViewEnvironmentService
{
    /// <summary>
    /// Lazy runs the factory once, and every caller awaits the same task, so one environment is
    /// shared. If creation throws, that failed task is shared as well.
    /// </summary>
    private static readonly Lazy<Task<CoreWebView2Environment>> _lazyEnvironment =
        new(CreateSharedEnvironmentAsync);

    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        return _lazyEnvironment.Value;
    }

    /// <summary>
    /// Builds CoreWebView2EnvironmentOptions including the secure DNS (DoH) arguments
    /// based on the user's ShieldSettingsStore preference.
    /// </summary>
    public static CoreWebView2EnvironmentOptions CreateEnvironmentOptions()
    {
        var options = new CoreWebView2EnvironmentOptions();
        string dohArgs = GetDohArguments(ShieldSettingsStore.Current.SecureDns);
        // Automatic yields an empty string, which leaves AdditionalBrowserArguments at its
        // WebView2 default.
        if (!string.IsNullOrEmpty(dohArgs))
            options.AdditionalBrowserArguments = dohArgs;
        return options;
    }

    /// <summary>
    /// Returns the Chromium --enable-features flag for the given DoH provider.
    /// Called once at WebView2 environment creation time (not reactive at runtime).
    /// Falls back to empty string when the user picked Automatic (the WebView2 default).
    /// </summary>
    public static string GetDohArguments(SecureDnsMode mode)
    {
        // The two providers differ only in the server URL, which is percent-encoded inside the
        // field-trial parameter.
        return mode switch
        {
            SecureDnsMode.Quad9 => "--enable-features=DnsOverHttps<DnsOverHttps " +
                "--force-fieldtrials=DnsOverHttps/Enabled " +
                "--force-fieldtrial-params=DnsOverHttps.Enabled:" +
                "server/https%3A%2F%2Fdns.quad9.net%2Fdns-query/method/POST",

            SecureDnsMode.CloudflareFamily => "--enable-features=DnsOverHttps<DnsOverHttps " +
                "--force-fieldtrials=DnsOverHttps/Enabled " +
                "--force-fieldtrial-params=DnsOverHttps.Enabled:" +
                "server/https%3A%2F%2Ffamily.cloudflare-dns.com%2Fdns-query/method/POST",

            _ => ""
        };
    }

    private static async Task<CoreWebView2Environment> CreateSharedEnvironmentAsync()
    {
        var environmentOptions = CreateEnvironmentOptions();
        // A fixed folder means every launch reopens the same profile, cookies and cache.
        string userDataFolder = Path.Combine(
           Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FendeTro",
            "UserEnvironment");

        return await CoreWebView2Environment.CreateWithOptionsAsync(
            browserExecutableFolder: null,
            userDataFolder: userDataFolder,
            options: environmentOptions);
    }
}
