namespace FendeTro.Services;

public sealed class UpdateInfo
{
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Kept when the manifest omits the field; it is parsed with System.Version.
    /// </summary>
    public string Version { get; set; } = "1.0.0";
    public string ReleaseNotes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    /// <summary>The installer's SHA-256 in hex; a download that does not match it is never run.</summary>
    public string Sha256 { get; set; } = "";
}
