namespace FendeTro.Services;

public sealed class UpdateInfo
{
    public long FileSizeBytes { get; set; }
    public string Version { get; set; } = "1.0.0";
    public string ReleaseNotes { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
}
