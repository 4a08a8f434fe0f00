/*
 * Mutable user settings. A new instance defaults to retention by entry count with 500 entries, 30
 * days, 500 megabytes, starting with Windows, and an empty exclusion list.
 */
namespace WelriDor.Models;

public sealed class AppSettings
{
    public bool IsSetupCompleted { get; set; }

    /// <summary>
    /// null quand l'utilisateur n'a choisi aucun raccourci global.
    /// </summary>
    public string? Hotkey { get; set; }

    public bool CapturePaused { get; set; }

    public RetentionMode RetentionMode { get; set; } = RetentionMode.ByEntryCount;

    public int RetentionDays { get; set; } = 30;

    public int RetentionMaxMegabytes { get; set; } = 500;

    public int RetentionMaxEntries { get; set; } = 500;

    public bool StartWithWindows { get; set; } = true;

    public List<AppExclusionRule> Exclusions { get; set; } = [];
}
