/*
 * Keeps a persistent clipboard history of text and PNG images on disk. Each entry's content goes
 * in its own file under the payloads folder, while a JSON index holds the entry metadata, newest
 * first. Every access to the in-memory index list happens under one lock, and each successful
 * change rewrites the index file and then raises HistoryChanged once the lock is released. Load
 * should run first; until then the store works on a fresh HistoryIndex. Adding an entry is skipped
 * when its hash equals the newest entry's, and otherwise triggers the configured retention rule,
 * which drops unpinned entries from the oldest end along with their payload files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WelriDor.Models;

namespace WelriDor.Services;

/// <summary>
/// Historique persistant texte & images.
/// Stockage : &lt;DataDirectory&gt;\history\index.json + payloads\....
/// </summary>
public sealed class ClipboardHistoryStore : IClipboardHistoryStore
{
    /// <summary>
    /// Longer previews are cut to 120 characters plus an ellipsis, so a stored preview is at most
    /// 121 characters.
    /// </summary>
    private const int PreviewMaxChars = 120;

    /// <summary>
    /// The same options are used for reading and writing, so the camelCase names and enum strings
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly ISettingsService _settings;
    private readonly ILogger<ClipboardHistoryStore> _logger;
    /// <summary>
    /// Guards _index and index file writes; every method ending in Unlocked expects the caller to
    /// already hold it.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _historyDir;
    private readonly string _payloadsDir;
    private readonly string _indexPath;
    /// <summary>
    /// Replaced wholesale by Load; position 0 is always the newest entry.
    /// </summary>
    private HistoryIndex _index = new();

    public ClipboardHistoryStore(ISettingsService settings,
        ILogger<ClipboardHistoryStore> logger)
    {
        _settings = settings;
        _logger = logger;
        _historyDir = Path.Combine(settings.DataDirectory, "history");
        _payloadsDir = Path.Combine(_historyDir, "payloads");
        _indexPath = Path.Combine(_historyDir, "index.json");
    }

    public IReadOnlyList<ClipboardEntry> Entries
    {
        get
        {
            // Returns a snapshot list so callers can enumerate while other threads add or remove
            // entries; the entry objects themselves are shared.
            lock (_gate)
                return _index.Entries.ToList();
        }
    }

    public event EventHandler? HistoryChanged;

    public void Load()
    {
        lock (_gate)
        {
            // Creating the payloads folder also creates the history folder above it.
            Directory.CreateDirectory(_payloadsDir);
            try
            {
                if (!File.Exists(_indexPath))
                {
                    _index = new HistoryIndex();
                    _logger.LogInformation("Aucun index historique — dossier créé");
                    return;
                }

                var json = File.ReadAllText(_indexPath);
                // A JSON null literal deserializes to null and is replaced by an empty index.
                _index = JsonSerializer.Deserialize<HistoryIndex>(json, JsonOptions) ?? new HistoryIndex();
                _logger.LogInformation("Historique chargé : {Count} entrée(s)", _index.Entries.Count);
            }
            catch (Exception ex)
            {
                // Any read or parse failure lands here; the bad file is copied aside first so the
                // next persist does not overwrite it without a trace.
                _logger.LogError(ex, "Échec lecture index.json — index réinitialisé");
                TryBackupCorruptIndex();
                _index = new HistoryIndex();
            }
        }
    }

    public ClipboardEntry? AddText(string text)
    {
        // Null or empty text adds nothing, returns null and raises no event.
        if (string.IsNullOrEmpty(text))
            return null;

        // The hash and ByteSize both come from the UTF-8 bytes, so "é" counts as 2 bytes.
        var bytes = Encoding.UTF8.GetBytes(text);
        var hash = HashBytes(bytes);

        ClipboardEntry? added = null;
        lock (_gate)
        {
            // Only the newest entry is compared: copying A, then A again stores one entry, while
            // A, B, A stores three.
            if (IsConsecutiveDuplicate(hash))
            {
                _logger.LogDebug("Texte ignoré (dédup consécutive)");
                return null;
            }

            var id = Guid.NewGuid();
            // The index stores this relative path with forward slashes, and GetAbsolutePayloadPath
            // turns them back into platform separators.
            var relative = Path.Combine("payloads", $"{id:N}.txt");
            var absolute = Path.Combine(_historyDir, relative);
            Directory.CreateDirectory(_payloadsDir);
            // The payload is written before the index changes, so if the write throws, the
            // exception leaves the lock with the index untouched.
            File.WriteAllBytes(absolute, bytes);

            var entry = new ClipboardEntry
            {
                Id = id,
                Kind = ClipboardEntryKind.Text,
                CreatedAt = DateTimeOffset.UtcNow,
                TextPreview = BuildPreview(text),
                PayloadFile = relative.Replace('\\', '/'),
                ByteSize = bytes.Length,
                ContentHash = hash,
            };

            // Retention runs after the insert, so the new entry counts toward the limit. With a
            // maximum of 1 and one pinned entry, the new entry is the only unpinned one and is
            // deleted at once, even though it is still returned.
            _index.Entries.Insert(0, entry);
            ApplyRetentionUnlocked();
            PersistIndexUnlocked();
            _logger.LogInformation("Entrée texte ajoutée ({Bytes} o, total={Count})", entry.ByteSize, _index.Entries.Count);

            added = entry;
        }

        // Raised outside the lock, so handlers run without holding _gate.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return added;
    }

    public ClipboardEntry? AddImagePng(byte[] pngBytes, string? contentHash = null)
    {
        if (pngBytes is null || pngBytes.Length == 0)
            return null;

        // A caller-supplied hash is used as is; comparison ignores case, so lower- or upper-case
        // hex both match.
        var hash = contentHash ?? HashBytes(pngBytes);
        ClipboardEntry entry;
        lock (_gate)
        {
            if (IsConsecutiveDuplicate(hash))
            {
                _logger.LogDebug("Image ignorée (dédup consécutive)");
                return null;
            }

            var id = Guid.NewGuid();
            var relative = Path.Combine("payloads", $"{id:N}.png");
            var absolute = Path.Combine(_historyDir, relative);
            Directory.CreateDirectory(_payloadsDir);
            File.WriteAllBytes(absolute, pngBytes);

            entry = new ClipboardEntry
            {
                Id = id,
                Kind = ClipboardEntryKind.Image,
                CreatedAt = DateTimeOffset.UtcNow,
                TextPreview = "[Image]",
                PayloadFile = relative.Replace('\\', '/'),
                ByteSize = pngBytes.Length,
                ContentHash = hash,
            };

            _index.Entries.Insert(0, entry);
            ApplyRetentionUnlocked();
            PersistIndexUnlocked();
            _logger.LogInformation("Entrée image ajoutée ({Bytes} o, total={Count})", entry.ByteSize, _index.Entries.Count);
        }

        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public async Task<string?> ReadTextPayloadAsync(ClipboardEntry entry)
    {
        if (entry.Kind != ClipboardEntryKind.Text)
            return null;
        var absolute = GetAbsolutePayloadPath(entry);
        if (!File.Exists(absolute))
            return null;
        // UTF-8 matches the encoding used when AddText wrote the file.
        return await File.ReadAllTextAsync(absolute, Encoding.UTF8).ConfigureAwait(false);
    }

    public string GetAbsolutePayloadPath(ClipboardEntry entry)
    {
        // Takes no lock; it uses only the path stored in the entry.
        return Path.Combine(_historyDir, entry.PayloadFile.Replace('/', Path.DirectorySeparatorChar));
    }

    public async Task<byte[]?> ReadImagePayloadAsync(ClipboardEntry entry)
    {
        if (entry.Kind != ClipboardEntryKind.Image)
            return null;
        var absolute = GetAbsolutePayloadPath(entry);
        if (!File.Exists(absolute))
            return null;
        return await File.ReadAllBytesAsync(absolute).ConfigureAwait(false);
    }

    public bool TryGet(Guid id, out ClipboardEntry? entry)
    {
        lock (_gate)
        {
            // Hands out the live entry object, not a copy.
            entry = _index.Entries.FirstOrDefault(e => e.Id == id);
            return entry is not null;
        }
    }

    public bool SetPinned(Guid id, bool pinned)
    {
        lock (_gate)
        {
            var entry = _index.Entries.FirstOrDefault(x => x.Id == id);
            if (entry is null)
                return false;
            // Changed in place; pinned entries are skipped by retention and ClearUnpinned.
            entry.IsPinned = pinned;
            PersistIndexUnlocked();
        }
        _logger.LogInformation("Épinglage appliqué : id={Id}, épinglé={Pinned}", id, pinned);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Delete(Guid id)
    {
        lock (_gate)
        {
            var entry = _index.Entries.FirstOrDefault(x => x.Id == id);
            if (entry is null)
                return false;
            DeleteEntryUnlocked(entry);
            PersistIndexUnlocked();
        }
        _logger.LogInformation("Entrée supprimée : id={Id}", id);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public int ClearUnpinned()
    {
        int removed;
        lock (_gate)
        {
            // The index is persisted and the event raised even when nothing was removed.
            removed = RemoveWhere(e => !e.IsPinned);
            PersistIndexUnlocked();
        }
        _logger.LogInformation("Historique vidé : {Removed} entrée(s) non épinglée(s) supprimée(s)", removed);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    public bool MatchesSearch(ClipboardEntry entry, string query)
    {
        // A blank query matches everything; the preview is checked before any file is read.
        if (string.IsNullOrWhiteSpace(query))
            return true;
        if (entry.TextPreview?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
            return true;

        if (entry.Kind == ClipboardEntryKind.Image)
            return "image".Contains(query, StringComparison.OrdinalIgnoreCase);

        try
        {
            var absolute = GetAbsolutePayloadPath(entry);
            if (!File.Exists(absolute))
                return false;
            // Reads the whole payload on each call, so text beyond the 120-character preview is
            // still searchable.
            return File.ReadAllText(absolute).Contains(query, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recherche payload ignorée");
            return false;
        }
    }

    public void ApplyRetention()
    {
        lock (_gate)
        {
            ApplyRetentionUnlocked();
            PersistIndexUnlocked();
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool IsConsecutiveDuplicate(string hash)
    {
        // An empty list or a newest entry without a hash never counts as a duplicate.
        var last = _index.Entries.FirstOrDefault();
        return last?.ContentHash is not null
            && string.Equals(last.ContentHash, hash, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyRetentionUnlocked()
    {
        var s = _settings.Current;
        var removed = 0;

        switch (s.RetentionMode)
        {
            case RetentionMode.ByTime:
                // RetentionDays below 1 is treated as 1; pinned entries survive however old they
                // are.
                var cutoff = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, s.RetentionDays));
                removed += RemoveWhere(e => !e.IsPinned && e.CreatedAt < cutoff);
                break;
            case RetentionMode.ByDiskSize:
                // For example, 50 MB gives 52,428,800 bytes. The total is the sum of indexed
                // ByteSize values, and the loop stops when only pinned entries remain, so the
                // total can stay above the limit.
                var maxBytes = Math.Max(1, s.RetentionMaxMegabytes) * 1024L * 1024L;
                while (TotalBytesUnlocked() > maxBytes)
                {
                    var candidate = _index.Entries.LastOrDefault(e => !e.IsPinned);
                    if (candidate is null)
                        break;
                    DeleteEntryUnlocked(candidate);
                    removed++;
                }
                break;
            // Any other mode limits the entry count, with values below 1 treated as 1: with a
            // maximum of 3 and 4 entries, the oldest unpinned entry is deleted.
            default:
                var max = Math.Max(1, s.RetentionMaxEntries);
                while (_index.Entries.Count > max)
                {
                    var candidate = _index.Entries.LastOrDefault(e => !e.IsPinned);
                    if (candidate is null)
                        break;
                    DeleteEntryUnlocked(candidate);
                    removed++;
                }
                break;
        }

        if (removed > 0)
            _logger.LogInformation("Rétention : {Removed} entrée(s) purgée(s)", removed);
    }

    private int RemoveWhere(Func<ClipboardEntry, bool> predicate)
    {
        // Materialized first because DeleteEntryUnlocked modifies the list being filtered.
        var toRemove = _index.Entries.Where(predicate).ToList();
        foreach (var entry in toRemove)
            DeleteEntryUnlocked(entry);
        return toRemove.Count;
    }

    private void DeleteEntryUnlocked(ClipboardEntry entry)
    {
        // The entry leaves the index even if deleting its file fails; that failure is only logged.
        _index.Entries.Remove(entry);
        try
        {
            var absolute = GetAbsolutePayloadPath(entry);
            if (File.Exists(absolute))
                File.Delete(absolute);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Suppression payload ignorée");
        }
    }

    private long TotalBytesUnlocked() => _index.Entries.Sum(e => e.ByteSize);

    private void PersistIndexUnlocked()
    {
        try
        {
            Directory.CreateDirectory(_historyDir);
            var json = JsonSerializer.Serialize(_index, JsonOptions);
            // JSON goes to a temporary file before being copied over the index, so a failure while
            // writing leaves the previous index intact. Any failure is only logged, and memory may
            // then differ from disk.
            var tmp = _indexPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Copy(tmp, _indexPath, overwrite: true);
            File.Delete(tmp);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Écriture index.json échouée — historique en mémoire conservé");
        }
    }

    private void TryBackupCorruptIndex()
    {
        try
        {
            if (!File.Exists(_indexPath))
                return;
            // Produces names like index.corrupt-yyyyMMdd-HHmmss.json; two backups in the same
            // second overwrite each other.
            var backup = Path.GetFileNameWithoutExtension(_indexPath) + ".corrupt-"
                + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + Path.GetExtension(_indexPath);
            var backupPath = Path.Combine(_historyDir, backup);
            File.Copy(_indexPath, backupPath, overwrite: true);
            _logger.LogWarning("Index corrompu sauvegardé sous {BackupName}", backup);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sauvegarde de l'index corrompu impossible");
        }
    }

    private static string BuildPreview(string text)
    {
        // CR and LF each become a space, so "a\r\nb" becomes "a  b" with two spaces.
        var normalized = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (normalized.Length <= PreviewMaxChars)
            return normalized;
        return normalized[..PreviewMaxChars] + "…";
    }

    /// <summary>
    /// Upper-case hex SHA-256, 64 characters; public so callers can precompute the hash passed to
    /// AddImagePng.
    /// </summary>
    public static string HashBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
