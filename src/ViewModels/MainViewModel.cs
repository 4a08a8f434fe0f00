/*
 * Presents the app's settings as bindable properties and writes each change back into the shared,
 * mutable _settings.Current object. The constructor copies the saved values into the properties
 * while _suppressPersist is set, so the generated change hooks skip saving, logging and side
 * effects during that load. After that, each property hook, the hotkey capture flow and the
 * exclusion methods update _settings.Current and then call SaveAsync or ScheduleSave. History
 * counts are recomputed whenever the history store raises HistoryChanged.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using WelriDor.Models;
using WelriDor.Services;
using Windows.System;

namespace WelriDor.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly IClipboardHistoryStore _history;
    private readonly IHotkeyService _hotkeys;
    private readonly IStartupService _startup;
    private readonly IAppExclusionService _exclusions;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Set only while the constructor loads values. PersistLimits, PersistExclusions and the
    /// StartWithWindows and CapturePaused hooks return early while it is set, so loading does not
    /// save values back or call _startup.Apply.
    /// </summary>
    private bool _suppressPersist;

    /// <summary>
    /// The bound list is the working copy of the rules; PersistExclusions copies it into the
    /// settings after each add or remove.
    /// </summary>
    public ObservableCollection<ExclusionEntry> Exclusions { get; } = new();

    [ObservableProperty]
    private string _statusText = "Réglages enregistrés automatiquement.";

    [ObservableProperty]
    private string _hotkeyDisplay = "Aucun";

    [ObservableProperty]
    private bool _isCapturingHotkey;

    /// <summary>0 = jours, 1 = Mo, 2 = éléments.</summary>
    [ObservableProperty]
    private int _retentionModeIndex;

    [ObservableProperty]
    private double _retentionDays = 30;

    [ObservableProperty]
    private double _retentionMaxMegabytes = 500;

    [ObservableProperty]
    private double _retentionMaxEntries = 500;

    [ObservableProperty]
    private bool _startWithWindows = true;

    [ObservableProperty]
    private bool _capturePaused;

    [ObservableProperty]
    private string _historyStatusText = string.Empty;

    [ObservableProperty]
    private string _newProcessName = string.Empty;

    [ObservableProperty]
    private string _newTitleContains = string.Empty;

    /// <summary>
    /// Adding to or removing from Exclusions does not raise a change for this property;
    /// PersistExclusions raises it.
    /// </summary>
    public Visibility NoExclusionsVisibility =>
        Exclusions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// These three panels depend on RetentionModeIndex; OnRetentionModeIndexChanged raises a change
    /// for all three.
    /// </summary>
    public Visibility DaysVisibility =>
        RetentionModeIndex == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MegabytesVisibility =>
        RetentionModeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EntriesVisibility =>
        RetentionModeIndex == 2 ? Visibility.Visible : Visibility.Collapsed;

    public MainViewModel(
        ISettingsService settings,
        IClipboardHistoryStore history,
        IHotkeyService hotkeys,
        IStartupService startup,
        IAppExclusionService exclusions,
        ILogger<MainViewModel> logger)
    {
        _settings = settings;
        _history = history;
        _hotkeys = hotkeys;
        _startup = startup;
        _exclusions = exclusions;
        _logger = logger;

        // Every assignment below fires a generated change hook, so the flag must be set first and
        // cleared only after the exclusions are loaded.
        _suppressPersist = true;
        var s = _settings.Current;
        HotkeyDisplay = string.IsNullOrWhiteSpace(s.Hotkey) ? "Aucun" : s.Hotkey;
        // The enum is cast as stored, with no clamping; PersistLimits clamps it to 0..2 only when
        // the user changes a value later.
        RetentionModeIndex = (int)s.RetentionMode;
        RetentionDays = s.RetentionDays;
        RetentionMaxMegabytes = s.RetentionMaxMegabytes;
        RetentionMaxEntries = s.RetentionMaxEntries;
        StartWithWindows = s.StartWithWindows;
        CapturePaused = s.CapturePaused;
        LoadExclusions(s);
        _suppressPersist = false;

        // Computed once here, then again after each HistoryChanged event from the store.
        RefreshHistoryStatus();
        _history.HistoryChanged += (_, _) => RefreshHistoryStatus();
    }

    /// <summary>
    /// ApplyCapturedHotkey ignores every key until this sets IsCapturingHotkey.
    /// </summary>
    public void BeginHotkeyCapture()
    {
        _logger.LogInformation("Modification du raccourci démarrée (Réglages)");
        IsCapturingHotkey = true;
        StatusText = "Appuyez sur la combinaison (Ctrl, Alt, Shift ou Win + touche).";
    }

    public void CancelHotkeyCapture()
    {
        // Outside a capture this does nothing, so the current status text is left as it is.
        if (!IsCapturingHotkey)
        {
            return;
        }

        _logger.LogInformation("Modification du raccourci annulée (Réglages)");
        IsCapturingHotkey = false;
        StatusText = "Modification du raccourci annulée.";
    }

    public void ApplyCapturedHotkey(bool ctrl, bool alt, bool shift, bool win, VirtualKey key)
    {
        if (!IsCapturingHotkey)
        {
            return;
        }

        // A key that is only a modifier returns with capture still active. Pressing Ctrl and then
        // Ctrl+K reaches this method twice: the first call returns here and the second applies the
        // gesture.
        if (key is VirtualKey.Control
            or VirtualKey.Shift
            or VirtualKey.LeftWindows
            or VirtualKey.RightWindows
            or VirtualKey.Menu
            or VirtualKey.LeftControl
            or VirtualKey.RightControl
            or VirtualKey.LeftShift
            or VirtualKey.RightShift
            or VirtualKey.LeftMenu
            or VirtualKey.RightMenu)
        {
            return;
        }

        // Capture stays active, so the user can try again without restarting it.
        if (!ctrl && !alt && !shift && !win)
        {
            StatusText = "Ajoutez au moins un modificateur.";
            return;
        }

        var gesture = new HotkeyGesture
        {
            Ctrl = ctrl,
            Alt = alt,
            Shift = shift,
            Win = win,
            Key = key
        };

        // Kept so the hotkey setting and its registration can be restored if the new gesture is
        // refused.
        var previous = _settings.Current.Hotkey;
        IsCapturingHotkey = false;
        HotkeyDisplay = gesture.ToDisplayString();
        // The setting is changed before registration is tried; the refusal branch puts it back.
        _settings.Current.Hotkey = HotkeyDisplay;

        // A Win+V gesture is never passed to TryRegister; any current registration is removed and
        // the setting alone records the choice.
        if (gesture.IsWinV)
        {
            _hotkeys.Unregister();
            _logger.LogInformation("Raccourci appliqué : {Gesture} (WinVSuppress)", HotkeyDisplay);
            StatusText = "Raccourci Win+V enregistré.";
        }
        else if (!_hotkeys.TryRegister(gesture, out var hotkeyError))
        {
            // Capture has already ended above, so after a refusal the user must start a new
            // capture to try again.
            StatusText = hotkeyError ?? "Impossible d'enregistrer ce raccourci.";
            _logger.LogWarning("Raccourci réglages refusé : {Gesture}", HotkeyDisplay);
            _settings.Current.Hotkey = previous;
            HotkeyDisplay = string.IsNullOrWhiteSpace(previous) ? "Aucun" : previous;
            // The previous gesture is registered again only if it parses and is not Win+V.
            if (HotkeyGesture.TryParse(previous, out var kept) && kept is { IsWinV: false })
            {
                _hotkeys.TryRegister(kept, out _); // TryRegister a retiré l'ancien raccourci
            }

            // Returns before SaveAsync, so a refused gesture is never saved.
            return;
        }
        else
        {
            _logger.LogInformation("Raccourci appliqué : {Gesture}", HotkeyDisplay);
            StatusText = $"Raccourci {HotkeyDisplay} enregistré.";
        }

        // Saved at once and without waiting, unlike the retention and toggle settings, which use
        // ScheduleSave.
        _settings.SaveAsync();
    }

    [RelayCommand]
    private void AddExclusion()
    {
        // NormalizeProcessName returns null when the text cannot be used as a process name.
        var process = _exclusions.NormalizeProcessName(NewProcessName);
        if (process is null)
        {
            StatusText = "Indiquez un nom de processus, par exemple Code.exe.";
            return;
        }

        var title = NewTitleContains.Trim();
        // Titles are capped at 200 characters, the same limit LoadExclusions uses.
        if (title.Length > 200)
        {
            title = title[..200];
        }

        // TryAdd writes its own reason to StatusText. The input fields are cleared only on
        // success, so the user can correct them.
        if (!TryAdd(process, title))
        {
            return;
        }

        _logger.LogInformation("Exclusion ajoutée : {Process} (filtre titre : {HasTitle})", process, title.Length > 0);
        NewProcessName = string.Empty;
        NewTitleContains = string.Empty;
    }

    public IReadOnlyList<VisibleWindowApp> ListVisibleApps()
    {
        // An empty list only changes the status text and is still returned.
        var apps = _exclusions.ListVisibleApps();
        if (apps.Count == 0)
        {
            StatusText = "Aucune fenêtre d'application détectée.";
        }

        return apps;
    }

    /// <summary>
    /// Adds a rule for the whole process, with an empty title, and passes the name on without
    /// normalizing it.
    /// </summary>
    public void AddVisibleApp(VisibleWindowApp app) => TryAdd(app.ProcessName, string.Empty);

    public void RemoveExclusion(ExclusionEntry entry)
    {
        // When the entry is not found, nothing is saved and the status text is left as it is.
        if (!Exclusions.Remove(entry))
        {
            return;
        }

        _logger.LogInformation("Exclusion retirée : {Process}", entry.ProcessName);
        PersistExclusions();
        StatusText = $"{entry.ProcessName} retiré des exclusions.";
    }

    [RelayCommand]
    private void ClearUnpinned()
    {
        var removed = _history.ClearUnpinned();
        _logger.LogInformation("Vider l'historique demandé ({Removed} supprimée(s))", removed);
        StatusText = removed == 0
            ? "Rien à vider (ou seulement des entrées épinglées)."
            : $"{removed} entrée(s) supprimée(s). Les épinglées sont conservées.";
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // The folder is created first so there is an existing path to open; with
            // UseShellExecute the shell opens the folder path. Any failure is logged and reported
            // instead of thrown.
            Directory.CreateDirectory(_settings.DataDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = _settings.DataDirectory,
                UseShellExecute = true
            });
            _logger.LogInformation("Dossier données ouvert (Explorer)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Impossible d'ouvrir le dossier données");
            StatusText = "Impossible d'ouvrir le dossier données.";
        }
    }

    /// <summary>
    /// Called from every retention hook, so it writes all four values each time. The mode is
    /// clamped to 0..2, and each limit is truncated and raised to at least 1: 0.7 days is stored as
    /// 1 and 45.9 as 45. The bound properties keep their unclamped values. Retention is applied to
    /// the history right away, while the save is only scheduled.
    /// </summary>
    private void PersistLimits()
    {
        if (_suppressPersist)
        {
            return;
        }

        _settings.Current.RetentionMode = (RetentionMode)Math.Clamp(RetentionModeIndex, 0, 2);
        _settings.Current.RetentionDays = Math.Max(1, (int)RetentionDays);
        _settings.Current.RetentionMaxMegabytes = Math.Max(1, (int)RetentionMaxMegabytes);
        _settings.Current.RetentionMaxEntries = Math.Max(1, (int)RetentionMaxEntries);
        _logger.LogDebug(
            "Rétention : mode={Mode}, jours={Days}, Mo={Mo}, entrées={Entries}",
            _settings.Current.RetentionMode,
            _settings.Current.RetentionDays,
            _settings.Current.RetentionMaxMegabytes,
            _settings.Current.RetentionMaxEntries);
        _settings.ScheduleSave(400);
        _history.ApplyRetention();
    }

    /// <summary>
    /// Cleans the saved rules before showing them: it skips null rules, names that do not normalize
    /// and the app's own process, trims titles and caps them at 200 characters, and drops
    /// duplicates. Unlike TryAdd, it does not check for built-in password managers. The cleaned
    /// list reaches the settings only at the next PersistExclusions.
    /// </summary>
    private void LoadExclusions(AppSettings settings)
    {
        Exclusions.Clear();
        foreach (var rule in settings.Exclusions)
        {
            if (rule is null)
            {
                continue;
            }

            var process = _exclusions.NormalizeProcessName(rule.ProcessName);
            if (process is null || _exclusions.IsSelfProcess(process))
            {
                continue;
            }

            // A missing title becomes empty, which means the rule covers the whole process.
            var title = rule.TitleContains?.Trim() ?? string.Empty;
            if (title.Length > 200)
            {
                title = title[..200];
            }

            if (Exclusions.Any(e => SameRule(e, process, title)))
            {
                continue;
            }

            Exclusions.Add(new ExclusionEntry(process, title));
        }
    }

    private bool TryAdd(string processName, string title)
    {
        // The checks run in this order: own process, built-in password manager, duplicate. Each
        // one sets StatusText and returns false, so only the first reason found is shown.
        if (_exclusions.IsSelfProcess(processName))
        {
            StatusText = "Indiquez une autre application que WelriDor.";
            return false;
        }

        if (_exclusions.IsBuiltInPasswordManager(processName))
        {
            StatusText = "Ce gestionnaire de mots de passe est déjà exclu en permanence.";
            return false;
        }

        if (Exclusions.Any(e => SameRule(e, processName, title)))
        {
            StatusText = string.IsNullOrEmpty(title)
                ? $"{processName} est déjà exclu."
                : $"{processName} est déjà exclu pour ce titre.";
            return false;
        }

        Exclusions.Add(new ExclusionEntry(processName, title));
        PersistExclusions();
        StatusText = string.IsNullOrEmpty(title)
            ? $"{processName} exclu. Les prochaines copies de cette application sont ignorées."
            : $"{processName} exclu lorsque le titre contient « {title} ».";
        return true;
    }

    /// <summary>
    /// Both parts are compared without regard to case, so code.exe and Code.exe with the same title
    /// count as one rule, while one process with two different titles gives two separate rules.
    /// </summary>
    private static bool SameRule(ExclusionEntry entry, string processName, string title) =>
        entry.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase)
        && entry.TitleContains.Equals(title, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the saved rule list from scratch with a new AppExclusionRule for each entry, then
    /// saves at once.
    /// </summary>
    private void PersistExclusions()
    {
        if (_suppressPersist)
        {
            return;
        }

        _settings.Current.Exclusions = Exclusions
            .Select(e => new AppExclusionRule { ProcessName = e.ProcessName, TitleContains = e.TitleContains })
            .ToList();
        _settings.SaveAsync();
        OnPropertyChanged(nameof(NoExclusionsVisibility));
    }

    /// <summary>
    /// Counts are read from the store on each call; 5 entries with 2 pinned give "5 entrée(s), dont
    /// 2 épinglée(s).".
    /// </summary>
    private void RefreshHistoryStatus()
    {
        var total = _history.Entries.Count;
        var pinned = _history.Entries.Count(e => e.IsPinned);
        HistoryStatusText = total == 0
            ? "Historique vide."
            : $"{total} entrée(s), dont {pinned} épinglée(s).";
    }

    /// <summary>
    /// Logs only after loading, but raises the panel changes even during loading. PersistLimits
    /// then checks the flag itself.
    /// </summary>
    partial void OnRetentionModeIndexChanged(int value)
    {
        if (!_suppressPersist)
        {
            _logger.LogInformation("Mode de rétention modifié : {Mode}", (RetentionMode)Math.Clamp(value, 0, 2));
        }

        OnPropertyChanged(nameof(DaysVisibility));
        OnPropertyChanged(nameof(MegabytesVisibility));
        OnPropertyChanged(nameof(EntriesVisibility));
        PersistLimits();
    }

    /// <summary>
    /// Each slider change writes and saves all four retention values, not only the one that
    /// changed.
    /// </summary>
    partial void OnRetentionDaysChanged(double value) => PersistLimits();
    partial void OnRetentionMaxMegabytesChanged(double value) => PersistLimits();
    partial void OnRetentionMaxEntriesChanged(double value) => PersistLimits();

    /// <summary>
    /// Because this is skipped during loading, the startup setting is not applied again when the
    /// view model is built.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_suppressPersist)
        {
            return;
        }

        _logger.LogInformation("Réglage démarrage Windows : {Value}", value);
        _settings.Current.StartWithWindows = value;
        // The system startup setting is applied first, then the save is scheduled.
        _startup.Apply(value);
        _settings.ScheduleSave(400);
        StatusText = value
            ? "Démarrage avec Windows activé."
            : "Démarrage avec Windows désactivé.";
    }

    /// <summary>
    /// Only the setting is stored and its save scheduled; no service is called here.
    /// </summary>
    partial void OnCapturePausedChanged(bool value)
    {
        if (_suppressPersist)
        {
            return;
        }

        _logger.LogInformation("Réglage pause capture : {Value}", value);
        _settings.Current.CapturePaused = value;
        _settings.ScheduleSave(400);
        StatusText = value
            ? "Capture en pause — les nouvelles copies ne sont pas enregistrées."
            : "Capture reprise.";
    }
}
