using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Xaml;
using Windows.System;
using WelriDor.Models;
using WelriDor.Services;
using WelriDor.ViewModels;
using Xunit;

namespace WelriDor.Tests;

public class MainViewModelTests
{
    private readonly SettingsService _settings;
    private readonly ClipboardHistoryStore _store;
    private readonly RecordingHotkeyService _hotkeys = new();
    private readonly MainViewModel _vm;

    public MainViewModelTests()
    {
        (_settings, _store) = TestEnvironment.Fresh();
        _vm = new MainViewModel(
            _settings,
            _store,
            _hotkeys,
            new StartupService(NullLogger<StartupService>.Instance),
            new AppExclusionService(_settings, NullLogger<AppExclusionService>.Instance),
            NullLogger<MainViewModel>.Instance);
    }

    [Fact]
    public async Task ExclusionsAreAddedOnceSavedAndRemoved()
    {
        _vm.NewProcessName = "Code";
        // The typed name is normalized to "Code.exe" before it is listed and saved.
        var saved = await SavedAfter(() => _vm.AddExclusionCommand.Execute(null));

        var entry = Assert.Single(_vm.Exclusions);
        Assert.Equal("Code.exe", entry.ProcessName);
        Assert.Equal("Code.exe", Assert.Single(saved.Exclusions).ProcessName);
        Assert.Equal(Visibility.Collapsed, _vm.NoExclusionsVisibility);

        // "code.exe" counts as a duplicate of "Code.exe", so the check ignores case.
        _vm.NewProcessName = "code.exe";
        _vm.AddExclusionCommand.Execute(null);
        Assert.Contains("déjà exclu", _vm.StatusText);

        // Built-in password managers are refused with their own message, and the list stays at one
        // entry.
        _vm.NewProcessName = "KeePassXC.exe";
        _vm.AddExclusionCommand.Execute(null);
        Assert.Contains("gestionnaire de mots de passe", _vm.StatusText);
        Assert.Single(_vm.Exclusions);

        saved = await SavedAfter(() => _vm.RemoveExclusion(entry));
        Assert.Empty(_vm.Exclusions);
        Assert.Empty(saved.Exclusions);
    }

    [Fact]
    public async Task RetentionChangesAreSavedAndTrimTheHistory()
    {
        _store.AddText("un");
        _store.AddText("deux");
        var newest = _store.AddText("trois")!;

        // Index 0 maps to ByTime and shows the days field. Index 2 maps to ByEntryCount.
        var saved = await SavedAfter(() => _vm.RetentionModeIndex = 0);
        Assert.Equal(RetentionMode.ByTime, saved.RetentionMode);
        Assert.Equal(Visibility.Visible, _vm.DaysVisibility);

        saved = await SavedAfter(() =>
        {
            _vm.RetentionModeIndex = 2;
            _vm.RetentionMaxEntries = 1;
        });
        Assert.Equal((RetentionMode.ByEntryCount, 1), (saved.RetentionMode, saved.RetentionMaxEntries));
        // Lowering the limit trims the store at once and keeps only the newest of the three
        // entries.
        Assert.Equal(newest.Id, Assert.Single(_store.Entries).Id);
        Assert.Equal("1 entrée(s), dont 0 épinglée(s).", _vm.HistoryStatusText);
    }

    [Fact]
    public void ClearingTheHistoryReportsHowManyEntriesWent()
    {
        _store.AddText("un");
        _store.AddText("deux");

        _vm.ClearUnpinnedCommand.Execute(null);
        Assert.StartsWith("2 entrée(s) supprimée(s)", _vm.StatusText);
        Assert.Equal("Historique vide.", _vm.HistoryStatusText);

        _vm.ClearUnpinnedCommand.Execute(null);
        Assert.StartsWith("Rien à vider", _vm.StatusText);
    }

    [Fact]
    public async Task ACapturedHotkeyIsRegisteredAndSaved()
    {
        // A combination applied without BeginHotkeyCapture is ignored and registers nothing. The
        // first flag gives Ctrl, the third Shift and the fourth Win.
        _vm.ApplyCapturedHotkey(true, false, true, false, VirtualKey.V);
        Assert.Empty(_hotkeys.Registered);

        _vm.BeginHotkeyCapture();
        var saved = await SavedAfter(() => _vm.ApplyCapturedHotkey(true, false, true, false, VirtualKey.V));
        Assert.Equal("Ctrl+Shift+V", Assert.Single(_hotkeys.Registered).ToDisplayString());
        Assert.Equal("Ctrl+Shift+V", saved.Hotkey);
        Assert.Equal("Ctrl+Shift+V", _vm.HotkeyDisplay);

        _vm.BeginHotkeyCapture();
        // Win+V is saved but not registered. The list still holds only the first gesture, and the
        // earlier hotkey has been unregistered.
        saved = await SavedAfter(() => _vm.ApplyCapturedHotkey(false, false, false, true, VirtualKey.V));
        Assert.Single(_hotkeys.Registered);
        Assert.False(_hotkeys.IsRegistered);
        Assert.Equal("Win+V", saved.Hotkey);
    }

    [Fact]
    public async Task PausingTheCaptureIsSaved()
    {
        var saved = await SavedAfter(() => _vm.CapturePaused = true);

        Assert.True(saved.CapturePaused);
    }

    /// <summary>Runs a change, waits for the settings.json write it leads to, and loads that file.</summary>
    private async Task<AppSettings> SavedAfter(Action change)
    {
        var written = new TaskCompletionSource();
        EventHandler onWritten = (_, _) => written.TrySetResult();
        // The handler is attached before the change so that a write raised during the change is
        // not missed.
        _settings.SettingsChanged += onWritten;
        change();
        // The timeout makes a missing write fail the test instead of hanging it.
        await written.Task.WaitAsync(TimeSpan.FromSeconds(5));
        _settings.SettingsChanged -= onWritten;
        // A new SettingsService reads settings.json from disk, so this checks what was written
        // rather than the in-memory values.
        return new SettingsService(NullLogger<SettingsService>.Instance).Current;
    }
}
