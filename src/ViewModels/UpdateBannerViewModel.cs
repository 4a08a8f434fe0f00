/*
 * Drives the update InfoBar. PrepareAsync checks for an update, downloads it, verifies its hash
 * and posts each banner state to the UI thread. The Apply command then installs, and Postpone only
 * hides the banner. PrepareAsync sets _pending and _downloadTask, and ApplyAsync reads them.
 * Because the dispatcher is captured in the constructor, the instance must be created on the UI
 * thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.Logging;
using WelriDor.Models;
using WelriDor.Services;

namespace WelriDor.ViewModels;

public partial class UpdateBannerViewModel : ObservableObject
{
    private readonly IUpdateService _updates;
    private readonly ILogger<UpdateBannerViewModel> _logger;
    private readonly DispatcherQueue _dispatcher;
    private UpdateCheckResult? _pending;
    private Task<string?>? _downloadTask;
    /// <summary>
    /// Set to 1 by the first PrepareAsync call and never reset, so any later call returns at once,
    /// even after a failed or cancelled run.
    /// </summary>
    private int _prepareStarted;

    [ObservableProperty]
    private bool _isBannerOpen;

    [ObservableProperty]
    private string _bannerTitle = "Mise à jour disponible";

    [ObservableProperty]
    private string _bannerMessage = string.Empty;

    [ObservableProperty]
    private InfoBarSeverity _bannerSeverity = InfoBarSeverity.Informational;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _isInstallReady;

    public UpdateBannerViewModel(IUpdateService updates, ILogger<UpdateBannerViewModel> logger)
    {
        _updates = updates;
        _logger = logger;
        // GetForCurrentThread is null on a thread without a dispatcher queue, which makes
        // construction fail there.
        _dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("UpdateBannerViewModel doit être créé sur le thread UI.");
    }

    /// <summary>
    /// Prépare la mise à jour dès le démarrage ; l'install est bloquée tant que le hash
    /// n'est pas vérifié. L'installation attend la demande explicite de l'utilisateur.
    /// </summary>
    public async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _prepareStarted, 1) == 1) return;
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, so bound
            // properties are only changed inside TryEnqueue.
            var check = await _updates.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false);
            // A null result ends preparation without showing any banner.
            if (check is null) return;

            _pending = check;
            // The version is copied into a local so the queued lambdas do not depend on later
            // changes to _pending.
            var version = check.LatestVersion;

            _dispatcher.TryEnqueue(() =>
            {
                BannerSeverity = InfoBarSeverity.Informational;
                BannerTitle = "Mise à jour disponible";
                BannerMessage = $"Version {version} — téléchargement en cours…";
                IsInstallReady = false;
                IsBannerOpen = true;
            });

            // Le téléchargement reste indépendant de la bannière. ApplyAsync l'attend si
            // l'utilisateur demande l'installation avant la fin.
            _downloadTask = _updates.DownloadAsync(check, null, cancellationToken);
            var path = await _downloadTask.ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(path))
            {
                ShowError("Téléchargement impossible. Réessayez au prochain lancement.");
                return;
            }

            // The install stays disabled until the downloaded file matches check.Sha256.
            var hashOk = await _updates
                .VerifyHashAsync(path, check.Sha256, cancellationToken)
                .ConfigureAwait(false);
            if (!hashOk)
            {
                ShowError("Fichier de mise à jour invalide. Réessayez au prochain lancement.");
                return;
            }

            _dispatcher.TryEnqueue(() =>
            {
                BannerSeverity = InfoBarSeverity.Informational;
                BannerTitle = "Mise à jour prête";
                BannerMessage =
                    $"La version {version} est téléchargée. L'installation demandera l'autorisation Windows.";
                IsInstallReady = true;
                IsBannerOpen = true;
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged and shows no banner.
            _logger.LogInformation("Mise à jour : préparation annulée");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mise à jour : préparation");
            ShowError("Vérification de mise à jour interrompue.");
        }
    }

    /// <summary>
    /// Can be called from any thread because the property changes are queued on the UI dispatcher.
    /// It also disables the install.
    /// </summary>
    private void ShowError(string message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            BannerSeverity = InfoBarSeverity.Error;
            BannerTitle = "Mise à jour impossible";
            BannerMessage = message;
            IsInstallReady = false;
            IsBannerOpen = true;
        });
    }

    [RelayCommand]
    private void Postpone()
    {
        // _pending and readiness are kept. A download that is still running will reopen the banner
        // when PrepareAsync posts its next state.
        IsBannerOpen = false;
        _logger.LogInformation("Mise à jour : repoussée jusqu'au prochain démarrage (fichier en cache)");
    }

    private bool CanApply() => IsInstallReady && _pending is not null;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // A local copy keeps one consistent value across the awaits below.
        var pending = _pending;
        if (pending is null)
        {
            IsBannerOpen = false;
            return;
        }

        // Waits for the download that PrepareAsync started and checks its hash before installing.
        // ConfigureAwait(true) keeps execution on the UI thread, so properties are set directly
        // here.
        if (!IsInstallReady && _downloadTask is not null)
        {
            try
            {
                var path = await _downloadTask.ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(path)
                    || !await _updates.VerifyHashAsync(path, pending.Sha256).ConfigureAwait(true))
                {
                    ShowError("Téléchargement incomplet. Réessayez au prochain lancement.");
                    return;
                }
                IsInstallReady = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mise à jour : attente download avant install");
                ShowError("Téléchargement interrompu. Réessayez au prochain lancement.");
                return;
            }
        }

        var result = await _updates
            .InstallAndRestartAsync(pending.CachedInstallerPath, pending.Sha256)
            .ConfigureAwait(true);

        switch (result)
        {
            // A refused elevation keeps the install ready so the user can try again.
            case UpdateInstallResult.UacCancelled:
                BannerSeverity = InfoBarSeverity.Informational;
                BannerTitle = "Mise à jour prête";
                BannerMessage = "Autorisation Windows refusée. Vous pourrez réessayer plus tard.";
                IsInstallReady = true;
                IsBannerOpen = true;
                break;
            case UpdateInstallResult.MissingInstaller:
            case UpdateInstallResult.HashInvalid:
            case UpdateInstallResult.Failed:
                BannerSeverity = InfoBarSeverity.Error;
                BannerTitle = "Mise à jour impossible";
                BannerMessage = "L'installation n'a pas pu démarrer. Réessayez au prochain lancement.";
                // Installing stays possible only if the cached installer is still on disk.
                IsInstallReady = File.Exists(pending.CachedInstallerPath);
                IsBannerOpen = true;
                break;
            // A started install leaves the banner unchanged.
            case UpdateInstallResult.Started:
                break;
        }
    }
}
