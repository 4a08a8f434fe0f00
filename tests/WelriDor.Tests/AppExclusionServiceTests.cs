using Microsoft.Extensions.Logging.Abstractions;
using WelriDor.Services;
using Xunit;

namespace WelriDor.Tests;

public class AppExclusionServiceTests
{
    private readonly AppExclusionService _service =
        new(TestEnvironment.Fresh().Settings, NullLogger<AppExclusionService>.Instance);

    [Fact]
    public void ProcessNamesGetAnExeAndBlanksAreRefused()
    {
        // Surrounding spaces are trimmed and ".exe" is appended, while a name that already ends in
        // ".exe" is kept unchanged.
        Assert.Equal("Code.exe", _service.NormalizeProcessName(" Code "));
        Assert.Equal("notepad.exe", _service.NormalizeProcessName("notepad.exe"));
        Assert.Null(_service.NormalizeProcessName("   "));
    }

    [Fact]
    public void PasswordManagersAreBuiltInExclusions()
    {
        Assert.True(_service.IsBuiltInPasswordManager("KeePassXC.exe"));
        Assert.True(_service.IsBuiltInPasswordManager("1Password.exe"));
        Assert.True(_service.IsBuiltInPasswordManager("kpm.exe"));
        Assert.True(_service.IsBuiltInPasswordManager("Avira.PasswordManager.exe"));
        // "kpm.exe" matches but "kpmx.exe" does not, so built-in names are compared whole rather
        // than as prefixes.
        Assert.False(_service.IsBuiltInPasswordManager("kpmx.exe"));
        Assert.False(_service.IsBuiltInPasswordManager("notepad.exe"));
    }

    [Fact]
    public void TheRunningProgramIsItself()
    {
        var self = Path.GetFileName(Environment.ProcessPath!);

        // Upper-casing the program's own file name checks that the comparison ignores case.
        Assert.True(_service.IsSelfProcess(self.ToUpperInvariant()));
        Assert.False(_service.IsSelfProcess("notepad.exe"));
    }
}
