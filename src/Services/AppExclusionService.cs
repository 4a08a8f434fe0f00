/*
 * Decides whether the process behind the clipboard is one whose clipboard content must be left
 * alone, and lists visible windows so the user can pick processes to exclude. Both paths resolve a
 * window handle to a process file name, following UWP frame hosts to the hosted app. The built-in
 * password manager list is checked before the user rules from settings. Native failures at any
 * step yield null or an empty title and are treated as "not excluded".
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using WelriDor.Models;
using WelriDor.Services.Native;

namespace WelriDor.Services;

/// <summary>
/// Exclusion des applications sensibles (gestionnaires de mots de passe). Le processus exclu
/// est résolu à la demande : propriétaire du presse-papiers, sinon fenêtre au premier plan.
/// Aucune surveillance permanente n'est nécessaire, aucune lecture du contenu du presse-papiers.
/// </summary>
public sealed class AppExclusionService : IAppExclusionService
{
    private readonly ISettingsService _settings;
    private readonly ILogger<AppExclusionService> _logger;

    public AppExclusionService(ISettingsService settings, ILogger<AppExclusionService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Built-in matches win before user rules are read, and the window title is read only when
    /// there is at least one rule. A rule whose process name matches and whose title filter is
    /// blank excludes every window of that process. With ProcessName "chrome.exe" and TitleContains
    /// "vault", only Chrome windows whose title contains "Vault" in any case are excluded.
    /// </summary>
    public bool IsClipboardOwnerExcluded()
    {
        var owner = NativeMethods.GetClipboardOwner();
        if (owner == IntPtr.Zero)
        {
            // Le propriétaire du presse-papiers n'est pas toujours exposé (délégation delayed
            // rendering côté Windows) : repli sur la fenêtre au premier plan.
            owner = NativeMethods.GetForegroundWindow();
        }
        if (owner == IntPtr.Zero) return false;

        var processName = ResolveProcessFileName(owner);
        // A process that cannot be opened or queried counts as not excluded.
        if (processName is null) return false;

        if (BuiltInExclusions.Matches(processName)) return true;

        var rules = _settings.Current.Exclusions;
        if (rules is null || rules.Count == 0) return false;

        var title = ReadTitle(owner);
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.ProcessName)) continue;
            if (!processName.Equals(rule.ProcessName, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(rule.TitleContains)) return true;
            if (title.Contains(rule.TitleContains, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reduces user input to a bare file name. For "\"C:\\Apps\\Foo\"" the spaces and quotes are
    /// trimmed, the path is dropped and the result is "Foo.exe". A name that already contains a
    /// dot, such as "my.app", keeps its extension.
    /// </summary>
    public string? NormalizeProcessName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var name = Path.GetFileName(raw.Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(name) || name.Length > 260) return null;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        // Adding ".exe" gives the same file-name form that ResolveProcessFileName returns, which
        // is the form the rule loop compares.
        if (!name.Contains('.')) name += ".exe";
        return name;
    }

    public bool IsSelfProcess(string processName)
        => processName.Equals(SelfFileName(), StringComparison.OrdinalIgnoreCase);

    public bool IsBuiltInPasswordManager(string processName) => BuiltInExclusions.Matches(processName);

    public IReadOnlyList<VisibleWindowApp> ListVisibleApps()
    {
        var found = new List<VisibleWindowApp>();
        try
        {
            NativeMethods.EnumWindowsProc callback = (hwnd, _) =>
            {
                // Returning true moves on to the next window, and returning false stops the
                // enumeration.
                if (!NativeMethods.IsWindowVisible(hwnd)) return true;
                // Fenêtres propriétaires exclues : barres, tooltips, overlays.
                if (NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != IntPtr.Zero) return true;
                var title = ReadTitle(hwnd);
                if (string.IsNullOrWhiteSpace(title)) return true;
                var processName = ResolveProcessFileName(hwnd);
                if (processName is null) return true;
                if (IsSelfProcess(processName) || BuiltInExclusions.Matches(processName)) return true;
                found.Add(new VisibleWindowApp(processName, title));
                // The scan stops after 200 kept windows.
                return found.Count < 200;
            };
            NativeMethods.EnumWindows(callback, IntPtr.Zero);
            // Keeps the delegate reachable until EnumWindows has returned, so it is not collected
            // while native code still calls it.
            GC.KeepAlive(callback);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Liste des fenêtres visibles indisponible");
            return Array.Empty<VisibleWindowApp>();
        }

        // One entry per process, case-insensitive, keeping its shortest window title, then sorted
        // by process name.
        return found
            .GroupBy(app => app.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(a => a.WindowTitle.Length).First())
            .OrderBy(app => app.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string SelfFileName()
    {
        var path = Environment.ProcessPath;
        var name = path is null ? null : Path.GetFileName(path);
        // Falls back to a fixed name when the executable path is unavailable.
        return string.IsNullOrWhiteSpace(name) ? "WelriDor.exe" : name;
    }

    private static string? ResolveProcessFileName(IntPtr hwnd)
    {
        var name = QueryProcessFileName(hwnd);
        if (name is null) return null;
        // Only the frame host needs the child lookup. Every other name is returned as is.
        if (!name.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)) return name;

        // Applications UWP : le conteneur ne dit rien, l'hôte réel est une fenêtre enfant.
        string? hosted = null;
        NativeMethods.EnumWindowsProc callback = (child, _) =>
        {
            var childName = QueryProcessFileName(child);
            if (childName is null || childName.Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            hosted = childName;
            // The first child owned by a different process wins, and false ends the enumeration.
            return false;
        };
        NativeMethods.EnumChildWindows(hwnd, callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        // If no child belongs to another process, the frame host name itself is returned.
        return hosted ?? name;
    }

    private static string? QueryProcessFileName(IntPtr hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return null;
        // Limited query rights are enough to read the image path. A zero handle means access was
        // denied or the process is gone.
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // The buffer size goes in, and the call writes back the number of characters actually
            // copied.
            var length = sb.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(handle, 0, sb, ref length)) return null;
            var fileName = Path.GetFileName(sb.ToString());
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }
        finally
        {
            // The handle is closed on every path, including early returns inside the try.
            NativeMethods.CloseHandle(handle);
        }
    }

    private static string ReadTitle(IntPtr hwnd)
    {
        var sb = new StringBuilder(512);
        // Titles longer than the buffer are cut. A window without a title yields an empty string.
        NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString().Trim();
    }
}
