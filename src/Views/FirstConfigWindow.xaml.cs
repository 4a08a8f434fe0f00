using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using WelriDor.Services;
using WelriDor.Services.Native;
using WelriDor.ViewModels;

namespace WelriDor.Views;

/// <summary>
/// Fenêtre de configuration initiale (wizard en deux étapes) : capture de la combinaison
/// d'activation, puis choix de la politique de rétention.
/// </summary>
public sealed partial class FirstConfigWindow : Window
{
    private readonly HotkeyCaptureListener _capture;
    private readonly IWinVSuppressService _winV;
    private readonly ILogger<FirstConfigWindow> _logger;
    private bool _fitted; // calage unique au premier montage

    public FirstConfigWindow(
        FirstConfigViewModel viewModel,
        HotkeyCaptureListener capture,
        IWinVSuppressService winV,
        ILogger<FirstConfigWindow> logger)
    {
        ViewModel = viewModel;
        _capture = capture;
        _winV = winV;
        _logger = logger;

        InitializeComponent();

        Title = "WelriDor — Configuration";
        AppIcon.Apply(AppWindow);
        WindowTheme.Track(this);
        // This provisional size is replaced by FitToWorkArea on the first activation.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 1200));

        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        _capture.Captured += OnCaptured;
        Activated += OnActivated;
        Closed += OnClosed;

        _logger.LogInformation("Fenêtre configuration initiale ouverte");
        // Capture mode pauses the Win+V hook while the capture listener runs. StopCaptureMode
        // resumes it.
        StartCaptureMode();
    }

    public FirstConfigViewModel ViewModel { get; }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Sizing happens once. Any failure falls back to the fixed size.
        if (!_fitted)
        {
            _fitted = true;
            try
            {
                FitToWorkArea();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Calage DPI impossible — taille par défaut conservée");
                AppWindow.Resize(new Windows.Graphics.SizeInt32(1100, 1200));
            }
        }

        // Donner le focus au panneau de capture quand il est visible, pour que la
        // combinaison soit interceptée dès le premier geste (une fenêtre fraîchement
        // activée a rarement déjà le focus clavier).
        if (ViewModel.Step == 1 && !ViewModel.IsTestingHotkey)
            CaptureBorder.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Calage sur l'écran de travail : 680×780 logiques × DPI réel, ramené s'il déborde
    /// sur un écran plus petit, centré ensuite. Évalué seulement à l'activation, une fois
    /// les XamlRoot et le DPI corrects.
    /// </summary>
    private void FitToWorkArea()
    {
        IntPtr monitor = NativeMethods.MonitorFromWindow(WindowNative.GetWindowHandle(this), NativeMethods.MonitorDefaultToNearest);
        double scale = 1.0;
        // GetDpiForMonitor returns 0 on success. A failure or a DPI below 96 keeps scale 1. At 144
        // dpi the scale is 1.5, giving 1020×1170.
        if (monitor != IntPtr.Zero
            && NativeMethods.GetDpiForMonitor(monitor, 0, out uint dpi, out _) == 0
            && dpi >= 96)
        {
            scale = dpi / 96.0;
        }

        int width = (int)Math.Round(680 * scale);
        int height = (int)Math.Round(780 * scale);

        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            int workWidth = info.Work.Right - info.Work.Left;
            int workHeight = info.Work.Bottom - info.Work.Top;
            // A 16-pixel margin is left on each side, with a floor of 520. On a 1366×728 work area
            // at scale 1, this gives 680×696.
            width = Math.Min(width, Math.Max(520, workWidth - 32));
            height = Math.Min(height, Math.Max(520, workHeight - 32));
            // Centred in the work area, for example x = Left + 343 for the case above. Max(0) pins
            // the window to the top-left when the 520 floor exceeds the area.
            int x = info.Work.Left + Math.Max(0, (workWidth - width) / 2);
            int y = info.Work.Top + Math.Max(0, (workHeight - height) / 2);
            AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
        }

        AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        _logger.LogInformation(
            "Fenêtre configuration fermée (setup terminé : {Completed})",
            ViewModel.IsSetupCompleted);

        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _capture.Captured -= OnCaptured;
        // Closing stops the listener and resumes the Win+V hook, whatever step the wizard was on.
        StopCaptureMode();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FirstConfigViewModel.Step)
            or nameof(FirstConfigViewModel.IsTestingHotkey))
        {
            // Étape changée : revenir en haut de la page.
            if (e.PropertyName == nameof(FirstConfigViewModel.Step))
                StepScroller.ChangeView(null, 0, null, disableAnimation: true);

            // Capture runs only in step 1 outside a test. During a test, the re-press must reach
            // the registered hotkey or the Win+V hook.
            if (ViewModel.Step == 1 && !ViewModel.IsTestingHotkey)
                StartCaptureMode();
            else
                StopCaptureMode();
        }
    }

    private void StartCaptureMode()
    {
        _winV.Pause();
        // This runs on every Step or IsTestingHotkey change, so the listener is started only if it
        // is not already listening.
        if (!_capture.IsListening)
            _capture.Start();
        CaptureBorder.Focus(FocusState.Programmatic);
    }

    private void StopCaptureMode()
    {
        _capture.Stop();
        _winV.Resume();
    }

    /// <summary>
    /// Capture transmise par le listener de hook pendant la saisie de la combinaison.
    /// L'interprétation de la combinaison revient au ViewModel via
    /// <see cref="FirstConfigViewModel.TryCaptureKey"/>.
    /// </summary>
    private void OnCaptured(object? sender, HotkeyCaptureEventArgs e)
    {
        ViewModel.TryCaptureKey(e.Ctrl, e.Alt, e.Shift, e.Win, e.Key);
    }

    private void CaptureBorder_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        CaptureBorder.Focus(FocusState.Programmatic);
        e.Handled = true;
    }

    private void CaptureBorder_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Repli si le clavier n'est pas couvert par le hook (prise de contrôle à
        // distance, tests). En environnement réel le hook capte avant la fenêtre.
        bool ctrl = IsDown(NativeMethods.VK_CONTROL) || IsDown(NativeMethods.VK_LCONTROL) || IsDown(NativeMethods.VK_RCONTROL);
        bool alt = IsDown(NativeMethods.VK_MENU) || IsDown(NativeMethods.VK_LMENU) || IsDown(NativeMethods.VK_RMENU);
        bool shift = IsDown(NativeMethods.VK_SHIFT) || IsDown(NativeMethods.VK_LSHIFT) || IsDown(NativeMethods.VK_RSHIFT);
        bool win = IsDown(NativeMethods.VK_LWIN) || IsDown(NativeMethods.VK_RWIN);

        if (ViewModel.TryCaptureKey(ctrl, alt, shift, win, e.Key))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    private static bool IsDown(int virtualKey)
        => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}
