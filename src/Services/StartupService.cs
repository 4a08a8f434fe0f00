/*
 * Adds or removes the current executable in the per-user Run registry key according to one flag,
 * and logs failures instead of throwing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace WelriDor.Services;

/// <summary>
/// Ouverture au démarrage de Windows — clé HKCU Run.
/// Commande entre guillemets : le chemin d'installation peut contenir des espaces.
/// </summary>
public sealed class StartupService : IStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WelriDor";

    private readonly ILogger<StartupService> _logger;

    public StartupService(ILogger<StartupService> logger)
    {
        _logger = logger;
    }

    public void Apply(bool startWithWindows)
    {
        try
        {
            // Opens the key for writing, creating it when absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null)
            {
                return;
            }

            if (!startWithWindows)
            {
                // Removal succeeds even when no value exists, so disabling twice is harmless.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                _logger.LogInformation("Démarrage Windows retiré");
                return;
            }

            var exePath = Environment.ProcessPath;
            // ProcessPath can be null, and then nothing is written.
            if (string.IsNullOrWhiteSpace(exePath))
            {
                _logger.LogWarning("Chemin de l'exécutable indisponible — démarrage Windows non configuré");
                return;
            }

            // Example: C:\Program Files\W\W.exe is stored as "C:\Program Files\W\W.exe", quotes
            // included.
            key.SetValue(ValueName, $"\"{exePath}\"", RegistryValueKind.String);
            _logger.LogInformation("Démarrage Windows enregistré");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec écriture clé Run");
        }
    }
}
