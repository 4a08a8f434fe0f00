namespace WelriDor.Models;

public sealed class VersionRelease
{
    /// <summary>
    /// Every field except Notes defaults to an empty string, never null.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string? Notes { get; set; }
}
