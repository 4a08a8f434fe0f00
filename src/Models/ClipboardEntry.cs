/*
 * One history item. Each new instance gets a fresh Guid and the current UTC time. Kind marks text
 * or image, with an optional preview, size and hash.
 */
namespace WelriDor.Models;

public enum ClipboardEntryKind
{
    Text,
    Image,
}

public sealed class ClipboardEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public ClipboardEntryKind Kind { get; set; }

    public string PayloadFile { get; set; } = string.Empty;

    public bool IsPinned { get; set; }

    public string? TextPreview { get; set; }

    public long ByteSize { get; set; }

    public string? ContentHash { get; set; }
}
