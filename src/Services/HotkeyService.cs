/*
 * Registers one system-wide hotkey and raises HotkeyPressed when Windows reports it. The
 * constructor starts a background STA thread that creates a message-only window and runs its
 * message loop. RegisterHotKey and UnregisterHotKey run only on that thread, because the window
 * and the messages it receives belong to it. Callers on other threads go through
 * InvokeOnPumpThread, which queues an Action, posts WM_PUMP_INVOKE to the window, and blocks for
 * up to five seconds, rethrowing any exception the action raised. Dispose unregisters the hotkey,
 * posts WM_QUIT to end the loop, and waits briefly for the thread to exit.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Windows.System;
using WelriDor.Models;
using WelriDor.Services.Native;

namespace WelriDor.Services;

public sealed class HotkeyService : IHotkeyService
{
    /// <summary>
    /// The single id used, so each successful registration replaces the previous one.
    /// </summary>
    private const int HotkeyId = 1;
    private readonly ILogger<HotkeyService> _logger;
    /// <summary>
    /// Actions queued from other threads; they are run on the pump thread when WM_PUMP_INVOKE
    /// arrives.
    /// </summary>
    private readonly ConcurrentQueue<Action> _pumpActions = new();
    private Thread? _pumpThread;
    /// <summary>
    /// Native thread id, needed by PostThreadMessage, which does not accept managed thread ids.
    /// </summary>
    private uint _pumpThreadId;
    private nint _hwnd;
    /// <summary>
    /// Keeps the WndProc delegate alive; the window class holds only a function pointer to it.
    /// </summary>
    private NativeMethods.WndProc? _wndProcKeepAlive;
    private bool _classRegistered;
    private bool _disposed;

    public event EventHandler? HotkeyPressed;
    public bool IsRegistered { get; private set; }

    public HotkeyService(ILogger<HotkeyService> logger)
    {
        _logger = logger;
        // Blocks until the window exists, and throws the startup error or a timeout if it does
        // not.
        EnsureMessageWindow();
    }

    public bool TryRegister(HotkeyGesture gesture, out string? errorMessage)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        errorMessage = null;

        // Rebuilds the pump thread if its loop has ended, because the loop's finally resets _hwnd
        // to zero.
        EnsureMessageWindow();

        // MOD_NOREPEAT stops a held combination from repeating WM_HOTKEY. Example: Ctrl+Shift with
        // key V gives MOD_NOREPEAT|MOD_CONTROL|MOD_SHIFT and vk = (uint)VirtualKey.V.
        uint modifiers = NativeMethods.MOD_NOREPEAT;
        if (gesture.Ctrl) modifiers |= NativeMethods.MOD_CONTROL;
        if (gesture.Alt) modifiers |= NativeMethods.MOD_ALT;
        if (gesture.Shift) modifiers |= NativeMethods.MOD_SHIFT;
        if (gesture.Win) modifiers |= NativeMethods.MOD_WIN;

        uint vk = (uint)gesture.Key;
        int errorCode = 0;
        bool ok = false;

        // The lambda writes ok and errorCode; they are safe to read afterward because
        // InvokeOnPumpThread waits for it to finish. The old hotkey is removed first, so if the
        // new one fails, no hotkey stays active.
        InvokeOnPumpThread(() =>
        {
            if (IsRegistered)
            {
                NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
                IsRegistered = false;
            }

            ok = NativeMethods.RegisterHotKey(_hwnd, HotkeyId, modifiers, vk);
            if (!ok)
            {
                // Read on the pump thread right after the failing call, before any other API call
                // can overwrite it.
                errorCode = Marshal.GetLastWin32Error();
                return;
            }

            IsRegistered = true;
        });

        if (!ok)
        {
            // Win32Exception turns the error code into the system's message text for the
            // user-facing error.
            var win32 = new Win32Exception(errorCode);
            errorMessage = $"Impossible d'enregistrer le raccourci « {gesture.ToDisplayString()} » : {win32.Message}";
            _logger.LogWarning("RegisterHotKey échoué ({Code}) : {Message}", errorCode, win32.Message);
            return false;
        }

        _logger.LogInformation("Raccourci global enregistré");
        return true;
    }

    public void Unregister()
    {
        // Does nothing after Dispose or when no window exists.
        if (_disposed || _hwnd == nint.Zero)
        {
            return;
        }

        InvokeOnPumpThread(() =>
        {
            if (!IsRegistered)
            {
                return;
            }

            NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
            IsRegistered = false;
            _logger.LogInformation("Raccourci global retiré");
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A failed unregister during Dispose is logged at debug level only, so shutdown continues
        // to the thread stop.
        try
        {
            if (_hwnd != nint.Zero)
            {
                InvokeOnPumpThread(() =>
                {
                    if (IsRegistered)
                    {
                        NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
                        IsRegistered = false;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unregister pendant Dispose");
        }

        if (_pumpThreadId != 0)
        {
            // WM_QUIT makes GetMessage return false, ending the loop, whose finally then destroys
            // the window.
            NativeMethods.PostThreadMessage(_pumpThreadId, NativeMethods.WM_QUIT, nint.Zero, nint.Zero);
        }

        // Waits at most two seconds; the thread is a background thread either way.
        _pumpThread?.Join(2000);
        _pumpThread = null;
    }

    private void InvokeOnPumpThread(Action action)
    {
        // A call from the pump thread runs directly, because waiting there would block the loop
        // that has to process the posted message.
        if (_pumpThread != null && Thread.CurrentThread.ManagedThreadId == _pumpThread.ManagedThreadId)
        {
            action();
            return;
        }

        using var done = new ManualResetEventSlim(false);
        Exception? error = null;

        // The wrapper records any exception and always signals done, so the caller is released on
        // success and on failure.
        _pumpActions.Enqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });

        // One posted message drains the whole queue, so actions queued close together may all run
        // on the same message.
        if (!NativeMethods.PostMessage(_hwnd, NativeMethods.WM_PUMP_INVOKE, nint.Zero, nint.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "PostMessage hotkey échoué");
        }

        if (!done.Wait(5000))
        {
            throw new TimeoutException("Timeout RegisterHotKey sur le thread message.");
        }

        if (error != null)
        {
            // Rethrows the action's exception on the calling thread.
            throw error;
        }
    }

    private void DrainPumpActions()
    {
        while (_pumpActions.TryDequeue(out var act))
        {
            act();
        }
    }

    private void EnsureMessageWindow()
    {
        if (_hwnd != nint.Zero)
        {
            return;
        }

        // ready is signalled on success or on startup failure, so the caller waits only until one
        // of them happens.
        using var ready = new ManualResetEventSlim(false);
        Exception? startError = null;

        _pumpThread = new Thread(() =>
        {
            try
            {
                _pumpThreadId = NativeMethods.GetCurrentThreadId();
                _wndProcKeepAlive = WndProc;
                const string className = "WelriDor.HotkeyMessageWindow";

                var wc = new NativeMethods.WndClass
                {
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcKeepAlive),
                    hInstance = NativeMethods.GetModuleHandle(null),
                    lpszClassName = className,
                };

                // ERROR_CLASS_ALREADY_EXISTS is accepted, since the class name is fixed and may
                // already be registered in this process.
                if (!_classRegistered)
                {
                    if (NativeMethods.RegisterClass(ref wc) == 0)
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err != NativeMethods.ERROR_CLASS_ALREADY_EXISTS)
                        {
                            throw new Win32Exception(err);
                        }
                    }

                    _classRegistered = true;
                }

                // The HwndMessage parent makes this a message-only window: invisible, and able to
                // receive posted messages and WM_HOTKEY.
                _hwnd = NativeMethods.CreateWindowEx(
                    0,
                    className,
                    string.Empty,
                    0,
                    0,
                    0,
                    0,
                    0,
                    NativeMethods.HwndMessage,
                    nint.Zero,
                    NativeMethods.GetModuleHandle(null),
                    nint.Zero);

                if (_hwnd == nint.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Signalled only after the window exists, so the constructor can post to it as
                // soon as it is released.
                ready.Set();

                while (NativeMethods.GetMessage(out var msg, nint.Zero, 0, 0))
                {
                    if (msg.message == NativeMethods.WM_PUMP_INVOKE)
                    {
                        DrainPumpActions();
                    }

                    NativeMethods.TranslateMessage(ref msg);
                    NativeMethods.DispatchMessage(ref msg);
                }
            }
            catch (Exception ex)
            {
                // A startup failure also sets ready, so the waiting caller rethrows the error
                // instead of timing out.
                startError = ex;
                ready.Set();
            }
            finally
            {
                // Destroys the window and zeroes _hwnd when the loop ends, so that the next
                // EnsureMessageWindow builds a fresh one.
                if (_hwnd != nint.Zero)
                {
                    NativeMethods.DestroyWindow(_hwnd);
                    _hwnd = nint.Zero;
                }
            }
        })
        {
            IsBackground = true,
            Name = "WelriDor.HotkeyPump",
        };

        _pumpThread.SetApartmentState(ApartmentState.STA);
        _pumpThread.Start();

        if (!ready.Wait(5000))
        {
            throw new TimeoutException("Timeout création fenêtre hotkey.");
        }

        if (startError != null)
        {
            throw startError;
        }
    }

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == NativeMethods.WM_PUMP_INVOKE)
        {
            DrainPumpActions();
            return nint.Zero;
        }

        // For WM_HOTKEY, wParam carries the id that was registered; only HotkeyId raises the
        // event.
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            try
            {
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur gestionnaire HotkeyPressed");
            }

            return nint.Zero;
        }

        return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
    }
}
