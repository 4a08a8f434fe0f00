/*
 * Starts the WinUI clipboard-history app and wires its parts together. OnLaunched builds the
 * service container and Serilog logging, and lets only one instance run. It writes a session
 * marker so that an unclean shutdown can be detected on the next launch. It turns off the Windows
 * clipboard history and takes over Win+V, then either shows the first-setup window or starts the
 * configured shell: clipboard pipeline, hidden settings window, tray, hotkey, startup option and a
 * background update check. Events from the tray, the hotkeys, the update service and a second
 * instance reach the UI thread through Dispatch. _settingsWindow is shared by the tray, the
 * settings display and the exit path, and EndSession runs only once across every exit route.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;
using Windows.Graphics;
using WinRT.Interop;
using WelriDor.Models;
using WelriDor.Services;
using WelriDor.Services.Native;
using WelriDor.ViewModels;
using WelriDor.Views;

namespace WelriDor;

public partial class App : Application
{
    /// <summary>
    /// Set at the start of OnLaunched; until then it holds null, so nothing may resolve services
    /// before launch.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Holds either the FirstConfigWindow or the hidden MainWindow; the tray takes its window
    /// handle from it, and ExitApp allows it to close only when it is a MainWindow.
    /// </summary>
    private Window? _settingsWindow;
    /// <summary>
    /// Captured on the UI thread in OnLaunched; while it is null, Dispatch runs actions inline.
    /// </summary>
    private DispatcherQueue? _uiDispatcher;
    private SingleInstanceGuard? _instance;
    /// <summary>
    /// Ensures the HotkeyPressed handler is attached once, even if StartConfiguredApp runs more
    /// than once.
    /// </summary>
    private bool _hotkeyRouted;
    private ILogger<App> _log = null!;
    /// <summary>
    /// Stays default if the marker could not be written, and EndSession then reports a duration of
    /// 0 s.
    /// </summary>
    private DateTimeOffset _sessionStarted;
    private string? _sessionMarkerPath;
    /// <summary>
    /// Set by the first EndSession call, so later exit paths (for example ProcessExit after
    /// ExitApp) neither log nor flush again.
    /// </summary>
    private bool _sessionEnded;
    private IUpdateService? _updates;
    private UpdateBannerViewModel? _updateBanner;

    public App()
    {
        InitializeComponent();
        // XAML-level exceptions are logged and marked handled in OnUnhandledException instead of
        // ending the process.
        UnhandledException += OnUnhandledException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Must come first: ConfigureServices also creates Log.Logger, and every later step
            // resolves its dependencies from Services.
            Services = ConfigureServices();
            _log = Services.GetRequiredService<ILogger<App>>();
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Can fire after ExitApp has already ended the session; the _sessionEnded flag turns
            // that second call into a no-op.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => EndSession("ProcessExit");

            // Instance unique : la seconde ne crée jamais l'overlay
            _instance = Services.GetRequiredService<SingleInstanceGuard>();
            // A secondary instance only wakes the primary through SignalPeer, closes its own
            // session and exits with code 0 before any window or hook is created.
            if (!_instance.IsPrimary)
            {
                _log.LogInformation("Seconde instance détectée — signal envoyé à la première, sortie");
                _instance.SignalPeer();
                EndSession("Seconde instance");
                Environment.Exit(0);
                return;
            }
            // The peer signal can arrive off the UI thread; Dispatch marshals it. _uiDispatcher is
            // assigned on the next line, so a signal that arrives before then runs inline.
            _instance.PeerActivated += (_, _) => Dispatch(OnPeerActivated);

            _uiDispatcher = DispatcherQueue.GetForCurrentThread();
            InitSessionMarker();
            _log.LogInformation("WelriDor démarré (v{Version})",
                typeof(App).Assembly.GetName().Version?.ToString() ?? "?");
            LogSystemContext();
            // MigrationError and MovedItems are filled by AppDataPaths.EnsureMigrated, which runs
            // inside ConfigureServices.
            if (AppDataPaths.MigrationError != null)
            {
                _log.LogWarning(AppDataPaths.MigrationError, "Migration depuis l'ancien dossier incomplète ({Moved} élément(s) déplacé(s)) — dossier neuf utilisé",
                    AppDataPaths.MovedItems);
            }

            // Win+V à WelriDor : désactive l'historique Windows et libère Win+V d'Explorer.exe
            var winHist = Services.GetRequiredService<IWindowsClipboardHistoryService>();
            // Both attempts only report a message that gets logged; a failure here does not stop
            // the launch.
            winHist.TryDisableWindowsClipboardHistory(out var histMsg);
            _log.LogInformation("Disable Win clipboard: {Msg}", histMsg);
            winHist.TryReleaseWinVFromExplorer(out var explMsg);
            _log.LogInformation("Release Win+V: {Msg}", explMsg);

            ISettingsService settings = Services.GetRequiredService<ISettingsService>();

            // Premier lancement : configuration guidée, pas directement l'app configurée
            if (!settings.Current.IsSetupCompleted)
            {
                ShowFirstConfig();
            }
            else
            {
                // Setup already done: the full shell starts right away; otherwise it starts from
                // the SetupCompleted handler in ShowFirstConfig.
                StartConfiguredApp(settings);
            }

            // Interception de Win+V : le raccourci ouvre l'overlay
            try
            {
                // Runs before the Win+V hook starts; any failure here or in the hook is only
                // logged, and the rest of the app keeps running.
                winHist.RestartClipboardUiHosts();
                IWinVSuppressService winV = Services.GetRequiredService<IWinVSuppressService>();
                // The handler is attached before Start so that no press is missed.
                winV.WinVPressed += (_, _) => Dispatch(ShowHistoryOverlay);
                winV.Start();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Impossible d'activer l'interception Win+V");
            }
        }
        catch (Exception ex)
        {
            // Uses the static Serilog logger because _log is still unset if ConfigureServices
            // threw; the rethrow lets the launch fail.
            Log.Fatal(ex, "Échec fatal au lancement");
            EndSession("Échec lancement");
            throw;
        }
    }

    /// <summary>
    ///     Marqueur de session.
    ///     Si un fichier session.marker subsiste au démarrage, la session précédente ne s'est pas
    ///     terminée proprement (crash, kill, extinction brutale).
    ///     Le marqueur est effacé à la sortie propre (EndSession).
    /// </summary>
    private void InitSessionMarker()
    {
        try
        {
            // The logs folder is created in ConfigureServices, which runs before this method.
            _sessionMarkerPath = Path.Combine(AppDataPaths.Root, "logs", "session.marker");
            if (File.Exists(_sessionMarkerPath))
            {
                // The file holds the round-trip ("O") timestamp written below, so the warning
                // shows when the unfinished session started.
                var prevStart = File.ReadAllText(_sessionMarkerPath).Trim();
                _log.LogWarning("Arrêt anormal détecté : la session précédente (démarrée {PreviousStart}) n'a pas fini proprement", prevStart);
                File.Delete(_sessionMarkerPath);
            }

            _sessionStarted = DateTimeOffset.Now;
            // The marker is rewritten for this session and removed only by EndSession; if it is
            // still there at the next launch, that launch reports an abnormal stop.
            File.WriteAllText(_sessionMarkerPath, _sessionStarted.ToString("O"));
            _log.LogInformation("Session ouverte — marqueur écrit, durée suivie jusqu'à l'arrêt");
        }
        catch (Exception ex)
        {
            // On failure, _sessionStarted may stay default, so EndSession reports a duration of 0
            // s.
            _log.LogWarning(ex, "Marqueur de session indisponible — détection d'arrêt anormal désactivée");
        }
    }

    private void EndSession(string reason)
    {
        if (_sessionEnded) return;
        _sessionEnded = true;
        try
        {
            // _sessionMarkerPath stays null if InitSessionMarker never ran, as happens in a second
            // instance or on an early failure.
            if (_sessionMarkerPath != null && File.Exists(_sessionMarkerPath))
                File.Delete(_sessionMarkerPath);
        }
        catch
        {
            // best-effort : marqueur non supprimé → signalé au prochain démarrage
        }
        // Example: a session started at 10:00:00.0 and ended at 10:02:05.6 gives 125.6 s, which is
        // logged as 126 s.
        var secs = _sessionStarted == default ? 0 : Math.Round((DateTimeOffset.Now - _sessionStarted).TotalSeconds);
        Log.Information("Session terminée ({Reason}, durée {Seconds} s)", reason, secs);
        // Flushes so that the closing line reaches the file before the process goes away.
        Log.CloseAndFlush();
    }

    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject is not always an Exception; anything else is wrapped with its string
            // form so that it can still be logged.
            Exception ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "exception inconnue");
            Log.Fatal(ex, "Exception domaine non gérée (IsTerminating={Terminating})", e.IsTerminating);
            // Flushes at once, because the process may terminate right after this handler returns.
            Log.CloseAndFlush();
        }
        catch
        {
            // dernière ligne : rien d'utile à faire
        }
    }

    /// <summary>
    ///     Tâche async échouée jamais observée : on la journalise et on la marque comme observée.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Log.Error(e.Exception, "Tâche non observée ({Count} exception(s))", e.Exception.InnerExceptions.Count);
            // Marks the task's exceptions as observed after they are logged, so they are handled
            // here and not surfaced later.
            e.SetObserved();
        }
        catch
        {
            // best-effort
        }
    }

    private void LogSystemContext()
    {
        try
        {
            // Admin status is logged because hooks and registry changes can depend on elevation.
            var isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // RAM is the GC's available-memory figure divided by 1024×1024; for example,
            // 17179869184 bytes is logged as 16384 Mo.
            _log.LogInformation("Système : {Os}, process {ProcArch}, .NET {NetVersion}, CPU {Cores} cœurs, RAM {RamMo} Mo, admin={Admin}, locale={Locale}",
                Environment.OSVersion.VersionString,
                Environment.Is64BitProcess ? "x64" : "x86",
                Environment.Version,
                Environment.ProcessorCount,
                GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
                isAdmin,
                CultureInfo.CurrentCulture.Name);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Contexte système indisponible");
        }
    }

    /// <summary>
    ///     Démarre le shell tray+overlay.
    /// </summary>
    private void StartConfiguredApp(ISettingsService settings)
    {
        // Runs first, so the history is loaded and listening before the tray or the overlay can
        // show it.
        StartClipboardPipeline();

        // L'overlay peut ouvrir les réglages ; la fenêtre est créée d'avance, cachée,
        // pour que l'ouverture soit instantanée.
        Services.GetRequiredService<HistoryViewModel>().RequestOpenSettings = () => Dispatch(ShowSettingsWindow);
        // Must come before StartTray, which returns without doing anything if _settingsWindow is
        // null, because the tray needs this window's handle.
        CreateHiddenSettingsHost();
        StartTray();
        WireHotkeyToOverlay();
        // Re-registers the saved hotkey only after WireHotkeyToOverlay has attached the handler
        // that opens the overlay.
        RestoreRegisteredHotkey(settings);

        // Lancement avec Windows : réappliqué à chaque démarrage.
        Services.GetRequiredService<IStartupService>().Apply(settings.Current.StartWithWindows);
        _log.LogInformation("App configurée : tray + overlay + écoute");

        // Kept in a field so the update callback below stays tied to this running app.
        _updates = Services.GetRequiredService<IUpdateService>();

        // Sortie propre demandée par l'updater avant le remplacement du binaire.
        _updates.CleanExitRequested = () => Dispatch(() => ExitApp("mise à jour lancée"));
        // The banner view model is the same singleton that is injected into MainWindow, so any
        // update state it prepares is shared with the settings window.
        _updateBanner = Services.GetRequiredService<UpdateBannerViewModel>();

        // Vérification des mises à jour en arrière-plan, sans bloquer l'UI.
        _ = Task.Run(() => _updateBanner.PrepareAsync(CancellationToken.None));
    }

    /// <summary>
    ///     Seconde instance : réveil de la première.
    /// </summary>
    private void OnPeerActivated()
    {
        _log.LogInformation("Réveil demandé par une seconde instance");
        var s = Services.GetRequiredService<ISettingsService>();
        // Before setup is complete there is no overlay, so the setup window (held in
        // _settingsWindow) is brought forward instead.
        if (s.Current.IsSetupCompleted) ShowHistoryOverlay();
        else if (_settingsWindow != null) ShowSettingsWindow();
    }

    /// <summary>
    ///     Fenêtre de réglages créée d'avance, jamais affichée au démarrage ;
    ///     l'ouverture ultérieure reste instantanée.
    /// </summary>
    private void CreateHiddenSettingsHost()
    {
        // Built with singleton services, so it shares the capture listener and the Win+V hook with
        // the rest of the app.
        MainWindow window = new(
            Services.GetRequiredService<MainViewModel>(),
            Services.GetRequiredService<HotkeyCaptureListener>(),
            Services.GetRequiredService<IWinVSuppressService>(),
            Services.GetRequiredService<ILogger<MainWindow>>(),
            Services.GetRequiredService<UpdateBannerViewModel>());
        _settingsWindow = window;
        window.Activate(); // matérialise l'arbre visuel sans jamais afficher la fenêtre
        // Hidden through Win32 right after activation, so it never appears on screen at startup.
        NativeMethods.ShowWindow(WindowNative.GetWindowHandle(window), NativeMethods.SW_HIDE);
        window.AppWindow.IsShownInSwitchers = true;
    }

    private void StartTray()
    {
        // Without the settings window there is no handle for the tray, and no tray is started.
        if (_settingsWindow == null) return;
        IntPtr hwnd = WindowNative.GetWindowHandle(_settingsWindow);
        var tray = Services.GetRequiredService<ITrayIconService>();
        tray.OpenHistoryRequested += (_, _) => Dispatch(ShowHistoryOverlay);
        tray.OpenSettingsRequested += (_, _) => Dispatch(ShowSettingsWindow);
        tray.ExitRequested += (_, _) => Dispatch(() => ExitApp("menu tray"));
        // The tray is bound to the hidden settings window's handle.
        tray.Start(hwnd);
    }

    private void ShowHistoryOverlay()
    {
        _log.LogInformation("Overlay historique demandé (raccourci / tray / réveil)");
        // Toggle shows the overlay if it is hidden and hides it if it is shown, so pressing the
        // shortcut again closes it.
        Services.GetRequiredService<IHistoryOverlayService>().Toggle();
    }

    private void ShowSettingsWindow()
    {
        if (_settingsWindow == null) return;
        _log.LogInformation("Réglages affichés (tray / engrenage overlay)");
        IntPtr h = WindowNative.GetWindowHandle(_settingsWindow);
        // SW_RESTORE reverses the SW_HIDE used at creation and also undoes a minimize, before the
        // window is brought to the foreground.
        NativeMethods.ShowWindow(h, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(h);
        _settingsWindow.Activate();
        ForceRepaint(_settingsWindow);
    }

    private void ForceRepaint(Window window)
    {
        try
        {
            SizeInt32 size = window.AppWindow.Size;
            // Example: an 800×600 window is resized to 801×600 and then back to 800×600, which
            // forces a new layout and redraw; a failure is only logged at debug level.
            window.AppWindow.Resize(new SizeInt32(size.Width + 1, size.Height));
            window.AppWindow.Resize(size);
            _log.LogDebug("Repaint forcé sur ré-affichage (anti-écran noir)");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Forçage de repaint ignoré");
        }
    }

    private void ExitApp(string reason = "menu tray")
    {
        _log.LogInformation("Fermeture demandée ({Reason})", reason);
        try
        {
            // Only MainWindow has AllowClose; it is set before Exit so the window allows itself to
            // close.
            if (_settingsWindow is MainWindow m) m.AllowClose = true;
            Services.GetRequiredService<ITrayIconService>().Dispose();
            Services.GetRequiredService<IHistoryOverlayService>().Hide();
            // Disposes the single-instance guard before exit.
            _instance?.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Nettoyage incomplet à la fermeture — sortie quand même");
        }
        // Runs after cleanup, even if cleanup failed, so the marker is removed and logs are
        // flushed before Exit.
        EndSession("Quitter (" + reason + ")");
        Exit();
    }

    /// <summary>
    ///     Le raccourci enregistré ouvre l'overlay.
    /// </summary>
    private void WireHotkeyToOverlay()
    {
        // StartConfiguredApp can run again from the setup flow; this check keeps a second handler
        // from opening the overlay twice per press.
        if (_hotkeyRouted) return;
        _hotkeyRouted = true;
        Services.GetRequiredService<IHotkeyService>().HotkeyPressed += (_, _) =>
            Dispatch(ShowHistoryOverlay);
    }

    /// <summary>
    ///     Ré-applique Settings.Hotkey. Win+V passe par WinVSuppress ;
    ///     les autres raccourcis sont enregistrés via IHotkeyService.TryRegister.
    /// </summary>
    private void RestoreRegisteredHotkey(ISettingsService settings)
    {
        // If the saved hotkey is missing or cannot be parsed, nothing is registered and nothing is
        // logged.
        if (!HotkeyGesture.TryParse(settings.Current.Hotkey, out HotkeyGesture? g) || g == null) return;
        // Win+V is already routed to the overlay by the WinVSuppress hook started in OnLaunched,
        // so it is not registered again here.
        if (g.IsWinV)
        {
            _log.LogInformation("Hotkey settings = Win+V (WinVSuppress → overlay)");
            return;
        }
        // If registration fails, the app keeps running without that shortcut and only logs the
        // error.
        if (!Services.GetRequiredService<IHotkeyService>().TryRegister(g, out var err))
            _log.LogWarning("Impossible de restaurer le raccourci {Hotkey} : {Error}", g, err);
        else
            _log.LogInformation("Raccourci restauré : {Hotkey}", g);
    }

    private void Dispatch(Action action)
    {
        // Runs the action synchronously when there is no dispatcher yet or the caller is already
        // on the UI thread; otherwise it queues the action and returns without waiting.
        if (_uiDispatcher == null || _uiDispatcher.HasThreadAccess)
        {
            action();
            return;
        }
        _uiDispatcher.TryEnqueue(() => action());
    }

    /// <summary>
    ///     Premier lancement (post-install) : configuration guidée.
    /// </summary>
    private void ShowFirstConfig()
    {
        _log.LogInformation("Ouverture configuration initiale (post-install)");

        // A transient view model, so this setup window gets its own instance.
        FirstConfigViewModel vm = Services.GetRequiredService<FirstConfigViewModel>();
        FirstConfigWindow window = new(vm, Services.GetRequiredService<HotkeyCaptureListener>(),
            Services.GetRequiredService<IWinVSuppressService>(), Services.GetRequiredService<ILogger<FirstConfigWindow>>());
        // When setup finishes, the full shell starts (which replaces _settingsWindow with the
        // hidden MainWindow), and then the captured setup window is closed.
        vm.SetupCompleted += (_, _) =>
        {
            try
            {
                ISettingsService settings = Services.GetRequiredService<ISettingsService>();

                StartConfiguredApp(settings);
                _log.LogInformation("Shell tray/overlay après activation");

                window.Close();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Échec bascule FirstConfig → app configurée");
            }
        };
        // Lets OnPeerActivated bring this setup window forward while setup is not yet complete.
        _settingsWindow = window;
        window.Activate();
    }

    /// <summary>
    ///     Démarre le pipeline : source de l'historique + écoute du clipboard.
    /// </summary>
    private void StartClipboardPipeline()
    {
        try
        {
            IClipboardHistoryStore store = Services.GetRequiredService<IClipboardHistoryStore>();
            // Loads first so that retention is applied to the history that is already saved.
            store.Load();
            store.ApplyRetention();
            IClipboardListener listener = Services.GetRequiredService<IClipboardListener>();
            // The IsListening check keeps a repeated StartConfiguredApp from starting the listener
            // twice.
            if (!listener.IsListening)
                listener.Start();
            _log.LogInformation("Pipeline clipboard démarré (store + listener)");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Échec démarrage pipeline clipboard");
        }
    }

    private static ServiceProvider ConfigureServices()
    {
        // Dossier de données (migration ponctuelle) + logs rotatifs quotidiens, 14 fichiers conservés.
        AppDataPaths.EnsureMigrated();
        // Logs live under the data root, which exists only after EnsureMigrated has run.
        var logDir = Path.Combine(AppDataPaths.Root, "logs");
        Directory.CreateDirectory(logDir);
        // The version is logged as "?" when the assembly carries none.
        var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "?";
        // Session = id unique du lancement : relie les lignes d'une même session.

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.WithProperty("App", "WelriDor")
            .Enrich.WithProperty("Version", version)
            .Enrich.WithProperty("Session", Guid.NewGuid().ToString("N"))
            .WriteTo.File(
                path: Path.Combine(logDir, "welridor-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024L * 1024L * 1024L, // 1 Gio par fichier
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext:l}: {Message:lj} {Properties:j}{NewLine}{Exception}")
            .CreateLogger();

        // This goes through the static logger because the container, and therefore ILogger<App>,
        // does not exist yet.
        Log.Information("Journal initialisé — rotation quotidienne, 14 fichiers conservés");

        ServiceCollection collection = new();
        // Removes the default providers so that every ILogger<T> writes through Serilog; dispose:
        // true hands ownership of the Serilog logger to the logging provider.
        collection.AddLogging(builder => builder.ClearProviders().AddSerilog(Log.Logger, dispose: true));
        // The singletons below are shared by every window and handler, which lets the tray,
        // hotkeys and overlay act on the same instances.
        collection.AddSingleton<SingleInstanceGuard>();
        collection.AddSingleton<IUpdateService, UpdateService>();
        collection.AddSingleton<UpdateBannerViewModel>();

        collection.AddSingleton<ISettingsService, SettingsService>();
        collection.AddSingleton<IHotkeyService, HotkeyService>();
        collection.AddSingleton<IWindowsClipboardHistoryService, WindowsClipboardHistoryService>();
        collection.AddSingleton<IWinVSuppressService, WinVSuppressService>();
        collection.AddSingleton<IClipboardHistoryStore, ClipboardHistoryStore>();

        collection.AddSingleton<IAppExclusionService, AppExclusionService>();
        collection.AddSingleton<IClipboardListener, ClipboardListener>();
        collection.AddSingleton<IPasteService, PasteService>();
        collection.AddSingleton<IHistoryOverlayService, HistoryOverlayService>();
        collection.AddSingleton<ITrayIconService, TrayIconService>();
        collection.AddSingleton<IStartupService, StartupService>();
        collection.AddSingleton<HotkeyCaptureListener>();
        collection.AddSingleton<HistoryViewModel>();
        // Transient: each resolution, one per window, creates a new view model.
        collection.AddTransient<MainViewModel>();
        collection.AddTransient<FirstConfigViewModel>();

        return collection.BuildServiceProvider();
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        try
        {
            // Uses the static logger, because a UI exception can occur before _log is assigned.
            Log.Fatal(e.Exception, "Exception non gérée UI");
        }
        catch
        {
            // dernière ligne de défense : rien d'utile à faire si le logger lui-même échoue
        }
        // Marking the exception handled keeps the app running after a UI exception.
        e.Handled = true;
    }
}
