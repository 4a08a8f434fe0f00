/*
 * Shows the application icon in the notification area through Shell_NotifyIcon and turns clicks on
 * it into events. Start receives the owner window, loads an icon, subclasses that window to catch
 * the callback message, then adds the icon; Stop removes the icon, removes the subclass and
 * releases the icon. A left click or double click raises OpenHistoryRequested, and a right click
 * opens a popup menu whose choice raises one of the three events. Events are raised from the owner
 * window's procedure, on that window's thread. _ownsIcon ensures that only icons this class loaded
 * get destroyed.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using WelriDor.Services.Native;

namespace WelriDor.Services;

/// <summary>
/// Icône systray 100% native, sans lib tierce : Shell_NotifyIcon ajoute
/// l'icône ; un subclass comctl32 sur la fenêtre propriétaire interprète les
/// clics. Clic gauche → historique ; clic droit → menu Historique / Réglages /
/// Quitter.
/// </summary>
public sealed class TrayIconService : ITrayIconService, IDisposable
{
    /// <summary>
    /// Used both as the icon's uID and as the subclass id; Stop must pass the same value.
    /// </summary>
    private const uint TrayId = 1;

    private const uint NimAdd = 0;
    private const uint NimDelete = 2;
    private const uint NifMessage = 1;
    private const uint NifIcon = 2;
    private const uint NifTip = 4;
    /// <summary>
    /// WM_APP + 2, the message the shell sends to the owner window for icon mouse events;
    /// CreateData and SubclassWndProc must use the same value.
    /// </summary>
    private const uint TrayCallback = 0x8002;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmLButtonDblClk = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    private const int SmCxSmIcon = 49;
    private const uint ImageIcon = 1;
    private const uint LrLoadFromFile = 0x0010;
    private const int IdiApplication = 32512;
    private const uint MfString = 0;
    private const uint MfSeparator = 0x0800;
    private const uint TpmReturnCmd = 0x0100;
    /// <summary>
    /// Menu ids start at 1 because TrackPopupMenu with TPM_RETURNCMD returns 0 when the menu is
    /// dismissed.
    /// </summary>
    private const int MenuHistory = 1;
    private const int MenuSettings = 2;
    private const int MenuExit = 3;

    private readonly ILogger<TrayIconService> _logger;

    private nint _ownerHwnd;
    private nint _icon;
    /// <summary>
    /// True only for icons loaded from the file or extracted from the exe; the shared system icon
    /// must not be destroyed.
    /// </summary>
    private bool _ownsIcon;
    /// <summary>
    /// Set only after NIM_ADD succeeds, so after a failure a later Start call tries again.
    /// </summary>
    private bool _added;
    private bool _disposed;

    // Tenue d'une référence sur le delegate : le GC ne doit pas le
    // collecter pendant que Windows l'appelle.
    private SubclassProc? _subclassKeepAlive;

    [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, uint uIdSubclass, nint dwRefData);

    [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, uint uIdSubclass);

    [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
    private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "CreatePopupMenu", CharSet = CharSet.Unicode)]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenu", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

    [DllImport("user32.dll", EntryPoint = "DestroyMenu")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenu")]
    private static extern int TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public event EventHandler? OpenHistoryRequested;

    public event EventHandler? OpenSettingsRequested;

    public event EventHandler? ExitRequested;

    public TrayIconService(ILogger<TrayIconService> logger)
    {
        _logger = logger;
    }

    public void Start(nint ownerHwnd)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second call after a successful add, or a zero window handle, does nothing.
        if (_added || ownerHwnd == nint.Zero)
        {
            return;
        }

        _ownerHwnd = ownerHwnd;
        // Releases an icon left by an earlier failed attempt before loading a new one.
        ReleaseIcon();
        _icon = LoadAppIcon();

        _subclassKeepAlive = SubclassWndProc;
        // A failure here is only logged: the icon is still added, but its clicks reach no handler.
        if (!SetWindowSubclass(_ownerHwnd, _subclassKeepAlive, TrayId, nint.Zero))
        {
            _logger.LogWarning("SetWindowSubclass tray échoué — clics tray peut-être inactifs");
        }

        var data = CreateData("WelriDor");
        if (!NativeMethods.Shell_NotifyIcon(NimAdd, ref data))
        {
            _logger.LogWarning("Shell_NotifyIcon NIM_ADD échoué");
            return;
        }

        _added = true;
        _logger.LogInformation("Icône tray ajoutée");
    }

    public void Stop()
    {
        if (_added && _ownerHwnd != nint.Zero)
        {
            var data = CreateData(string.Empty);
            // The shell finds the icon to delete by window handle and uID; the tooltip text does
            // not matter.
            _ = NativeMethods.Shell_NotifyIcon(NimDelete, ref data);
            _added = false;
            _logger.LogInformation("Icône tray retirée");
        }

        if (_ownerHwnd != nint.Zero && _subclassKeepAlive != null)
        {
            // The same delegate and id given to SetWindowSubclass are required to remove it; the
            // field is cleared only afterwards.
            _ = RemoveWindowSubclass(_ownerHwnd, _subclassKeepAlive, TrayId);
            _subclassKeepAlive = null;
        }

        // Done after NIM_DELETE, so the shell no longer shows the icon handle being destroyed.
        ReleaseIcon();
    }

    /// <summary>
    /// Icône à la taille SM_CXSMICON : fichier d'icône en priorité, icône
    /// embarquée dans l'exe en repli, puis IDI_APPLICATION.
    /// </summary>
    private nint LoadAppIcon()
    {
        var size = NativeMethods.GetSystemMetrics(SmCxSmIcon);
        // Clamped so the icon is never requested below 16 pixels.
        if (size < 16)
        {
            size = 16;
        }

        // Fichier d'icône chargé à la petite taille système.
        if (AppIcon.FilePath is { } iconPath)
        {
            var fromFile = NativeMethods.LoadImage(
                nint.Zero,
                iconPath,
                ImageIcon,
                size,
                size,
                LrLoadFromFile);
            if (fromFile != nint.Zero)
            {
                _ownsIcon = true;
                return fromFile;
            }

            _logger.LogWarning("LoadImage de l'icône tray échoué");
        }

        // Repli : icône embarquée dans l'exe.
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(exe)
            && NativeMethods.ExtractIconEx(exe, 0, out var large, out var small, 1u) > 0)
        {
            // Example: at 24 pixels the large icon is kept if present; at 16 the small one is
            // kept.
            var pick = size > 16 && large != nint.Zero ? large : small;
            // Only one of the two extracted handles is kept, so the other is destroyed at once.
            var other = pick == large ? small : large;
            if (other != nint.Zero)
            {
                _ = NativeMethods.DestroyIcon(other);
            }

            if (pick != nint.Zero)
            {
                _ownsIcon = true;
                return pick;
            }
        }

        _ownsIcon = false;
        // Last resort: the shared system application icon, never destroyed.
        return NativeMethods.LoadIcon(nint.Zero, new nint(IdiApplication));
    }

    private void ReleaseIcon()
    {
        if (_ownsIcon && _icon != nint.Zero)
        {
            _ = NativeMethods.DestroyIcon(_icon);
        }

        _icon = nint.Zero;
        _ownsIcon = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Stop is reached only once; later calls to Start throw ObjectDisposedException.
        Stop();
    }

    private NativeMethods.NotifyIconData CreateData(string tip)
    {
        // Example: a 200-character tip keeps its first 127 characters, leaving room for the
        // terminating null in the standard 128-character tooltip field.
        return new NativeMethods.NotifyIconData
        {
            cbSize = Marshal.SizeOf<NativeMethods.NotifyIconData>(),
            hWnd = _ownerHwnd,
            uID = TrayId,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = TrayCallback,
            hIcon = _icon,
            szTip = tip.Length > 127 ? tip[..127] : tip,
        };
    }

    private nint SubclassWndProc(nint hWnd, uint msg, nint wParam, nint lParam, nint uIdSubclass, nint dwRefData)
    {
        // Seuls les événements de l'icône (message de rappel) sont traités ;
        // les autres messages suivent le traitement par défaut.
        if (msg == TrayCallback)
        {
            // The low word of lParam holds the mouse message; for example, 0x0205 means the right
            // button was released.
            var ev = (uint)lParam & 0xFFFF;
            if (ev is WmLButtonUp or WmLButtonDblClk)
            {
                OpenHistoryRequested?.Invoke(this, EventArgs.Empty);
                // Returning zero consumes the message, so default processing does not run.
                return nint.Zero;
            }

            if (ev == WmRButtonUp)
            {
                ShowContextMenu();
                return nint.Zero;
            }
        }

        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void ShowContextMenu()
    {
        var menu = CreatePopupMenu();
        if (menu == nint.Zero)
        {
            return;
        }

        _ = AppendMenu(menu, MfString, MenuHistory, "Historique");
        _ = AppendMenu(menu, MfString, MenuSettings, "Réglages");
        _ = AppendMenu(menu, MfSeparator, 0, string.Empty);
        _ = AppendMenu(menu, MfString, MenuExit, "Quitter");

        // The menu opens at the pointer position at the moment of the click.
        _ = NativeMethods.GetCursorPos(out var point);
        // Premier plan avant le popup, sinon le menu ne se ferme pas au clic
        // ailleurs. TPM_RETURNCMD : l'élément choisi est la valeur de retour.
        _ = SetForegroundWindow(_ownerHwnd);
        // Blocks until the menu closes; the result is the chosen id, or 0 if dismissed.
        var chosen = TrackPopupMenu(
            menu,
            TpmReturnCmd,
            point.X,
            point.Y,
            0,
            _ownerHwnd,
            nint.Zero);
        // Libéré aussitôt : le clic droit suivant recrée le menu.
        _ = DestroyMenu(menu);

        // A result of 0 matches no case, so dismissing the menu raises nothing.
        switch (chosen)
        {
            case MenuHistory:
                _logger.LogInformation("Menu tray : Historique");
                OpenHistoryRequested?.Invoke(this, EventArgs.Empty);
                break;
            case MenuSettings:
                _logger.LogInformation("Menu tray : Réglages");
                OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
                break;
            case MenuExit:
                _logger.LogInformation("Menu tray : Quitter");
                ExitRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nint uIdSubclass, nint dwRefData);
}
