/*
 * Update steps as the signatures chain them. CheckForUpdateAsync returns an UpdateCheckResult or
 * null, and DownloadAsync takes that result and returns a string. VerifyHashAsync checks a file
 * against a SHA-256 string, and InstallAndRestartAsync returns an UpdateInstallResult. Each step
 * accepts a cancellation token.
 */
using WelriDor.Models;

namespace WelriDor.Services;

public interface IUpdateService
{
    /// <summary>Sortie propre de l'app avant le lancement de l'installeur.</summary>
    Action? CleanExitRequested { get; set; }

    Task<UpdateCheckResult?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task<string> DownloadAsync(
        UpdateCheckResult update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    Task<bool> VerifyHashAsync(string filePath, string expectedSha256, CancellationToken cancellationToken = default);

    Task<UpdateInstallResult> InstallAndRestartAsync(
        string installerPath,
        string? expectedSha256 = null,
        CancellationToken cancellationToken = default);
}
