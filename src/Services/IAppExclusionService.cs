using WelriDor.Models;

namespace WelriDor.Services;

public interface IAppExclusionService
{
    bool IsClipboardOwnerExcluded();

    /// <summary>Nom de processus ramené à un nom de fichier (« .exe » ajouté s'il manque) ; null s'il est invalide.</summary>
    string NormalizeProcessName(string raw);

    /// <summary>Le processus est WelriDor lui-même.</summary>
    bool IsSelfProcess(string processName);

    /// <summary>Liste intégrée : indépendante des réglages, exclusion impossible à retirer dans l'UI.</summary>
    bool IsBuiltInPasswordManager(string processName);

    IReadOnlyList<VisibleWindowApp> ListVisibleApps();
}
