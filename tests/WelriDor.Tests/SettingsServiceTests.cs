/*
 * Checks that SettingsService writes its settings to settings.json under AppDataPaths.Root and
 * falls back to defaults when that file can't be parsed. Each test first calls
 * TestEnvironment.Fresh so no settings file is left over, then builds a second SettingsService to
 * read back what is on disk.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WelriDor.Models;
using WelriDor.Services;
using Xunit;

namespace WelriDor.Tests;

public class SettingsServiceTests
{
    [Fact]
    public async Task SavedSettingsAreLoadedAtTheNextStart()
    {
        var (settings, _) = TestEnvironment.Fresh();
        settings.Current.Hotkey = "Ctrl+Shift+V";
        settings.Current.RetentionMode = RetentionMode.ByDiskSize;
        settings.Current.RetentionMaxMegabytes = 42;
        settings.Current.Exclusions.Add(new AppExclusionRule { ProcessName = "Code.exe", TitleContains = "secret" });

        await settings.SaveAsync();
        // A new instance reads from disk, so the assertions below show the values went through the
        // file and not just the in-memory object.
        var loaded = new SettingsService(NullLogger<SettingsService>.Instance).Current;

        Assert.Equal("Ctrl+Shift+V", loaded.Hotkey);
        Assert.Equal(RetentionMode.ByDiskSize, loaded.RetentionMode);
        Assert.Equal(42, loaded.RetentionMaxMegabytes);
        var rule = Assert.Single(loaded.Exclusions);
        Assert.Equal(("Code.exe", "secret"), (rule.ProcessName, rule.TitleContains));
    }

    [Fact]
    public void ACorruptSettingsFileGivesTheDefaults()
    {
        TestEnvironment.Fresh();
        // Truncated JSON that can't be parsed; the default values asserted below show loading
        // gives defaults and doesn't throw.
        File.WriteAllText(Path.Combine(AppDataPaths.Root, "settings.json"), "{ \"hotkey\": ");

        var loaded = new SettingsService(NullLogger<SettingsService>.Instance).Current;

        Assert.False(loaded.IsSetupCompleted);
        Assert.Null(loaded.Hotkey);
        Assert.Equal(RetentionMode.ByEntryCount, loaded.RetentionMode);
        Assert.Empty(loaded.Exclusions);
    }
}
