using System.Text.Json;
using FendeTro.Services;
using Microsoft.Web.WebView2.Core;

namespace FendeTro.Tests;

[Collection("LocalFolder")]
public class ShieldTests
{
    private static async Task<ShieldService> LoadedShieldsAsync()
    {
        ShieldSettingsStore.Current.BlockListUrl = "";
        var shields = new ShieldService();
        await shields.LoadAsync();
        return shields;
    }

    [Theory]
    [InlineData("https://doubleclick.net/x.js", true)]
    [InlineData("https://stats.g.doubleclick.net/collect", true)]
    [InlineData("https://notcriteo.com/lib.js", false)]
    [InlineData("https://cdn.news.example/ads/banner.png", true)]
    [InlineData("https://cdn.news.example/js/gtag.js?id=1", true)]
    [InlineData("https://cdn.news.example/img/photo.png?ref=/ads/", false)]
    public async Task SubresourcesOfListedHostsAndPathsAreBlocked(string url, bool blocked)
    {
        var shields = await LoadedShieldsAsync();
        Assert.Equal(blocked, shields.ShouldBlock(new Uri(url), CoreWebView2WebResourceContext.Script));
    }

    [Fact]
    public async Task ThePageItselfIsNeverBlocked()
    {
        var shields = await LoadedShieldsAsync();
        Assert.False(shields.ShouldBlock(new Uri("https://doubleclick.net/"), CoreWebView2WebResourceContext.Document));
    }

    [Fact]
    public async Task AKeptBlockListIsAddedWithoutDownloadingIt()
    {
        var shields = await LoadedShieldsAsync();
        var before = shields.BlockedHosts.Count;
        var url = "https://lists.example/hosts.txt";
        File.WriteAllText(Path.Combine(AppDataHelper.LocalFolderPath, "blocklist-cache.txt"),
            "# " + url + "\n# comment\n0.0.0.0 tracker.example\n||pixel.example^\nplain.example\n! adblock comment\n");
        ShieldSettingsStore.Current.BlockListUrl = url;
        ShieldSettingsStore.Current.RefreshIntervalDays = -1;
        try
        {
            await shields.RefreshAsync();
        }
        finally
        {
            ShieldSettingsStore.Current.BlockListUrl = "";
            ShieldSettingsStore.Current.RefreshIntervalDays = 7;
        }

        Assert.Equal(before + 3, shields.BlockedHosts.Count);
        Assert.True(shields.ShouldBlock(new Uri("https://a.tracker.example/t.js"), CoreWebView2WebResourceContext.Image));
        Assert.True(shields.ShouldBlock(new Uri("https://pixel.example/p"), CoreWebView2WebResourceContext.Image));
    }

    [Fact]
    public void CookiesAreThirdPartyOnlyForOtherSites()
    {
        var page = new Uri("https://www.news.example/story");
        Assert.False(ShieldService.IsThirdParty(new Uri("https://cdn.news.example/a.js"), page));
        Assert.True(ShieldService.IsThirdParty(new Uri("https://tracker.example/a.js"), page));
    }

    [Fact]
    public async Task EveryShieldSettingIsSavedAndLoadedBack()
    {
        var path = Path.Combine(AppDataHelper.LocalFolderPath, "shield-settings.json");
        File.Delete(path);
        var changed = 0;
        Action count = () => changed++;
        ShieldSettingsStore.Changed += count;
        ShieldSettingsStore.Update(s =>
        {
            s.BlockAds = false;
            s.BlockPopups = false;
            s.TruthLens = false;
            s.SafeForms = false;
            s.HideScrollbar = true;
            s.SecureDns = SecureDnsMode.CloudflareFamily;
            s.BlockThirdPartyCookies = false;
            s.ResistFingerprinting = false;
            s.BlockListUrl = "https://lists.example/hosts.txt";
            s.RefreshIntervalDays = 30;
        });
        ShieldSettingsStore.Changed -= count;
        var saved = JsonSerializer.Serialize(ShieldSettingsStore.Current);
        for (var i = 0; i < 50 && (!File.Exists(path) || File.ReadAllText(path) != saved); i++) await Task.Delay(100);

        // Back to the defaults in memory, then loaded from the file.
        var defaults = new ShieldSettings();
        foreach (var property in typeof(ShieldSettings).GetProperties())
            property.SetValue(ShieldSettingsStore.Current, property.GetValue(defaults));
        await ShieldSettingsStore.LoadAsync();

        Assert.Equal(1, changed);
        Assert.Equal(saved, JsonSerializer.Serialize(ShieldSettingsStore.Current));
        foreach (var property in typeof(ShieldSettings).GetProperties())
            Assert.NotEqual(property.GetValue(defaults), property.GetValue(ShieldSettingsStore.Current));

        foreach (var property in typeof(ShieldSettings).GetProperties())
            property.SetValue(ShieldSettingsStore.Current, property.GetValue(defaults));
        File.Delete(path);
    }
}
