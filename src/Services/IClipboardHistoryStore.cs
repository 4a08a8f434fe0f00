/*
 * History store contract in which entries carry metadata and payloads are read asynchronously. The
 * Add methods return the created entry. Operations keyed by Guid return a bool, ClearUnpinned
 * returns an int, and HistoryChanged is exposed for listeners.
 */
using WelriDor.Models;

namespace WelriDor.Services;

public interface IClipboardHistoryStore
{
    IReadOnlyList<ClipboardEntry> Entries { get; }

    event EventHandler? HistoryChanged;

    void Load();

    ClipboardEntry AddText(string text);

    ClipboardEntry AddImagePng(byte[] pngBytes, string? contentHash = null);

    Task<string> ReadTextPayloadAsync(ClipboardEntry entry);

    Task<byte[]> ReadImagePayloadAsync(ClipboardEntry entry);

    string GetAbsolutePayloadPath(ClipboardEntry entry);

    bool TryGet(Guid id, out ClipboardEntry entry);

    bool SetPinned(Guid id, bool pinned);

    bool Delete(Guid id);

    int ClearUnpinned();

    bool MatchesSearch(ClipboardEntry entry, string? query);

    void ApplyRetention();
}
