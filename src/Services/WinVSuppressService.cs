/*
 * Detects Win+V system-wide and raises WinVPressed on the UI thread through two channels that can
 * be active at the same time. Start must run on a thread with a DispatcherQueue. It creates a
 * message-only window, retries RegisterHotKey on it, then installs a low-level keyboard hook whose
 * callback swallows V presses while a Windows key is held. Hotkey messages arrive in WndProc and
 * hook events in HookCallback, and both feed RaiseWinV. Pause silences only the hook, Resume
 * retries the hotkey if it was never obtained, and Stop and Dispose release the hotkey, the hook
 * and the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.Extensions.Logging;
using WelriDor.Services.Native;

namespace WelriDor.Services;

/// <summary>
/// Intercepte Win+V et le signale via <see cref="WinVPressed"/>.
///
/// Stratégie :
///  1. Fenêtre message dédiée + RegisterHotKey(MOD_WIN, VK_V) ; on retente au démarrage et
///     après Resume si le raccourci est encore pris par le shell.
///  2. Hook WH_KEYBOARD_LL installé depuis le thread UI, qui avale Win+V sans SendInput.
/// </summary>
public sealed class WinVSuppressService : IWinVSuppressService, IDisposable
{
    /// <summary>
    /// Links RegisterHotKey, UnregisterHotKey and the WM_HOTKEY wParam check in WndProc.
    /// </summary>
    private const int WinVHotkeyId = 42;
    /// <summary>
    /// High bit of the GetAsyncKeyState result, which is set while the key is currently down.
    /// </summary>
    private const int KeyDownMask = 0x8000;

    private readonly ILogger<WinVSuppressService> _logger;
    /// <summary>
    /// The delegates are held in fields so the garbage collector cannot reclaim them while native
    /// code still holds their function pointers.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _procKeepAlive;
    private NativeMethods.WndProc? _wndProcKeepAlive;
    private DispatcherQueue? _uiDispatcher;
    private IntPtr _hook;
    private IntPtr _hwnd;
    /// <summary>
    /// Stays true after Stop, so a later Start does not register the window class again.
    /// </summary>
    private bool _classRegistered;
    /// <summary>
    /// Windows-key state tracked from hook events. It can go stale when a key-up is missed, and
    /// HookCallback corrects that.
    /// </summary>
    private bool _winDown;
    private bool _disposed;
    private bool _hotkeyRegistered;
    private bool _paused;

    public bool IsActive { get; private set; }

    public event EventHandler? WinVPressed;

    public WinVSuppressService(ILogger<WinVSuppressService> logger) => _logger = logger;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsActive)
        {
            return;
        }

        // RaiseWinV marshals events back through the dispatcher captured here; calling Start off
        // the UI thread throws.
        _uiDispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("WinVSuppressService.Start nécessite le thread UI.");

        _procKeepAlive = HookCallback;
        _wndProcKeepAlive ??= WndProc; // la classe fenêtre garde le premier délégué
        EnsureMessageWindow();
        // Blocks the UI thread for up to 25 × 80 = 2000 ms while another owner holds the hotkey.
        // Failure is only logged, because the hook still covers Win+V.
        TryStealWinVHotkey(retries: 25, delayMs: 80);

        // The module handle falls back from the main module name to the process image and then to
        // user32.dll, so a non-zero handle reaches SetWindowsHookEx.
        var hMod = IntPtr.Zero;
        using (var process = Process.GetCurrentProcess())
        {
            hMod = NativeMethods.GetModuleHandle(process.MainModule?.ModuleName);
            if (hMod == IntPtr.Zero)
            {
                hMod = NativeMethods.GetModuleHandle(null);
            }

            if (hMod == IntPtr.Zero)
            {
                hMod = NativeMethods.GetModuleHandle("user32.dll");
            }
        }

        _hook = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_KEYBOARD_LL,
            _procKeepAlive,
            hMod,
            0);

        // Thread id 0 makes the hook global, and a failure throws with the Win32 error code.
        if (_hook == IntPtr.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "SetWindowsHookEx WH_KEYBOARD_LL échoué");
        }

        IsActive = true;
        _logger.LogInformation("Interception Win+V active (UI thread). RegisterHotKey={Hotkey}", _hotkeyRegistered);
    }

    public void Stop()
    {
        if (IsActive)
        {
            _logger.LogInformation("Interception Win+V arrêtée");
        }

        // Teardown unregisters the hotkey while its window still exists, then removes the hook,
        // then destroys the window.
        if (_hotkeyRegistered && _hwnd != IntPtr.Zero)
        {
            NativeMethods.UnregisterHotKey(_hwnd, WinVHotkeyId);
            _hotkeyRegistered = false;
        }

        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        if (_hwnd != IntPtr.Zero)
        {
            NativeMethods.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }

        // Clearing the pause flag means a later Start begins unpaused.
        _paused = false;
        IsActive = false;
    }

    public void Pause()
    {
        if (_paused)
        {
            return;
        }

        _paused = true;
        _logger.LogInformation("Win+V suppress en pause (capture raccourci)");
    }

    /// <summary>
    /// Retries for at most 10 × 50 = 500 ms, and only while running without the hotkey and with a
    /// window to own it.
    /// </summary>
    public void Resume()
    {
        if (!_paused)
        {
            return;
        }

        _paused = false;
        if (IsActive && !_hotkeyRegistered && _hwnd != IntPtr.Zero)
        {
            TryStealWinVHotkey(retries: 10, delayMs: 50);
        }

        _logger.LogInformation("Win+V suppress repris. RegisterHotKey={Hotkey}", _hotkeyRegistered);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop, so repeated Dispose calls return at once and Start throws afterwards.
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Only ERROR_HOTKEY_ALREADY_REGISTERED leads to a sleep and another attempt. Any other error
    /// ends the loop at once, and success ends it with _hotkeyRegistered set.
    /// </summary>
    private void TryStealWinVHotkey(int retries, int delayMs)
    {
        for (var i = 0; i < retries; i++)
        {
            if (NativeMethods.RegisterHotKey(
                    _hwnd,
                    WinVHotkeyId,
                    NativeMethods.MOD_WIN | NativeMethods.MOD_NOREPEAT,
                    NativeMethods.VK_V))
            {
                _hotkeyRegistered = true;
                _logger.LogInformation("RegisterHotKey Win+V OK (essai {N})", i + 1);
                return;
            }

            var err = Marshal.GetLastWin32Error();
            if (err != NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED)
            {
                _logger.LogWarning("RegisterHotKey Win+V erreur {Code}", err);
                return;
            }

            Thread.Sleep(delayMs);
        }

        _logger.LogWarning("RegisterHotKey Win+V toujours pris par le shell (1409) — dépendance au hook LL");
    }

    /// <summary>
    /// Does nothing while a window exists. Otherwise it creates a window parented to HwndMessage,
    /// which has no visuals and only receives messages such as WM_HOTKEY.
    /// </summary>
    private void EnsureMessageWindow()
    {
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }

        const string cls = "WelriDor.WinVMessageWindow";
        var wc = new NativeMethods.WndClass
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcKeepAlive!),
            hInstance = NativeMethods.GetModuleHandle(null),
            lpszClassName = cls,
        };

        // ERROR_CLASS_ALREADY_EXISTS counts as success, because the class may still be registered
        // in this process from an earlier instance.
        if (!_classRegistered)
        {
            var atom = NativeMethods.RegisterClass(ref wc);
            if (atom == 0)
            {
                var err = Marshal.GetLastWin32Error();
                if (err != NativeMethods.ERROR_CLASS_ALREADY_EXISTS)
                {
                    throw new Win32Exception(err);
                }
            }

            _classRegistered = true;
        }

        _hwnd = NativeMethods.CreateWindowEx(
            0,
            cls,
            string.Empty,
            0,
            0,
            0,
            0,
            0,
            NativeMethods.HwndMessage,
            IntPtr.Zero,
            NativeMethods.GetModuleHandle(null),
            IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // A handled hotkey message returns zero; every other message goes to DefWindowProc.
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == WinVHotkeyId)
        {
            _logger.LogInformation("Win+V via RegisterHotKey");
            RaiseWinV();
            return IntPtr.Zero;
        }

        return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Returning 1 swallows the keystroke so later hooks and the shell never see it. Negative
    /// codes, events while paused and every other key pass on through CallNextHookEx.
    /// </summary>
    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && !_paused)
        {
            var msg = wParam.ToInt32();
            var k = Marshal.PtrToStructure<NativeMethods.KbdLlHookStruct>(lParam);

            var isDown = msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
            var isUp = msg is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;

            if (k.vkCode is NativeMethods.VK_LWIN or NativeMethods.VK_RWIN)
            {
                if (isDown)
                {
                    _winDown = true;
                }

                if (isUp)
                {
                    _winDown = false;
                }
            }

            // For example, if Win is released while paused, _winDown stays true. On the next plain
            // V press, the live state shows Win up, the flag is cleared, and V passes through.
            if (isDown && k.vkCode == NativeMethods.VK_V && _winDown && !IsWinKeyDown())
            {
                _winDown = false; // relâchement de Win manqué (pause, bureau sécurisé)
            }

            // Either the tracked flag or the live key state qualifies, so a Win press made before
            // the hook was installed still counts.
            if (isDown && k.vkCode == NativeMethods.VK_V && (_winDown || IsWinKeyDown()))
            {
                _logger.LogInformation("Win+V via hook LL (avalé)");
                RaiseWinV();
                return 1;
            }
        }

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Runs handlers directly when already on the UI thread or when no dispatcher was captured, and
    /// queues them otherwise. Handler exceptions are logged, so they never propagate into the hook
    /// or window procedure.
    /// </summary>
    private void RaiseWinV()
    {
        void Fire()
        {
            try
            {
                WinVPressed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur WinVPressed");
            }
        }

        if (_uiDispatcher is null || _uiDispatcher.HasThreadAccess)
        {
            Fire();
        }
        else
        {
            _ = _uiDispatcher.TryEnqueue(Fire);
        }
    }

    private static bool IsWinKeyDown() =>
        (NativeMethods.GetAsyncKeyState(NativeMethods.VK_LWIN) & KeyDownMask) != 0
        || (NativeMethods.GetAsyncKeyState(NativeMethods.VK_RWIN) & KeyDownMask) != 0;
}
