/*
 * Wraps one clipboard history entry for display: kind flags, a text preview, a local HH:mm time
 * label and, for images only, the payload path resolved by the store and a Uri built from it. Pin
 * state starts from the entry, and later changes also notify PinLabel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelriDor.Models;
using WelriDor.Services;

namespace WelriDor.ViewModels;

public partial class HistoryItemViewModel : ObservableObject
{
    private readonly IClipboardHistoryStore _store;

    public HistoryItemViewModel(ClipboardEntry entry, IClipboardHistoryStore store)
    {
        Entry = entry;
        _store = store;
        IsPinned = entry.IsPinned;
        if (entry.Kind == ClipboardEntryKind.Image)
        {
            ImagePath = store.GetAbsolutePayloadPath(entry);
            // UriKind.Absolute makes this constructor throw if the store returns a relative path.
            ThumbnailUri = new Uri(ImagePath, UriKind.Absolute);
        }
    }

    public ClipboardEntry Entry { get; }

    public Guid Id => Entry.Id;

    public bool IsImage => Entry.Kind == ClipboardEntryKind.Image;

    public bool IsText => Entry.Kind == ClipboardEntryKind.Text;

    public string Preview => IsText ? Entry.TextPreview ?? string.Empty : string.Empty;

    public string TimeLabel => Entry.CreatedAt.ToLocalTime().ToString("HH:mm");

    public string? ImagePath { get; }

    public Uri? ThumbnailUri { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinLabel))]
    private bool _isPinned;

    public string PinLabel => IsPinned ? "Désépingler" : "Épingler";
}
