namespace WelriDor.Services;

public interface IWindowsClipboardHistoryService
{
    /// <summary>
    /// Écrit EnableClipboardHistory=0 (HKCU, et la stratégie HKLM si admin).
    /// </summary>
    bool TryDisableWindowsClipboardHistory(out string message);

    void RestartClipboardUiHosts();

    bool TryReleaseWinVFromExplorer(out string message);
}
