using System.IO;

namespace WelriDor.Services;

/// <summary>
/// Source unique des chemins de données utilisateur. <see cref="Root"/> regroupe
/// réglages, historique et logs dans <c>%LOCALAPPDATA%\AltadorSuite\WelriDor</c>.
/// </summary>
public static class AppDataPaths
{
    private static bool _ensured;

    /// <summary>Un déplacement depuis l’ancien emplacement a eu lieu (diagnostic).</summary>
    public static bool MigratedFromLegacy { get; private set; }

    /// <summary>Première erreur de déplacement rencontrée (null = tout est au bon endroit
    /// ou rien à déplacer).</summary>
    public static Exception? MigrationError { get; private set; }

    /// <summary>Nombre d’éléments effectivement déplacés par la migration (diagnostic).</summary>
    public static int MovedItems { get; private set; }

    /// <summary>
    /// Déplace une fois les données de l’ancien emplacement (<c>%LOCALAPPDATA%\WelriDor</c>)
    /// vers <see cref="Root"/>. Idempotent : ne déplace jamais par-dessus la nouvelle arborescence.
    /// </summary>
    public static void EnsureMigrated()
    {
        if (_ensured) return;
        // Set before the work, so a later call never retries, even after a failure.
        _ensured = true;

        var anyMoved = false;
        try
        {
            Directory.CreateDirectory(Root);
            // The non-short-circuit | tries all three moves even when an earlier one succeeds.
            if (MoveFileIfAbsent("settings.json") | MoveDirectoryIfAbsent("history") | MoveDirectoryIfAbsent("logs"))
            {
                anyMoved = true;
            }
        }
        catch (Exception ex)
        {
            // ??= keeps the first error. Later failures leave it unchanged.
            MigrationError ??= ex;
        }
        MigratedFromLegacy = anyMoved;
    }

    private static bool MoveFileIfAbsent(string name)
    {
        var source = Path.Combine(LegacyRoot, name);
        var target = Path.Combine(Root, name);
        // An existing target wins. The legacy item stays where it is, and nothing is merged.
        if (!File.Exists(source) || File.Exists(target)) return false;
        try
        {
            File.Move(source, target);
            // Counts top-level items, so a moved folder counts as one.
            MovedItems++;
            return true;
        }
        catch (Exception ex)
        {
            MigrationError ??= ex;
            return false;
        }
    }

    private static bool MoveDirectoryIfAbsent(string name)
    {
        var source = Path.Combine(LegacyRoot, name);
        var target = Path.Combine(Root, name);
        if (!Directory.Exists(source) || Directory.Exists(target)) return false;
        try
        {
            Directory.Move(source, target);
            MovedItems++;
            return true;
        }
        catch (Exception ex)
        {
            MigrationError ??= ex;
            return false;
        }
    }

    /// <summary>Dossier utilisateur de WelriDor.</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AltadorSuite",
        "WelriDor");

    /// <summary>Ancien emplacement (<c>%LOCALAPPDATA%\WelriDor</c>) utilisé avant la migration.</summary>
    public static string LegacyRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelriDor");
}
