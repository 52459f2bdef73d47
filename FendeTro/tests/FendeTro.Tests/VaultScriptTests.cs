using System.Text.Json;
using System.Text.RegularExpressions;
using FendeTro.Models;
using FendeTro.Services;

namespace FendeTro.Tests;

public class VaultScriptTests
{
    [Theory]
    [InlineData("4111 1111 1111 1111", true)]
    [InlineData("378282246310005", true)]
    [InlineData("4111111111111112", false)]
    [InlineData("12345678901", false)]
    [InlineData("41111111111111111111", false)]
    [InlineData("", false)]
    public void CardNumberCheckOfTheStartPage(string typed, bool valid)
    {
        // The start page keeps the digits only, as MainWindow does before the check.
        var digits = Regex.Replace(typed, @"\D", "");
        Assert.Equal(valid, NavigationService.IsValidCreditCardNumber(digits));
    }

    /// <summary>The script's string literals, read back as JSON strings.</summary>
    private static List<string> Literals(string script)
        => Regex.Matches(script, "\"(?:[^\"\\\\]|\\\\.)*\"").Select(m => JsonSerializer.Deserialize<string>(m.Value)!).ToList();

    [Fact]
    public void SignInFillKeepsQuotesAndBackslashesInsideTheirStrings()
    {
        const string user = "o'brien\"s";
        const string password = "pa\"ss'); alert(1); //\\";
        var script = PasswordVaultService.BuildFillScript(user, password);
        var literals = Literals(script);
        Assert.Contains(password, literals);
        Assert.Contains(user, literals);
        // With the password's own JSON literal cut out, the injected call must not remain
        // anywhere; a leftover means a quote or backslash closed its string early.
        Assert.DoesNotContain("alert(1); //", script.Replace(JsonSerializer.Serialize(password), ""));
    }

    [Fact]
    public void CardFillKeepsQuotesAndBackslashesInTheNameInsideItsString()
    {
        var card = new CardDetails { Name = "Ann \"A\\B\" O'Neil", Number = "4111111111111111", ExpiryMonth = 3, ExpiryYear = 2031 };
        var script = CardVaultService.BuildCardFillScript(card);
        var literals = Literals(script);
        Assert.Contains(card.Name, literals);
        Assert.Contains("4111111111111111", literals);
        // Month 3 and year 2031 are expected as two-digit strings: 03 and 31.
        Assert.Contains("03", literals);
        Assert.Contains("31", literals);
    }
}
