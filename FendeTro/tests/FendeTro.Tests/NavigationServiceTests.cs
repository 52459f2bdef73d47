using FendeTro.Services;

namespace FendeTro.Tests;

public class NavigationServiceTests
{
    private const string Search = "https://search.example/?q={0}";

    [Theory]
    [InlineData("https://example.org/news?id=1", "https://example.org/news?id=1", false)]
    [InlineData("  example.org/news  ", "https://example.org/news", false)]
    [InlineData("cat food", "https://search.example/?q=cat%20food", true)]
    [InlineData("localhost", "https://search.example/?q=localhost", true)]
    [InlineData("javascript:alert(1)", "https://search.example/?q=javascript%3Aalert%281%29", true)]
    [InlineData("mailto:someone@example.org", "https://search.example/?q=mailto%3Asomeone%40example.org", true)]
    public void TypedInputBecomesAnAddressOrASearch(string input, string expected, bool expectedSearch)
    {
        Assert.True(NavigationService.TryResolveInput(input, Search, out var destination, out var isSearch));
        Assert.Equal(expected, destination);
        Assert.Equal(expectedSearch, isSearch);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(null)]
    public void BlankInputOpensNothing(string? input)
    {
        Assert.False(NavigationService.TryResolveInput(input, Search, out _, out _));
    }

    [Fact]
    public void PlainHttpIsUpgradedButHttpsAndThisMachineAreNot()
    {
        Assert.True(NavigationService.TryUpgradeToHttps("http://example.org/a?b=1", out var secure));
        Assert.Equal("https://example.org/a?b=1", secure);
        Assert.True(NavigationService.TryUpgradeToHttps("http://example.org:8080/", out var withPort));
        Assert.Equal("https://example.org:8080/", withPort);
        Assert.False(NavigationService.TryUpgradeToHttps("https://example.org/", out _));
        Assert.False(NavigationService.TryUpgradeToHttps("http://localhost:5000/", out _));
        Assert.False(NavigationService.TryUpgradeToHttps("about:blank", out _));
    }

    [Theory]
    [InlineData("xn--pple-43d.com")]
    [InlineData("203.0.113.7")]
    [InlineData("secure-login-verify-account-update.example")]
    [InlineData("a.b.c.d.e.f.example")]
    public void HostsThatHideWhatTheyAreAreStopped(string host)
    {
        Assert.True(NavigationService.IsSuspiciousHost(host, out var reason));
        Assert.False(string.IsNullOrWhiteSpace(reason));
    }

    [Theory]
    [InlineData("www.example.org")]
    [InlineData("news.example.co.uk")]
    [InlineData("127.0.0.1")]
    [InlineData("")]
    public void OrdinaryHostsPass(string host)
    {
        Assert.False(NavigationService.IsSuspiciousHost(host, out _));
    }

    [Theory]
    [InlineData("https://example.org/", "example.org")]
    [InlineData("https://user:secret@example.org/a/b?c=d#top", "example.org/a/b?c=d#top")]
    [InlineData("http://example.org/page", "http://example.org/page")]
    [InlineData("https://example.org:8443/x", "example.org:8443/x")]
    public void AddressBoxShowsTheDisplayForm(string url, string shown)
    {
        Assert.Equal(shown, NavigationService.SanitizeUrlForDisplay(url));
    }
}
