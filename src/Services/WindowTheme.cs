/*
 * Keeps a WinUI window's title bar in line with the theme its root content actually uses. Track
 * makes ApplyTitleBar run again on theme changes, on loading and on activation, and also applies
 * it once immediately. ApplyTitleBar resolves light or dark, sets the DWM dark-mode attribute for
 * the frame, and paints every title-bar color from one of two fixed palettes.
 */
using Microsoft.UI.Windowing;
using Windows.UI;
using WinRT.Interop;
using WelriDor.Services.Native;
using Microsoft.UI.Xaml;

namespace WelriDor.Services;

/// <summary>
/// Couleur barre de titre alignée sur le thème applicatif, miroir dark mode Windows.
/// </summary>
public static class WindowTheme
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    public static void Track(Window window)
    {
        if (window.Content is FrameworkElement root)
        {
            root.ActualThemeChanged += (_, _) => ApplyTitleBar(window);
            root.Loaded += (_, _) => ApplyTitleBar(window);
        }

        window.Activated += (_, _) => ApplyTitleBar(window);
        ApplyTitleBar(window);
    }

    public static void ApplyTitleBar(Window window)
    {
        // Without FrameworkElement content there is no theme to read, so the title bar is left
        // unchanged.
        if (window.Content is not FrameworkElement root)
        {
            return;
        }

        // The Default theme falls back to the Windows app setting: an AppsUseLightTheme value of
        // 0, or a missing value, means dark.
        var dark = root.ActualTheme switch
        {
            ElementTheme.Dark => true,
            ElementTheme.Light => false,
            _ => !SystemUsesLightTheme(),
        };

        var hwnd = WindowNative.GetWindowHandle(window);
        var darkFlag = dark ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref darkFlag, sizeof(int));

        var titleBar = window.AppWindow.TitleBar;
        var bg = dark ? Color.FromArgb(255, 32, 32, 32) : Color.FromArgb(255, 243, 243, 243);
        var fg = dark ? Color.FromArgb(255, 255, 255, 255) : Color.FromArgb(255, 28, 28, 28);
        var hover = dark ? Color.FromArgb(255, 58, 58, 58) : Color.FromArgb(255, 229, 229, 229);
        var pressed = dark ? Color.FromArgb(255, 80, 80, 80) : Color.FromArgb(255, 204, 204, 204);
        var muted = dark ? Color.FromArgb(255, 160, 160, 160) : Color.FromArgb(255, 110, 110, 110);

        titleBar.BackgroundColor = bg;
        titleBar.ForegroundColor = fg;
        // Inactive states keep the same background but switch to the muted foreground, so only the
        // text dims when the window loses focus.
        titleBar.InactiveBackgroundColor = bg;
        titleBar.InactiveForegroundColor = muted;
        titleBar.ButtonBackgroundColor = bg;
        titleBar.ButtonForegroundColor = fg;
        titleBar.ButtonHoverBackgroundColor = hover;
        titleBar.ButtonHoverForegroundColor = fg;
        titleBar.ButtonPressedBackgroundColor = pressed;
        titleBar.ButtonPressedForegroundColor = fg;
        titleBar.ButtonInactiveBackgroundColor = bg;
        titleBar.ButtonInactiveForegroundColor = muted;
    }

    /// <summary>
    /// A missing key or a non-integer value yields false, which ApplyTitleBar treats as dark.
    /// </summary>
    private static bool SystemUsesLightTheme()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        var value = key?.GetValue("AppsUseLightTheme");
        return value is int v && v != 0;
    }
}
