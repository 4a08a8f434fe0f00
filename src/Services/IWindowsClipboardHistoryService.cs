namespace WelriDor.Services;

public interface IWindowsClipboardHistoryService
{
    /// <summary>
    /// Ghi EnableClipboardHistory=0 (HKCU + policy HKLM khi Admin).
    /// </summary>
    bool TryDisableWindowsClipboardHistory(out string message);

    void RestartClipboardUiHosts();

    bool TryReleaseWinVFromExplorer(out string message);
}
