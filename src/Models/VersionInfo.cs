/*
 * Product version metadata with a list of VersionRelease items, all defaulting to empty.
 */
namespace WelriDor.Models;

public sealed class VersionInfo
{
    public string Product { get; set; } = string.Empty;

    public string Latest { get; set; } = string.Empty;

    public string Platform { get; set; } = string.Empty;

    public List<VersionRelease> Versions { get; set; } = [];
}
