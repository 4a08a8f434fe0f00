/*
 * Gives the test run its own data folder and each test a clean start. The module initializer
 * points XDG_DATA_HOME at a new temporary folder before any test runs. Fresh then wipes history
 * and settings.json and builds the SettingsService and ClipboardHistoryStore pair. Test
 * parallelization is off because this folder and the environment variables are process-wide state
 * shared by all tests.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using WelriDor.Models;
using WelriDor.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WelriDor.Tests;

/// <summary>Isolates AppDataPaths.Root (XDG_DATA_HOME on Linux) in a fresh temporary folder.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "welridor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    /// <summary>Empties the history and settings, then joins SettingsService to ClipboardHistoryStore
    /// as App.ConfigureServices does.</summary>
    internal static (SettingsService Settings, ClipboardHistoryStore Store) Fresh()
    {
        var history = Path.Combine(AppDataPaths.Root, "history");
        // Deleted recursively because history may still hold files from an earlier test.
        if (Directory.Exists(history)) Directory.Delete(history, recursive: true);
        Directory.CreateDirectory(AppDataPaths.Root);
        // File.Delete doesn't throw when the file is absent, but it does throw for a missing
        // folder, which the CreateDirectory above rules out.
        File.Delete(Path.Combine(AppDataPaths.Root, "settings.json"));
        var settings = new SettingsService(NullLogger<SettingsService>.Instance);
        return (settings, new ClipboardHistoryStore(settings, NullLogger<ClipboardHistoryStore>.Instance));
    }
}

/// <summary>Records the gestures registered: HotkeyService needs a Win32 message window.</summary>
internal sealed class RecordingHotkeyService : IHotkeyService
{
    public List<HotkeyGesture> Registered { get; } = [];

    /// <summary>
    /// Empty accessors drop every handler, so HotkeyPressed never fires in tests.
    /// </summary>
    public event EventHandler? HotkeyPressed { add { } remove { } }

    public bool IsRegistered { get; private set; }

    /// <summary>
    /// Accepts every gesture and appends it, duplicates included; IsRegistered turns true here and
    /// false again on Unregister.
    /// </summary>
    public bool TryRegister(HotkeyGesture gesture, out string? errorMessage)
    {
        errorMessage = null;
        Registered.Add(gesture);
        IsRegistered = true;
        return true;
    }

    public void Unregister() => IsRegistered = false;

    public void Dispose()
    {
    }
}
