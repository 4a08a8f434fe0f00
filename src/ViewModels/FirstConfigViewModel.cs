/*
 * Runs a two-step first-run setup: step 1 captures a hotkey gesture and makes the user press it
 * again to prove it works, and step 2 picks how history retention is limited. A captured gesture
 * is registered through the hotkey service, or handed to the Win+V service when it is Win+V. The
 * next press reported by either service marks the test passed, on the UI dispatcher. Hotkey and
 * retention changes are written into the shared settings object as an unfinished draft with a
 * scheduled save. Activation marks setup completed, saves at once, resumes Win+V handling, tries
 * to turn off Windows clipboard history and raises SetupCompleted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.System;
using WelriDor.Models;
using WelriDor.Services;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace WelriDor.ViewModels;

public partial class FirstConfigViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IHotkeyService _hotkeys;
    private readonly IWinVSuppressService _winV;
    private readonly IWindowsClipboardHistoryService _windowsHistory;
    private readonly ILogger<FirstConfigViewModel> _logger;
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// The captured gesture; null until one is captured or a saved one parses.
    /// </summary>
    private HotkeyGesture? _gesture;
    /// <summary>
    /// True only between a successful test start and the first matching press, so presses outside a
    /// test are ignored.
    /// </summary>
    private bool _awaitingHotkeyTest;
    /// <summary>
    /// Mutes PersistDraft while the constructor loads saved values; otherwise setting RetentionDays
    /// first would write this object's default megabytes and entries over the saved ones before
    /// they are read.
    /// </summary>
    private bool _suppressPersist;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Step1Visibility), nameof(Step2Visibility))]
    private int _step = 1;

    [ObservableProperty]
    private string _hotkeyDisplay = "Aucun raccourci";

    [ObservableProperty]
    private string _statusMessage = "Choisissez un raccourci (ex. Ctrl+Shift+V ou Win+V). Vous devrez le refaire une fois pour le tester.";

    [ObservableProperty]
    private bool _isHotkeyCaptured;

    [ObservableProperty]
    private bool _isHotkeyTested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestingVisibility))]
    private bool _isTestingHotkey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusSeverity))]
    private bool _isStatusError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DaysVisibility), nameof(MegabytesVisibility), nameof(EntriesVisibility))]
    private int _retentionModeIndex;

    [ObservableProperty]
    private double _retentionDays = 30;

    [ObservableProperty]
    private double _retentionMaxMegabytes = 500;

    [ObservableProperty]
    private double _retentionMaxEntries = 500;

    public event EventHandler? SetupCompleted;

    public Visibility Step1Visibility => Step == 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility Step2Visibility => Step == 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// True si la config initiale est terminée côté Settings.
    /// </summary>
    public bool IsSetupCompleted => _settings.Current.IsSetupCompleted;

    public Visibility DaysVisibility => RetentionModeIndex == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MegabytesVisibility => RetentionModeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EntriesVisibility => RetentionModeIndex == 2 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility TestingVisibility => IsTestingHotkey ? Visibility.Visible : Visibility.Collapsed;

    public Microsoft.UI.Xaml.Controls.InfoBarSeverity StatusSeverity =>
        IsStatusError ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational;

    public FirstConfigViewModel(
        ISettingsService settings,
        IHotkeyService hotkeys,
        IWinVSuppressService winV,
        IWindowsClipboardHistoryService windowsHistory,
        ILogger<FirstConfigViewModel> logger)
    {
        _settings = settings;
        _hotkeys = hotkeys;
        _winV = winV;
        _windowsHistory = windowsHistory;
        _logger = logger;
        // Press events are marshalled back through this queue in CompleteHotkeyTest; on a thread
        // without a dispatcher queue it would be null.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _suppressPersist = true;
        RetentionDays = _settings.Current.RetentionDays;
        RetentionMaxMegabytes = _settings.Current.RetentionMaxMegabytes;
        RetentionMaxEntries = _settings.Current.RetentionMaxEntries;
        RetentionModeIndex = (int)_settings.Current.RetentionMode;

        // A saved hotkey is restored as captured but untested, so it must still be pressed again
        // before step 2.
        if (HotkeyGesture.TryParse(_settings.Current.Hotkey, out var saved) && saved is not null)
        {
            _gesture = saved;
            HotkeyDisplay = saved.ToDisplayString();
            IsHotkeyCaptured = true;
            IsHotkeyTested = false;
            SetStatus($"Brouillon : {HotkeyDisplay}. Saisissez-le, puis refaites-le pour le tester.");
        }

        _suppressPersist = false;

        // Win+V presses count only when the captured gesture is Win+V; see OnWinVPressed.
        _hotkeys.HotkeyPressed += OnHotkeyPressed;
        _winV.WinVPressed += OnWinVPressed;
    }

    /// <summary>Enregistre un raccourci ; l'utilisateur doit le refaire pour valider.</summary>
    public bool TryCaptureKey(bool ctrl, bool alt, bool shift, bool win, VirtualKey key)
    {
        // Keys pressed while a test is running do not replace the gesture under test.
        if (Step != 1 || IsTestingHotkey)
            return false;

        // A lone modifier press is not a gesture yet, so it is rejected without a status message.
        if (key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.LeftWindows or VirtualKey.RightWindows)
            return false;

        // For example, a plain V with no modifier is rejected with an error status.
        if (!ctrl && !alt && !shift && !win)
        {
            SetStatus("Ajoutez au moins un modificateur (Ctrl, Alt, Shift ou Win).", true);
            return false;
        }

        _gesture = new HotkeyGesture
        {
            Ctrl = ctrl,
            Alt = alt,
            Shift = shift,
            Win = win,
            Key = key
        };
        HotkeyDisplay = _gesture.ToDisplayString();
        IsHotkeyCaptured = true;
        IsHotkeyTested = false;

        _logger.LogInformation("Raccourci capturé : {Gesture} — test lancé", HotkeyDisplay);

        // Drops any earlier registration before the new gesture is saved as a draft and its test
        // started.
        _hotkeys.Unregister();
        PersistDraft();
        StartHotkeyTest();
        return true;
    }

    /// <summary>
    /// Arms the re-press test. Win+V goes through the Win+V service instead of a registration. Any
    /// other gesture must register first; on failure the test state is cleared and the error is
    /// shown.
    /// </summary>
    private void StartHotkeyTest()
    {
        if (_gesture is null)
        {
            SetStatus("Capturez d'abord un raccourci (cliquez la zone puis appuyez sur les touches).", true);
            return;
        }

        if (_gesture.IsWinV)
        {
            // Win+V is not registered as a hotkey; any previous registration is dropped and the
            // Win+V service is resumed so it can report the press.
            _hotkeys.Unregister();
            IsHotkeyTested = false;
            IsTestingHotkey = true;
            _awaitingHotkeyTest = true;
            _winV.Resume();
            SetStatus("Raccourci Win+V pris. Refaites Win+V pour le tester.");
            return;
        }

        if (!_hotkeys.TryRegister(_gesture, out var error))
        {
            IsHotkeyTested = false;
            IsTestingHotkey = false;
            _awaitingHotkeyTest = false;
            SetStatus(error ?? "Échec enregistrement du raccourci.", true);
            return;
        }

        IsTestingHotkey = true;
        IsHotkeyTested = false;
        _awaitingHotkeyTest = true;
        SetStatus($"Raccourci {HotkeyDisplay} pris. Refaites-le pour le tester.");
    }

    /// <summary>
    /// Disarms the test and unregisters; the gesture stays captured but untested.
    /// </summary>
    [RelayCommand]
    private void CancelHotkeyTest()
    {
        _logger.LogInformation("Test de raccourci annulé (config initiale)");
        _awaitingHotkeyTest = false;
        IsTestingHotkey = false;
        _hotkeys.Unregister();
        SetStatus("Test annulé. Saisissez un raccourci : il faudra le refaire pour le tester.");
    }

    [RelayCommand]
    private void GoToStep2()
    {
        if (!IsHotkeyTested || _gesture is null)
        {
            SetStatus("Le raccourci doit être testé avec succès avant l'étape 2.", true);
            return;
        }

        _logger.LogInformation("Config initiale : passage à l'étape 2 (rétention)");
        Step = 2;
        SetStatus("Choisissez comment limiter l'historique, puis activez WelriDor.");
        PersistDraft();
    }

    [RelayCommand]
    private void BackToStep1()
    {
        _logger.LogInformation("Config initiale : retour à l'étape 1 (raccourci)");
        // Keeps the tested gesture and its registration; only the step changes.
        Step = 1;
        SetStatus("Modifiez le raccourci si besoin, puis retestez-le.");
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (_gesture is null || !IsHotkeyTested)
        {
            SetStatus("Configuration incomplète : revenez à l'étape 1.", true);
            return;
        }

        _logger.LogInformation("Activation demandée (config initiale)");
        // Registers again only when nothing is registered now, and Win+V needs no registration. A
        // failure sends the user back to step 1 with the test undone.
        if (!_gesture.IsWinV && !_hotkeys.IsRegistered && !_hotkeys.TryRegister(_gesture, out var error))
        {
            IsHotkeyTested = false;
            Step = 1;
            SetStatus(error ?? "Échec enregistrement du raccourci.", true);
            return;
        }

        // Setup is marked completed only here; draft writes always store false.
        ApplyDraftToSettings(setupCompleted: true);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the status and the event
            // are raised there.
            await _settings.SaveAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec sauvegarde settings à l'activation");
            SetStatus("Impossible d'enregistrer les réglages.", true);
            return;
        }

        _winV.Resume();

        // The outcome is only logged; a failure here does not stop activation.
        _windowsHistory.TryDisableWindowsClipboardHistory(out var winMsg);
        _logger.LogInformation("Activation terminée. {WinMsg}", winMsg);

        SetupCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each retention change writes a draft. While the constructor is loading values,
    /// _suppressPersist mutes these.
    /// </summary>
    partial void OnRetentionModeIndexChanged(int value) => PersistDraft();
    partial void OnRetentionDaysChanged(double value) => PersistDraft();
    partial void OnRetentionMaxMegabytesChanged(double value) => PersistDraft();
    partial void OnRetentionMaxEntriesChanged(double value) => PersistDraft();

    /// <summary>
    /// Copies the draft into settings as not completed and schedules a save with ScheduleSave(400)
    /// rather than saving at once.
    /// </summary>
    private void PersistDraft()
    {
        if (_suppressPersist)
            return;

        ApplyDraftToSettings(setupCompleted: false);
        _settings.ScheduleSave(400);
    }

    private void ApplyDraftToSettings(bool setupCompleted)
    {
        _settings.Current.IsSetupCompleted = setupCompleted;
        if (_gesture is not null)
            _settings.Current.Hotkey = _gesture.ToDisplayString();
        // The index is clamped to the three modes. Values are truncated, then floored at 1: 0.7
        // days gives 0, then 1, and 45.9 MB gives 45.
        _settings.Current.RetentionMode = (RetentionMode)Math.Clamp(RetentionModeIndex, 0, 2);
        _settings.Current.RetentionDays = Math.Max(1, (int)RetentionDays);
        _settings.Current.RetentionMaxMegabytes = Math.Max(1, (int)RetentionMaxMegabytes);
        _settings.Current.RetentionMaxEntries = Math.Max(1, (int)RetentionMaxEntries);
    }

    /// <summary>
    /// Any registered hotkey press counts; CompleteHotkeyTest ignores it unless a test is armed.
    /// </summary>
    private void OnHotkeyPressed(object? sender, EventArgs e)
    {
        CompleteHotkeyTest();
    }

    private void OnWinVPressed(object? sender, EventArgs e)
    {
        if (_gesture?.IsWinV == true)
            CompleteHotkeyTest();
    }

    /// <summary>
    /// Presses may arrive off the UI thread, so the update runs on the dispatcher. Checking
    /// _awaitingHotkeyTest there makes a second press, or one outside a test, do nothing.
    /// </summary>
    private void CompleteHotkeyTest()
    {
        _dispatcher.TryEnqueue(() =>
        {
            if (!_awaitingHotkeyTest)
                return;

            _awaitingHotkeyTest = false;
            IsTestingHotkey = false;
            IsHotkeyTested = true;
            _logger.LogInformation("Raccourci {Gesture} validé par re-saisie", HotkeyDisplay);
            SetStatus($"Raccourci {HotkeyDisplay} validé. Vous pouvez passer à l'étape 2.");
            PersistDraft();
        });
    }

    /// <summary>
    /// Every call also sets the error flag, so a call without true clears a previous error
    /// severity.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        StatusMessage = message;
        IsStatusError = error;
    }
}
