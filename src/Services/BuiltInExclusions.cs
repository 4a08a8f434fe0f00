using System.Text.RegularExpressions;

namespace WelriDor.Services;

/// <summary>
/// Liste intégrée des applications sensibles, par noms de processus. L'exclusion est non
/// interactive : le presse-papiers n'est jamais lu pendant qu'un gestionnaire de mots de passe
/// en est le propriétaire.
/// </summary>
internal static partial class BuiltInExclusions
{
    /// <summary>
    /// Looked up after Normalize, so entries here and in Prefixes must be lowercase a-z and 0-9
    /// only, or they never match.
    /// </summary>
    private static readonly HashSet<string> Exact = new(StringComparer.Ordinal)
    {
        "bdpwm", "ewallet", "keeper", "kpm", "pwsafe", "stpass",
    };

    /// <summary>
    /// Prefix match: a listed name followed by any suffix, such as an edition or version, also
    /// matches.
    /// </summary>
    private static readonly string[] Prefixes =
    {
        "1password", "authpass", "authy", "avirapassword", "avastpasswords", "avgpasswords",
        "bitdefenderwallet", "bitwarden", "buttercup", "cyberark", "dashlane", "delinea",
        "dropboxpasswords", "duodesktop", "encryptr", "enpass", "fsecurekey", "gopass",
        "icloudpasswords", "kasperskypassword", "keepass", "keeperpassword", "keepersecurity",
        "keeweb", "lastpass", "logmeonce", "microsoftauthenticator", "msecure", "myki",
        "nordpass", "nortonpassword", "oktaverify", "onlykey", "padloc", "passky",
        "passwordboss", "passworddepot", "passwordgorilla", "passwordsafe", "passwork",
        "pleasantpassword", "privateark", "protonpass", "psono", "qtpass", "remembear",
        "roboform", "safeincloud", "secretserver", "splashid", "steganos", "stickypassword",
        "thycotic", "trendmicropassword", "truekey", "winauth", "yubicoauthenticator",
        "zohovault", "2fast",
    };

    public static bool Matches(string processFileName)
    {
        var name = Normalize(processFileName);
        // Names that normalize to nothing, such as "-.exe", never match.
        if (name.Length == 0) return false;
        if (Exact.Contains(name)) return true;
        foreach (var prefix in Prefixes)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Nom de fichier de processus ramené à la forme des listes : sans ".exe",
    /// en minuscules, lettres a-z et chiffres seulement.</summary>
    private static string Normalize(string processFileName)
    {
        var name = processFileName.Trim();
        // Only a trailing ".exe" is stripped. For example, "My-App.EXE" → "My-App" → "myapp".
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // Lowercased before the regex, since the pattern keeps only lowercase letters and digits.
        return NonAlphanumeric().Replace(name.ToLowerInvariant(), string.Empty);
    }

    [GeneratedRegex("[^a-z0-9]")]
    private static partial Regex NonAlphanumeric();
}
