/*
 * Immutable description of an update. Every member is required except Notes, including the
 * expected SHA-256 and the cached installer path.
 */
namespace WelriDor.Models;

public sealed class UpdateCheckResult
{
    public required string LocalVersion { get; init; }

    public required string LatestVersion { get; init; }

    public required string DownloadUrl { get; init; }

    public required string Sha256 { get; init; }

    public string? Notes { get; init; }

    public required string CachedInstallerPath { get; init; }
}
