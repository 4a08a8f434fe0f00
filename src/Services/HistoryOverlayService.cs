/*
 * Shows, positions and closes the clipboard history overlay window. Show first records the
 * foreground window as the paste target, then lazily builds the window and its view model, sizes
 * it for the monitor's DPI near the cursor, makes it topmost and excluded from capture, refreshes
 * the list and activates it. The window is thrown away on every close, whether from Hide, Escape,
 * the view model's RequestClose, loss of activation or an external close, so each Show starts from
 * a new window. _closingFromUs marks a close started by Hide so that the Activated handler does
 * not call Hide again.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using WinRT.Interop;
using WelriDor.Services.Native;
using WelriDor.ViewModels;
using WelriDor.Views;

namespace WelriDor.Services;

/// <summary>
/// Overlay d'historique — positionnement sous le curseur dans le moniteur courant, topmost,
/// WDA_EXCLUDEFROMCAPTURE.
/// </summary>
public sealed class HistoryOverlayService : IHistoryOverlayService
{
    private readonly IServiceProvider _services;
    private readonly IPasteService _paste;
    private readonly ILogger<HistoryOverlayService> _logger;
    private HistoryOverlayWindow? _window;
    private bool _closingFromUs;

    public bool IsVisible { get; private set; }

    public HistoryOverlayService(IServiceProvider services, IPasteService paste, ILogger<HistoryOverlayService> logger)
    {
        _services = services;
        _paste = paste;
        _logger = logger;
    }

    /// <summary>
    /// The foreground window must be read before EnsureWindow and Activate run, or the overlay
    /// itself would become the paste target.
    /// </summary>
    public void Show()
    {
        // Cible du coller : la fenêtre qui a le focus AVANT l'affichage de l'overlay.
        _paste.TargetHwnd = NativeMethods.GetForegroundWindow();

        EnsureWindow();
        PositionNearCursor();
        ApplyTopmostAndExcludeCapture();
        _window!.ViewModel.Refresh();
        _window.Activate();
        IsVisible = true;
        _logger.LogInformation("Overlay historique affiché");
    }

    public void Hide()
    {
        // Returns without doing anything when there is no window or it is already hidden, so
        // repeated calls from Escape, deactivation and RequestClose do no harm.
        if (_window is null || !IsVisible) return;
        _closingFromUs = true;
        try
        {
            // Fermeture réelle : la fenêtre est complètement recréée au prochain Show().
            _window.Close();
            _window = null;
            _logger.LogInformation("Overlay historique fermé — fenêtre recréée au prochain affichage");
        }
        finally
        {
            _closingFromUs = false;
            IsVisible = false;
        }
    }

    public void Toggle()
    {
        if (IsVisible) Hide(); else Show();
    }

    private void EnsureWindow()
    {
        if (_window is not null) return;

        // Each new window gets its own view model from the container, and RequestClose is wired to
        // Hide so that a close started by the view model takes the same path.
        var vm = _services.GetRequiredService<HistoryViewModel>();
        vm.RequestClose = Hide;
        _window = new HistoryOverlayWindow(vm);

        // Keeps the overlay out of Alt+Tab and other window switchers.
        _window.AppWindow.IsShownInSwitchers = false;
        _window.AppWindow.TitleBar.ExtendsContentIntoTitleBar = false;

        _window.Activated += OnActivated;
        _window.Closed += (_, _) =>
        {
            // Fermeture externe (système/clavier Alt+F4) : on libère la référence pour que le
            // prochain Show() recrée une fenêtre neuve.
            _window = null;
            IsVisible = false;
        };
        var keyboardRoot = _window.Content;
        if (keyboardRoot is not null)
        {
            // Escape is handled both by a hidden keyboard accelerator and by a KeyDown handler on
            // the root element; if both fire, the second Hide returns early because IsVisible is
            // already false.
            var esc = new KeyboardAccelerator { Key = VirtualKey.Escape };
            esc.Invoked += (_, args) =>
            {
                Hide();
                args.Handled = true;
            };
            keyboardRoot.KeyboardAccelerators.Add(esc);
            keyboardRoot.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        }

        if (_window.Content is FrameworkElement root)
        {
            root.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Escape)
                {
                    Hide();
                    e.Handled = true;
                }
            };
        }
    }

    /// <summary>
    /// Deactivation closes the overlay only while it is visible and not already being closed by
    /// Hide.
    /// </summary>
    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // Perte d'activation (ex. focus rendu à la cible après un collage) → fermeture,
        // sauf si la fermeture est déjà initiée par nous (évite la réentrance).
        if (args.WindowActivationState == WindowActivationState.Deactivated && !_closingFromUs && IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// Example: at 144 DPI the scale is 1.5, giving 600×645 px. With a work area of 0..1920 ×
    /// 0..1040 and the cursor at (100, 300), x = clamp(-200, 8, 1312) = 8 and y = clamp(-361, 8,
    /// 387) = 8, so the window is centred above the cursor and pushed back inside an 8 px margin.
    /// Math.Max keeps each upper bound at or above the lower bound, because Math.Clamp throws when
    /// min exceeds max, as it would with a window larger than the work area.
    /// </summary>
    private void PositionNearCursor()
    {
        if (_window is null) return;

        NativeMethods.GetCursorPos(out var cursor);

        var monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MonitorDefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return;

        // Taille PHYSIQUE (px) = DIP × DPI du moniteur, sinon elle est trop petite
        // (voire invisible) sur les écrans à mise à l'échelle.
        var dpiScale = 1d;
        // A zero return means success. A failed call or a DPI below 96 leaves the scale at 1.
        if (NativeMethods.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX >= 96)
        {
            dpiScale = dpiX / 96d;
        }

        const int baseWidth = 400;
        const int baseHeight = 430;

        var width = (int)Math.Round(baseWidth * dpiScale);
        var height = (int)Math.Round(baseHeight * dpiScale);

        var work = info.Work;
        var maxX = Math.Max(work.Left + 8, work.Right - width - 8);
        var maxY = Math.Max(work.Top + 8, work.Bottom - height - 8);
        var x = Math.Clamp(cursor.X - width / 2, work.Left + 8, maxX);
        var y = Math.Clamp(cursor.Y - height - 16, work.Top + 8, maxY);

        NativeMethods.SetWindowPos(
            WindowNative.GetWindowHandle(_window),
            NativeMethods.HwndTopmost,
            x,
            y,
            width,
            height,
            NativeMethods.SwpShowWindow);

        try
        {
            // Repeats the size and position through AppWindow; if that throws, the SetWindowPos
            // result stands.
            _window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            _window.AppWindow.Move(new Windows.Graphics.PointInt32(x, y));
        }
        catch
        {
            // Positionnement AppWindow facultatif — SetWindowPos a déjà fait le travail.
            _logger.LogDebug("Redimensionnement AppWindow ignoré — SetWindowPos a suffi");
        }
    }

    /// <summary>
    /// Topmost is applied again without moving or resizing. The display affinity is meant to keep
    /// the overlay out of screenshots and screen sharing, and only an exception from that call is
    /// caught. The presenter stays resizable with its border and title bar, but loses the maximize
    /// and minimize buttons.
    /// </summary>
    private void ApplyTopmostAndExcludeCapture()
    {
        if (_window is null) return;
        var hwnd = WindowNative.GetWindowHandle(_window);
        NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HwndTopmost,
            0,
            0,
            0,
            0,
            NativeMethods.SwpShowWindow | NativeMethods.SwpNoMove | NativeMethods.SwpNoSize);

        try
        {
            NativeMethods.SetWindowDisplayAffinity(hwnd, NativeMethods.WdaExcludeFromCapture);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WDA_EXCLUDEFROMCAPTURE non disponible");
        }

        try
        {
            if (_window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = true;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
                presenter.SetBorderAndTitleBar(true, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Réglages presenter overlay ignorés");
        }
    }
}
