using FendeTro.Views;

namespace FendeTro.Models;

/// <summary>
/// A portal keeps its cookies (Trusted) or is wiped when it closes (Private). The other names
/// are the words some callers use for the same two kinds.
/// </summary>
public enum PortalKind
{
    Private = 0,
    Trusted = 1,
    Public = Trusted,
    Safe = Trusted,
    Temporary = Private,
    Volatile = Private,
    /// <summary>Never given to a portal, so every named portal can be removed.</summary>
    Default = 2
}

/// <summary>One browser tab: its page view, its kind and what it shows.</summary>
public sealed class PortalItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public PortalKind Kind { get; set; } = PortalKind.Private;
    public string ColorHex { get; set; } = "#3D6B8E";
    public string UserDataFolder { get; set; } = "";
    public bool IsActive { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public WebView2Page? PageView { get; set; }
}
