/*
 * Drives the clipboard history overlay by mirroring the store's entries into Items, filtered by
 * the trimmed search text and sorted pinned first, then newest first. It also offers keyboard
 * selection plus paste, copy, pin, delete, settings and close commands. HistoryChanged and every
 * search edit run Refresh, which rebuilds all item view models, so SelectedItem may still point to
 * an instance no longer in Items. Closing and opening settings are handed to the view through the
 * two Action callbacks, which may stay null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using WelriDor.Services;

namespace WelriDor.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    private readonly IClipboardHistoryStore _store;
    private readonly IPasteService _paste;
    private readonly ILogger<HistoryViewModel> _logger;
    private readonly DispatcherQueue _dispatcher;

    public Action? RequestClose { get; set; }

    public Action? RequestOpenSettings { get; set; }

    public ObservableCollection<HistoryItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private HistoryItemViewModel? _selectedItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public HistoryViewModel(
        IClipboardHistoryStore store,
        IPasteService paste,
        ILogger<HistoryViewModel> logger)
    {
        _store = store;
        _paste = paste;
        _logger = logger;
        // Captured on the constructing thread, which therefore needs a dispatcher queue; store
        // events enqueue Refresh onto it rather than calling it directly.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _store.HistoryChanged += (_, _) => _dispatcher.TryEnqueue(Refresh);
        Refresh();
    }

    public void Refresh()
    {
        var q = SearchText?.Trim() ?? string.Empty;
        // Descending on a bool puts true first, so a pinned entry from yesterday comes before an
        // unpinned one from a minute ago.
        var filtered = _store.Entries
            .Where(e => _store.MatchesSearch(e, q))
            .OrderByDescending(e => e.IsPinned)
            .ThenByDescending(e => e.CreatedAt)
            .Select(e => new HistoryItemViewModel(e, _store))
            .ToList();

        // Items is get-only, so it is refilled in place rather than replaced.
        Items.Clear();
        foreach (var item in filtered)
        {
            Items.Add(item);
        }

        StatusText = Items.Count == 0
            ? "Aucune entrée — copiez du texte ou une image."
            : $"{Items.Count} entrée(s) · ↑↓ Entrée pour coller";
    }

    public void MoveSelection(int delta)
    {
        if (Items.Count == 0)
        {
            return;
        }

        // With no valid selection, moving down starts before the first item and moving up starts
        // at it, so a delta of 1 or -1 both land on index 0.
        var index = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
        if (index < 0)
        {
            index = delta > 0 ? -1 : 0;
        }

        // Clamps at the ends instead of wrapping: with 5 items, index 4 plus 1 stays 4.
        index = Math.Clamp(index + delta, 0, Items.Count - 1);
        SelectedItem = Items[index];
        _logger.LogDebug("Sélection déplacée ({Index}/{Count})", index + 1, Items.Count);
    }

    [RelayCommand]
    private async Task PasteAsync(HistoryItemViewModel? item)
    {
        // With no command parameter, the current selection is used instead.
        item ??= SelectedItem;
        if (item is null)
        {
            return;
        }

        _logger.LogInformation("Coller demandé ({Kind}, {Bytes} o)", item.Entry.Kind, item.Entry.ByteSize);
        try
        {
            // Close is requested before the paste is awaited, so a failure shows up only in the
            // log and StatusText.
            RequestClose?.Invoke();
            // Resuming on the captured context keeps the StatusText update on the dispatcher
            // thread.
            await _paste.PasteAsync(item.Entry).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec collage");
            StatusText = "Échec du collage.";
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _logger.LogInformation("Réglages demandés (engrenage overlay)");
        RequestClose?.Invoke();
        RequestOpenSettings?.Invoke();
    }

    [RelayCommand]
    private async Task CopyAsync(HistoryItemViewModel? item)
    {
        item ??= SelectedItem;
        if (item is null)
        {
            return;
        }

        _logger.LogInformation("Copier demandé ({Kind}, {Bytes} o)", item.Entry.Kind, item.Entry.ByteSize);
        try
        {
            await _paste.CopyToClipboardAsync(item.Entry).ConfigureAwait(true);
            StatusText = "Copié dans le presse-papiers.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec copie");
            StatusText = "Échec de la copie.";
        }
    }

    [RelayCommand]
    private void TogglePin(HistoryItemViewModel? item)
    {
        item ??= SelectedItem;
        if (item is null)
        {
            return;
        }

        var next = !item.IsPinned;
        // The local flag changes only if the store accepts the change; the item's sort position
        // updates only on a later Refresh.
        if (_store.SetPinned(item.Id, next))
        {
            item.IsPinned = next;
        }
    }

    [RelayCommand]
    private void Delete(HistoryItemViewModel? item)
    {
        item ??= SelectedItem;
        if (item is null)
        {
            return;
        }

        _logger.LogInformation("Supprimer demandé (id={Id})", item.Id);
        // Items is not edited here; the row goes away only through a later Refresh, such as one
        // run by HistoryChanged.
        _store.Delete(item.Id);
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Generated hook: each change to the search text reruns the full filter and rebuild.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        Refresh();
    }
}
