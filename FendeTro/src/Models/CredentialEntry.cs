using System.Text.Json.Serialization;

namespace FendeTro.Models;

/// <summary>
/// One saved sign-in, or a saved card kept in the same vault. Only the encrypted forms are
/// written to disk; Password and CardDetails live in memory.
/// </summary>
public sealed class CredentialEntry
{
    public int Id { get; set; }
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public string EncryptedCard { get; set; } = "";

    [JsonIgnore] public string Title { get => SiteName; set => SiteName = value; }
    [JsonIgnore] public string Url { get => SiteUrl; set => SiteUrl = value; }
    [JsonIgnore] public string Password { get; set; } = "";
    [JsonIgnore] public CardDetails? CardDetails { get; set; }
}
