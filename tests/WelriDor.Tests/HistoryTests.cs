using Microsoft.Extensions.Logging.Abstractions;
using WelriDor.Models;
using WelriDor.Services;
using Xunit;

namespace WelriDor.Tests;

public class HistoryTests
{
    [Fact]
    public async Task CapturedTextsAreListedNewestFirstAndReloadedAtTheNextStart()
    {
        var (settings, store) = TestEnvironment.Fresh();
        store.Load();
        var first = store.AddText("premier")!;
        var second = store.AddText("second")!;

        // Adding the same text as the newest entry gives null and does not create a second entry.
        Assert.Null(store.AddText("second"));
        Assert.Equal(new[] { second.Id, first.Id }, store.Entries.Select(e => e.Id));
        Assert.Equal("premier", await store.ReadTextPayloadAsync(first));

        // A second store over the same settings reads the index back from disk, so order and
        // payloads have to survive a restart.
        var restarted = new ClipboardHistoryStore(settings, NullLogger<ClipboardHistoryStore>.Instance);
        restarted.Load();
        Assert.Equal(new[] { second.Id, first.Id }, restarted.Entries.Select(e => e.Id));
        Assert.Equal("second", await restarted.ReadTextPayloadAsync(restarted.Entries[0]));
    }

    [Fact]
    public async Task CapturedImagesAreStoredAndFoundBySearchingImage()
    {
        var (_, store) = TestEnvironment.Fresh();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        var entry = store.AddImagePng(png)!;

        Assert.Equal(png, await store.ReadImagePayloadAsync(entry));
        // Image entries match the word "image" even though they have no text.
        Assert.True(store.MatchesSearch(entry, "image"));
        Assert.False(store.MatchesSearch(entry, "texte"));
    }

    [Fact]
    public void PinnedEntriesSurviveDeleteAndClearWhileRemovedPayloadsAreDeleted()
    {
        var (_, store) = TestEnvironment.Fresh();
        var pinned = store.AddText("épinglé")!;
        var deleted = store.AddText("supprimé")!;
        var cleared = store.AddText("vidé")!;

        Assert.True(store.SetPinned(pinned.Id, true));
        Assert.True(store.Delete(deleted.Id));
        // Deleting an id that is already gone returns false.
        Assert.False(store.Delete(deleted.Id));
        // Only "vidé" is still unpinned after the delete, so the count is 1.
        Assert.Equal(1, store.ClearUnpinned());

        Assert.Equal(pinned.Id, Assert.Single(store.Entries).Id);
        Assert.True(File.Exists(store.GetAbsolutePayloadPath(pinned)));
        Assert.False(File.Exists(store.GetAbsolutePayloadPath(deleted)));
        Assert.False(File.Exists(store.GetAbsolutePayloadPath(cleared)));
    }

    [Fact]
    public void RetentionRemovesTheOldestUnpinnedEntriesByCountSizeAndAge()
    {
        var (settings, store) = TestEnvironment.Fresh();
        var pinned = store.AddText("gardé")!;
        store.SetPinned(pinned.Id, true);

        settings.Current.RetentionMode = RetentionMode.ByEntryCount;
        settings.Current.RetentionMaxEntries = 2;
        store.AddText("ancien");
        var recent = store.AddText("récent")!;
        // With a limit of 2, the pinned entry stays and counts toward the two, so "ancien" is the
        // one removed.
        Assert.Equal(new[] { recent.Id, pinned.Id }, store.Entries.Select(e => e.Id));

        settings.Current.RetentionMode = RetentionMode.ByDiskSize;
        settings.Current.RetentionMaxMegabytes = 1;
        // Each text is at least 600 000 bytes, so the second one pushes the total past 1 MB. The
        // oldest unpinned entries, "récent" and then the x text, are removed until the total fits.
        store.AddText(new string('x', 600_000));
        var big = store.AddText(new string('y', 600_000))!;
        Assert.Equal(new[] { big.Id, pinned.Id }, store.Entries.Select(e => e.Id));

        settings.Current.RetentionMode = RetentionMode.ByTime;
        settings.Current.RetentionDays = 1;
        var today = store.AddText("aujourd'hui")!;
        foreach (var entry in store.Entries.Where(e => e.Id != today.Id))
        {
            // The entries are backdated past the one-day limit. No add follows, so retention is
            // run explicitly, and the pinned entry survives despite its age.
            entry.CreatedAt = DateTimeOffset.UtcNow.AddDays(-3);
        }

        store.ApplyRetention();
        Assert.Equal(new[] { today.Id, pinned.Id }, store.Entries.Select(e => e.Id));
    }

    [Fact]
    public void SearchFindsAWordPastThePreview()
    {
        var (_, store) = TestEnvironment.Fresh();
        var entry = store.AddText(new string('a', 200) + " aiguille")!;

        // The word lies past the preview, so search has to read the full payload, and it ignores
        // case.
        Assert.DoesNotContain("aiguille", entry.TextPreview);
        Assert.True(store.MatchesSearch(entry, "AIGUILLE"));
        Assert.False(store.MatchesSearch(entry, "foin"));
    }

    [Fact]
    public void ACorruptIndexIsSetAsideAndTheHistoryStartsEmpty()
    {
        var (settings, store) = TestEnvironment.Fresh();
        var historyDir = Path.Combine(settings.DataDirectory, "history");
        Directory.CreateDirectory(historyDir);
        File.WriteAllText(Path.Combine(historyDir, "index.json"), "{ pas du json");

        store.Load();

        Assert.Empty(store.Entries);
        // The unreadable index is renamed rather than deleted.
        Assert.Single(Directory.GetFiles(historyDir, "index.corrupt-*.json"));
    }
}
