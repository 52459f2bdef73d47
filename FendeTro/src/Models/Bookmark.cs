namespace FendeTro.Models;

/// <summary>
/// Plain data holder; every string defaults to empty rather than null.
/// </summary>
public sealed class Bookmark
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string FaviconUrl { get; set; } = "";
    /// <summary>The named portal the bookmark belongs to, if any.</summary>
    public string Instance { get; set; } = "";
}
