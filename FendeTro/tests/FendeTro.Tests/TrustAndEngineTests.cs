using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro.Tests;

public class TrustTrackerTests
{
    [Fact]
    public void BadgesGoFromNewToSeenBeforeToTrusted()
    {
        var trust = new TrustTracker();
        Assert.Equal(TrustBadgeLevel.NewSite, trust.GetBadge("example.org"));
        Assert.Equal(TrustBadgeLevel.NewSite, trust.RecordVisit("example.org"));
        Assert.Equal(TrustBadgeLevel.Visited, trust.RecordVisit("EXAMPLE.org"));
        Assert.Equal(TrustBadgeLevel.Visited, trust.GetBadge("example.org"));

        trust.SetTrusted("example.org", true);
        Assert.True(trust.IsTrusted("Example.Org"));
        Assert.Equal(TrustBadgeLevel.Trusted, trust.RecordVisit("example.org"));

        trust.SetTrusted("example.org", false);
        Assert.False(trust.IsTrusted("example.org"));
        Assert.Equal(TrustBadgeLevel.Visited, trust.GetBadge("example.org"));
        Assert.Equal(TrustBadgeLevel.NewSite, trust.RecordVisit(" "));
    }

    [Fact]
    public void WipeForgetsTrustedAndVisitedSites()
    {
        var trust = new TrustTracker();
        trust.RecordVisit("seen.example");
        trust.SetTrusted("trusted.example", true);
        trust.WipePermanent();
        Assert.Empty(trust.TrustedHosts);
        Assert.Equal(TrustBadgeLevel.NewSite, trust.GetBadge("seen.example"));
    }
}

public class SearchEngineServiceTests
{
    [Fact]
    public void ChosenEngineBuildsTheSearchAddress()
    {
        var engines = new SearchEngineService();
        Assert.Equal("duckduckgo", engines.CurrentId);
        Assert.False(engines.SetEngine("no-such-engine"));
        Assert.Equal("duckduckgo", engines.CurrentId);

        Assert.True(engines.SetEngine("Bing"));
        Assert.Equal("bing", engines.CurrentId);
        Assert.Equal("https://www.bing.com/search?q=cat%20%26%20dog", engines.BuildSearchUrl("  cat & dog "));
        Assert.True(NavigationService.TryResolveInput("cat food", engines.Current.SearchTemplate, out var url, out _));
        Assert.Equal("https://www.bing.com/search?q=cat%20food", url);
    }

    [Fact]
    public void AddedEnginesCanBeChosenAndRemovedButBuiltInOnesStay()
    {
        var engines = new SearchEngineService();
        Assert.Null(SearchEngine.TryFromAddress("https://search.example/?q="));
        Assert.Null(SearchEngine.TryFromAddress("ftp://search.example/?q=%s"));
        Assert.Null(SearchEngine.TryFromAddress("https://search.example/{1}?q=%s"));
        var custom = SearchEngine.TryFromAddress("https://Search.Example/find?q=%s")!;
        Assert.Equal(("search.example", "https://Search.Example/find?q={0}"), (custom.Id, custom.SearchTemplate));

        Assert.True(engines.AddCustom(custom));
        Assert.False(engines.AddCustom(custom));
        Assert.False(engines.AddCustom(SearchEngine.TryFromAddress("https://www.bing.com/search?q=%s")! with { Id = "other" }));
        Assert.True(engines.SetEngine("search.example"));
        Assert.Equal("https://Search.Example/find?q=news", engines.BuildSearchUrl("news"));

        Assert.False(engines.Remove("google"));
        Assert.True(engines.Remove("search.example"));
        Assert.Equal("duckduckgo", engines.CurrentId);
        Assert.DoesNotContain(engines.All, e => e.Id == "search.example");
    }
}
