using WelriDor.Models;
using Xunit;

namespace WelriDor.Tests;

public class HotkeyGestureTests
{
    [Theory]
    [InlineData("Ctrl+Shift+V")]
    [InlineData("Alt+1")]
    [InlineData("Win+V")]
    public void ParsedGesturesDisplayAsWritten(string text)
    {
        Assert.True(HotkeyGesture.TryParse(text, out var gesture));
        Assert.Equal(text, gesture!.ToDisplayString());
        // Only the exact Win+V gesture sets IsWinV.
        Assert.Equal(text == "Win+V", gesture.IsWinV);
    }

    /// <summary>
    /// A gesture needs a modifier followed by a known key. "A+B" fails because A is not a modifier.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("V")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+Nope")]
    [InlineData("A+B")]
    public void GesturesWithoutModifierOrKnownKeyAreRejected(string text)
    {
        Assert.False(HotkeyGesture.TryParse(text, out var gesture));
        Assert.Null(gesture);
    }
}
