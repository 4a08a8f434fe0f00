/*
 * Holds the entry list with a Version that defaults to 1.
 */
namespace WelriDor.Models;

public sealed class HistoryIndex
{
    public int Version { get; set; } = 1;

    public List<ClipboardEntry> Entries { get; set; } = [];
}
