/*
 * Exclusion rule pairing a process name with a title substring.
 */
namespace WelriDor.Models;

public sealed class AppExclusionRule
{
    public string ProcessName { get; set; } = string.Empty;

    public string TitleContains { get; set; } = string.Empty;
}
