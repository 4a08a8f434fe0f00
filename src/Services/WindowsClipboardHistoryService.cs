using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace WelriDor.Services;

/// <summary>
/// Laisse Win+V à WelriDor : désactive l'historique du presse-papiers de Windows et demande
/// à Explorer de libérer le raccourci Win+V.
/// </summary>
public sealed class WindowsClipboardHistoryService : IWindowsClipboardHistoryService
{
    private const string ClipboardKey = @"Software\Microsoft\Clipboard";
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\System";
    private const string ExplorerAdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    private readonly ILogger<WindowsClipboardHistoryService> _logger;

    public WindowsClipboardHistoryService(ILogger<WindowsClipboardHistoryService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns true once the per-user value is written. The machine policy is attempted only when
    /// running as administrator. Any registry exception returns false, with its text in the
    /// message.
    /// </summary>
    public bool TryDisableWindowsClipboardHistory(out string message)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so a machine without the key still gets
            // the value.
            using (var key = Registry.CurrentUser.CreateSubKey(ClipboardKey))
            {
                key.SetValue("EnableClipboardHistory", 0, RegistryValueKind.DWord);
            }

            // Writing under HKLM needs elevation. Checking first keeps a non-admin run from
            // throwing and reporting failure after the HKCU write has already succeeded.
            var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!isAdmin)
            {
                message = "EnableClipboardHistory=0 écrit (HKCU) ; stratégie HKLM ignorée (pas admin)";
                return true;
            }

            using (var policy = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                policy.SetValue("AllowClipboardHistory", 0, RegistryValueKind.DWord);
            }

            message = "EnableClipboardHistory=0 écrit (HKCU) ; AllowClipboardHistory=0 écrit (stratégie HKLM)";
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Désactivation de l'historique Windows impossible");
            message = "Désactivation de l'historique Windows impossible : " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only TextInputHost processes in this process's session are ended. A failure on one host is
    /// logged at debug level and the loop goes on, and the count includes successful kills only.
    /// </summary>
    public void RestartClipboardUiHosts()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            var session = self.SessionId;
            var ended = 0;
            foreach (var host in Process.GetProcessesByName("TextInputHost"))
            {
                using (host)
                {
                    try
                    {
                        // Reading SessionId or killing can throw for an exited or inaccessible
                        // process, so both stay inside the per-host try.
                        if (host.SessionId != session) continue;
                        host.Kill();
                        ended++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Arrêt de TextInputHost ignoré");
                    }
                }
            }

            _logger.LogInformation("Hôtes du panneau Win+V relancés : {Count} TextInputHost arrêté(s)", ended);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relance des hôtes du panneau Win+V impossible");
        }
    }

    public bool TryReleaseWinVFromExplorer(out string message)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ExplorerAdvancedKey);
            // A missing or non-string value reads as empty, so the first write stores just "V".
            var current = key.GetValue("DisabledHotkeys") as string ?? string.Empty;
            // The check is a case-sensitive character match. It keeps repeated calls from
            // appending V again. For example, "X" becomes "XV" once, then stays unchanged.
            if (current.Contains('V'))
            {
                message = "Win+V déjà libéré par Explorer (DisabledHotkeys contient V)";
                return true;
            }

            key.SetValue("DisabledHotkeys", current + "V", RegistryValueKind.String);
            message = "DisabledHotkeys=" + current + "V écrit : effectif au prochain démarrage d'Explorer ; d'ici là, le hook Win+V prend le relais";
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Libération de Win+V par Explorer impossible");
            message = "Libération de Win+V impossible : " + ex.Message;
            return false;
        }
    }
}
