using System.IO;
using Microsoft.UI.Windowing;

namespace WelriDor.Services;

/// <summary>
/// Applique l'icône du produit aux fenêtres de l'application. <see cref="AppWindow.SetIcon"/>
/// accepte un chemin .ico brut.
/// </summary>
public static class AppIcon
{
    /// <summary>Chemin de l'icône copiée dans Assets en build (null si absente).</summary>
    public static string? FilePath { get; } = Resolve();

    public static void Apply(AppWindow window)
    {
        if (FilePath is null) return;
        try
        {
            window.SetIcon(FilePath);
        }
        catch
        {
            // Icône de barre des tâches : purement cosmétique, jamais bloquant.
        }
    }

    /// <summary>
    /// Resolved once at type initialisation. An icon added to Assets later is not seen until
    /// restart.
    /// </summary>
    private static string? Resolve()
    {
        var candidate = Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico");
        return File.Exists(candidate) ? candidate : null;
    }
}
