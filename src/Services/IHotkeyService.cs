/*
 * Hotkey registration, where TryRegister returns failure text through its out parameter and
 * HotkeyPressed reports presses.
 */
using WelriDor.Models;

namespace WelriDor.Services;

public interface IHotkeyService : IDisposable
{
    event EventHandler? HotkeyPressed;

    bool IsRegistered { get; }

    bool TryRegister(HotkeyGesture gesture, out string? errorMessage);

    void Unregister();
}
