/*
 * Process and title pair whose Display adds the title only when it is not blank.
 */
namespace WelriDor.Models;

public sealed record VisibleWindowApp(string ProcessName, string WindowTitle)
{
    public string Display => string.IsNullOrWhiteSpace(WindowTitle)
        ? ProcessName
        : $"{ProcessName} — {WindowTitle}";

    public override string ToString() => Display;
}
