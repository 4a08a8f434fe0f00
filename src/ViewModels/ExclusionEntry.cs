/*
 * Holds one exclusion rule, a process name with an optional title fragment, and builds its display
 * label.
 */
namespace WelriDor.ViewModels;

public sealed class ExclusionEntry
{
    public ExclusionEntry(string processName, string titleContains)
    {
        ProcessName = processName;
        TitleContains = titleContains;
    }

    public string ProcessName { get; }
    public string TitleContains { get; }

    /// <summary>
    /// A null or blank title fragment shows the process name alone.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(TitleContains)
        ? ProcessName
        : $"{ProcessName} — titre contient « {TitleContains} »";
}
