using System.Diagnostics;

namespace Garnono;

/// <summary>
/// Notes each fill on the page in the debug log: where it ran and how it went. Never the
/// name, password or card number that was filled.
/// </summary>
public static class AutoFillInteropLogger
{
    public static void LogCredentialInjection(string pageUrl, string outcome, bool hasUsername, bool hasPassword)
        => Debug.WriteLine($"Autofill sign-in on {Origin(pageUrl)}: {outcome} (username: {hasUsername}, password: {hasPassword})");

    public static void LogCardFillResult(string pageUrl, bool schemeDetected, bool ok)
        => Debug.WriteLine($"Autofill card on {Origin(pageUrl)}: {(ok ? "filled" : "failed")} (card kind known: {schemeDetected})");

    private static string Origin(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : url;
}
