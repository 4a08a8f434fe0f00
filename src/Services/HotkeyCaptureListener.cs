/*
 * Installs a global low-level keyboard hook while a shortcut is being entered, and reports the
 * first non-modifier key pressed together with the modifiers held at that moment. Start must run
 * on a thread that has a DispatcherQueue. It stores the callback delegate, installs the hook and
 * then sets IsListening, after which HookCallback handles each key event. HookCallback tracks the
 * Win key itself, reads Ctrl, Alt and Shift through GetAsyncKeyState, and passes any match to
 * RaiseCaptured. RaiseCaptured raises Captured on the dispatcher thread. Stop removes the hook and
 * clears the tracked state, and Dispose makes any later Start throw.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Windows.System;
using WelriDor.Services.Native;

namespace WelriDor.Services;

/// <summary>
/// Écoute globale clavier (low-level) pendant la saisie du raccourci dans les Paramètres.
/// Capture tout, y compris Win (non réservé aux apps protégées).
/// </summary>
public sealed class HotkeyCaptureListener : IDisposable
{
    private readonly ILogger<HotkeyCaptureListener> _logger;
    /// <summary>
    /// Holds the delegate given to SetWindowsHookEx so the garbage collector cannot reclaim it
    /// while native code still calls it.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _procKeepAlive;
    /// <summary>
    /// Taken from the thread that calls Start; RaiseCaptured uses it to bring Captured back to that
    /// thread.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueue? _dispatcher;
    private nint _hook;
    /// <summary>
    /// Set by Win key-down and cleared by Win key-up as the hook sees them, so Win counts from the
    /// hook's own events as well as from GetAsyncKeyState.
    /// </summary>
    private bool _winDown;
    private bool _disposed;

    public bool IsListening { get; private set; }

    public event EventHandler<HotkeyCaptureEventArgs>? Captured;

    public HotkeyCaptureListener(ILogger<HotkeyCaptureListener> logger)
    {
        _logger = logger;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second Start is ignored, so at most one hook is installed per instance.
        if (IsListening)
        {
            return;
        }

        _dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("HotkeyCaptureListener.Start nécessite le thread UI.");

        _procKeepAlive = HookCallback;
        using (var curProcess = Process.GetCurrentProcess())
        {
            // Tries the main module name, then the process executable (null), then user32.dll, and
            // passes the first non-zero handle as the hook module.
            nint hModule = NativeMethods.GetModuleHandle(curProcess.MainModule?.ModuleName);
            if (hModule == nint.Zero)
            {
                hModule = NativeMethods.GetModuleHandle(null);
            }

            if (hModule == nint.Zero)
            {
                hModule = NativeMethods.GetModuleHandle("user32.dll");
            }

            _hook = NativeMethods.SetWindowsHookEx(
                NativeMethods.WH_KEYBOARD_LL,
                _procKeepAlive,
                hModule,
                0);
        }

        // On failure, IsListening stays false and the last Win32 error is thrown.
        if (_hook == nint.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            throw new Win32Exception(err, "SetWindowsHookEx capture hotkey échoué");
        }

        // Set only once the hook exists, because HookCallback ignores events until IsListening is
        // true.
        IsListening = true;
        _logger.LogInformation("Capture raccourci LL active (modificateur Win inclus)");
    }

    public void Stop()
    {
        if (IsListening)
        {
            _logger.LogInformation("Capture raccourci arrêtée");
        }

        // Stop works when nothing is hooked, so it can run repeatedly or before Start.
        if (_hook != nint.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }

        // Clears the Win flag so a Win key released while unhooked is not remembered as held.
        _winDown = false;
        IsListening = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before Stop so that any later Start throws ObjectDisposedException.
        _disposed = true;
        Stop();
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode, or any event after Stop, is passed on untouched.
        if (nCode >= 0 && IsListening)
        {
            int msg = wParam.ToInt32();
            var data = Marshal.PtrToStructure<NativeMethods.KbdLlHookStruct>(lParam);
            bool isDown = msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN;
            bool isUp = msg == NativeMethods.WM_KEYUP || msg == NativeMethods.WM_SYSKEYUP;

            uint vk = data.vkCode;
            // Win is tracked before the modifier filter below, so its presses update state even
            // though they never complete a capture.
            if (vk is NativeMethods.VK_LWIN or NativeMethods.VK_RWIN)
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

            // Only a non-modifier key-down completes a combination. Example: with Ctrl and Shift
            // held, pressing K arrives here with ctrl and shift true and win false.
            if (isDown && !IsModifierVk(data.vkCode))
            {
                bool ctrl = IsDown(NativeMethods.VK_CONTROL) || IsDown(NativeMethods.VK_LCONTROL) || IsDown(NativeMethods.VK_RCONTROL);
                bool alt = IsDown(NativeMethods.VK_MENU) || IsDown(NativeMethods.VK_LMENU) || IsDown(NativeMethods.VK_RMENU);
                bool shift = IsDown(NativeMethods.VK_SHIFT) || IsDown(NativeMethods.VK_LSHIFT) || IsDown(NativeMethods.VK_RSHIFT);
                bool win = _winDown || IsDown(NativeMethods.VK_LWIN) || IsDown(NativeMethods.VK_RWIN);

                // A key pressed with no modifier, such as a plain K, falls through to
                // CallNextHookEx, so normal typing still reaches other windows.
                if (ctrl || alt || shift || win)
                {
                    var key = (VirtualKey)data.vkCode;
                    RaiseCaptured(ctrl, alt, shift, win, key);
                    // Returning non-zero swallows the captured keystroke, so the focused window
                    // never receives it.
                    return 1;
                }
            }
        }

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void RaiseCaptured(bool ctrl, bool alt, bool shift, bool win, VirtualKey key)
    {
        // When there is no dispatcher, or the code is already on its thread, handlers run inline.
        if (_dispatcher is null || _dispatcher.HasThreadAccess)
        {
            try
            {
                Captured?.Invoke(this, new HotkeyCaptureEventArgs(ctrl, alt, shift, win, key));
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged so they never escape into the native hook
                // callback.
                _logger.LogError(ex, "Erreur Captured hotkey");
            }

            return;
        }

        _dispatcher.TryEnqueue(() =>
        {
            try
            {
                Captured?.Invoke(this, new HotkeyCaptureEventArgs(ctrl, alt, shift, win, key));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur Captured hotkey");
            }
        });
    }

    /// <summary>
    /// Tests the high-order bit, which GetAsyncKeyState sets while the key is held.
    /// </summary>
    private static bool IsDown(int vk) =>
        (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Both generic and left/right codes are listed, so pressing a modifier alone never ends the
    /// capture.
    /// </summary>
    private static bool IsModifierVk(uint vk) =>
        vk is NativeMethods.VK_SHIFT or NativeMethods.VK_LSHIFT or NativeMethods.VK_RSHIFT
            or NativeMethods.VK_CONTROL or NativeMethods.VK_LCONTROL or NativeMethods.VK_RCONTROL
            or NativeMethods.VK_MENU or NativeMethods.VK_LMENU or NativeMethods.VK_RMENU
            or NativeMethods.VK_LWIN or NativeMethods.VK_RWIN or 0x5D;
}

/// <summary>
/// Immutable snapshot of one captured combination; Key is the raw vkCode cast to VirtualKey.
/// </summary>
public sealed class HotkeyCaptureEventArgs : EventArgs
{
    public HotkeyCaptureEventArgs(bool ctrl, bool alt, bool shift, bool win, VirtualKey key)
    {
        Ctrl = ctrl;
        Alt = alt;
        Shift = shift;
        Win = win;
        Key = key;
    }

    public bool Ctrl { get; }
    public bool Alt { get; }
    public bool Shift { get; }
    public bool Win { get; }
    public VirtualKey Key { get; }
}
