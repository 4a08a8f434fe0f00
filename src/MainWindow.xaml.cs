/*
 * Runs the settings window, which hides when closed unless AllowClose is set, and drives hotkey
 * capture. Clicking edit starts capture in the view model, pauses the Win+V suppression,
 * subscribes to the capture listener and starts it. A captured combination, a cancel click or any
 * close all go through ReleaseCaptureHook, which undoes those three steps. The window also lets
 * the user pick a visible app to exclude in a dialog, remove exclusions, and hand the update
 * banner's buttons to its commands.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using WelriDor.Services;
using WelriDor.ViewModels;

namespace WelriDor;

public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }
    public UpdateBannerViewModel Banner { get; }

    /// <summary>Vrai uniquement lorsque l'app quitte réellement. Sinon fermer la fenêtre la CACHE.</summary>
    public bool AllowClose { get; set; }

    private readonly HotkeyCaptureListener _capture;
    private readonly IWinVSuppressService _winV;
    private readonly ILogger<MainWindow> _logger;

    public MainWindow(MainViewModel viewModel, HotkeyCaptureListener capture, IWinVSuppressService winV, ILogger<MainWindow> logger, UpdateBannerViewModel updateBanner)
    {
        ViewModel = viewModel;
        Banner = updateBanner;
        _capture = capture;
        _winV = winV;
        _logger = logger;
        InitializeComponent();
        AppWindow.Resize(new Windows.Graphics.SizeInt32(560, 860));
        Title = "WelriDor — Réglages";
        AppIcon.Apply(AppWindow);
        WindowTheme.Track(this);
        // Every close request goes through OnClosing, so the X button can be turned into a hide.
        AppWindow.Closing += OnClosing;
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Capture is ended on every close, hidden or real, so a hidden window never leaves the
        // listener running or suppression paused.
        ReleaseCaptureHook();
        ViewModel.CancelHotkeyCapture();
        if (AllowClose)
        {
            _logger.LogInformation("Fenêtre Réglages fermée (quitter autorisé)");
            return;
        }
        // Fermeture de routine (bouton X) : on CACHE la fenêtre sans quitter l'app.
        _logger.LogInformation("Fermeture Réglages → fenêtre cachée (pas d'arrêt)");
        // Cancelling the close keeps the window object alive, and SW_HIDE only takes it off
        // screen, so it can be shown again later.
        args.Cancel = true;
        var hwnd = WindowNative.GetWindowHandle(this);
        Services.Native.NativeMethods.ShowWindow(hwnd, Services.Native.NativeMethods.SW_HIDE);
    }

    private void EditHotkey_Click(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Capture raccourci démarrée (Réglages)");
        ViewModel.BeginHotkeyCapture();
        _winV.Pause();
        // Removing before adding keeps a single subscription when edit is clicked several times;
        // otherwise OnCaptured would run once per click.
        _capture.Captured -= OnCaptured;
        _capture.Captured += OnCaptured;
        // A listener that is already running is not started a second time.
        if (!_capture.IsListening) _capture.Start();
    }

    private void CancelHotkey_Click(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Capture raccourci annulée (Réglages)");
        ReleaseCaptureHook();
        ViewModel.CancelHotkeyCapture();
    }

    private void OnCaptured(object? sender, HotkeyCaptureEventArgs e)
    {
        // The hook is released before the hotkey is applied, so the listener stops taking keys and
        // suppression resumes even if applying fails.
        ReleaseCaptureHook();
        ViewModel.ApplyCapturedHotkey(e.Ctrl, e.Alt, e.Shift, e.Win, e.Key);
    }

    private void ReleaseCaptureHook()
    {
        _capture.Captured -= OnCaptured;
        _capture.Stop();
        _winV.Resume();
    }

    private async void PickExclusion_Click(object sender, RoutedEventArgs e)
    {
        var allApps = ViewModel.ListVisibleApps();
        // With no visible app, no dialog is opened at all.
        if (allApps.Count == 0) return;
        _logger.LogInformation("Dialogue exclusion ouvert ({Count} app(s) visibles)", allApps.Count);

        var picker = new ListView
        {
            ItemsSource = allApps,
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 360,
            Width = 420
        };
        if (Application.Current.Resources.TryGetValue("SolidBackgroundFillColorBaseBrush", out var brush) && brush is Microsoft.UI.Xaml.Media.Brush b)
            picker.Background = b;
        // Preselecting the first row means pressing Exclure without clicking still picks an app;
        // the list is known to be non-empty here.
        picker.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            Title = "Exclure une application",
            Content = picker,
            PrimaryButtonText = "Exclure",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // A cancelled dialog, or a selection that is not a VisibleWindowApp, adds nothing.
        if (result == ContentDialogResult.Primary && picker.SelectedItem is WelriDor.Models.VisibleWindowApp chosen)
        {
            _logger.LogInformation("Dialogue exclusion : {Process} choisi", chosen.ProcessName);
            ViewModel.AddVisibleApp(chosen);
        }
        else
        {
            _logger.LogDebug("Dialogue exclusion annulé");
        }
    }

    private void RemoveExclusion_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the ExclusionEntry of its list row; any other sender or
        // context is ignored.
        if (sender is FrameworkElement fe && fe.DataContext is ExclusionEntry entry)
            ViewModel.RemoveExclusion(entry);
    }

    /// <summary>
    /// Closing the info bar postpones the update instead of only hiding the bar.
    /// </summary>
    private void UpdateBar_CloseClicked(InfoBar sender, object args) => Banner.PostponeCommand.Execute(null);
    private void UpdateNow_Click(object sender, RoutedEventArgs e) => Banner.ApplyCommand.Execute(null);
}
