/*
 * Keeps the application's settings as one in-memory AppSettings object and persists it as indented
 * camelCase JSON in settings.json under the data directory. Enums are written as camelCase
 * strings. The constructor prepares the directory through AppDataPaths and loads synchronously, so
 * Current is usable as soon as the service exists. A load failure falls back to defaults instead
 * of throwing. Every write goes through one semaphore, so only one runs at a time, and
 * ScheduleSave collapses bursts of changes into a single write; each successful write raises
 * SettingsChanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WelriDor.Models;

namespace WelriDor.Services;

public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// Shared by LoadCore and WriteFileUnlockedAsync so reading and writing use the same property
    /// names and enum spelling.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// One slot, so at most one write to settings.json runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _settingsPath;
    /// <summary>
    /// The pending debounce for ScheduleSave; each call cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _debounceCts;

    public SettingsService(ILogger<SettingsService> logger)
    {
        _logger = logger;
        // Called before Root and MigratedFromLegacy are read, so both reflect the state after this
        // call.
        AppDataPaths.EnsureMigrated();
        DataDirectory = AppDataPaths.Root;
        _ = Directory.CreateDirectory(DataDirectory);
        _settingsPath = Path.Combine(DataDirectory, "settings.json");

        if (AppDataPaths.MigratedFromLegacy)
        {
            // MaskUserPath swaps the local application data prefix for %LOCALAPPDATA%, so the log
            // does not carry the full per-user path.
            _logger.LogInformation("Données déplacées vers {DataDirectory}", MaskUserPath(DataDirectory));
        }

        // Synchronous load, so Current holds file contents or defaults before the constructor
        // returns.
        LoadCore();
    }

    public string DataDirectory { get; }
    public AppSettings Current { get; private set; } = new();
    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Synchronous despite its name: it re-reads the file and replaces Current, which drops any
    /// unsaved in-memory changes.
    /// </summary>
    public Task LoadAsync()
    {
        LoadCore();
        return Task.CompletedTask;
    }

    public async Task SaveAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await WriteFileUnlockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    /// <summary>
    /// Example with the default 400 ms: calls at 0 ms and 300 ms cancel the first wait, and a
    /// single save runs near 700 ms.
    /// </summary>
    public void ScheduleSave(int delayMs = 400)
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        // Not awaited, so DebouncedSaveAsync logs its own errors.
        _ = DebouncedSaveAsync(cts, delayMs);
    }

    private async Task DebouncedSaveAsync(CancellationTokenSource cts, int delayMs)
    {
        try
        {
            // Cancellation only interrupts this delay; once SaveAsync has started, a newer
            // ScheduleSave does not stop it.
            await Task.Delay(delayMs, cts.Token).ConfigureAwait(false);
            await SaveAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // remplacé par un save plus récent
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec ScheduleSave settings.json");
        }
    }

    /// <summary>Appelé sous le verrou (via SaveAsync).</summary>
    private async Task WriteFileUnlockedAsync()
    {
        try
        {
            // The JSON is written to a .tmp file first, and settings.json is overwritten only
            // after the full text has been written.
            var json = JsonSerializer.Serialize(Current, JsonOptions);
            var tmp = _settingsPath + ".tmp";
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            File.Copy(tmp, _settingsPath, overwrite: true);
            File.Delete(tmp);
            _logger.LogInformation(
                "settings.json enregistré (setupCompleted={Completed}, hotkey={Hotkey})",
                Current.IsSetupCompleted,
                Current.Hotkey ?? "(null)");
            // Raised while the gate is still held, on whichever thread the write finished on.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec enregistrement settings.json");
            // Rethrown so SaveAsync callers see the failure; on the debounced path it is logged a
            // second time by DebouncedSaveAsync.
            throw;
        }
    }

    private static string MaskUserPath(string path)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Example: with local application data at C:\U\AppData\Local, the path
        // C:\U\AppData\Local\WelriDor is logged as %LOCALAPPDATA%\WelriDor. The prefix test
        // ignores case.
        return path.StartsWith(appData, StringComparison.OrdinalIgnoreCase)
            ? "%LOCALAPPDATA%" + path[appData.Length..]
            : path;
    }

    private void LoadCore()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                Current = new AppSettings();
                _logger.LogInformation("Aucun settings.json — défauts appliqués");
                return;
            }

            var json = File.ReadAllText(_settingsPath);
            // A file whose content is the JSON literal null deserializes to null, which gives
            // defaults here.
            Current = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            // Normalises Exclusions when the file lacks it or sets it to null, so callers can
            // enumerate it without a null check.
            Current.Exclusions ??= [];
            _logger.LogInformation(
                "settings.json chargé (setupCompleted={Completed}, hotkey={Hotkey})",
                Current.IsSetupCompleted,
                Current.Hotkey ?? "(null)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec lecture settings.json — défauts appliqués");
            // Any read or parse error leaves the file untouched and uses defaults; the next save
            // overwrites the file.
            Current = new AppSettings();
        }
    }
}
