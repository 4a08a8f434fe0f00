/*
 * Tray icon started with an owner window handle, raising events for history, settings and exit
 * requests.
 */
namespace WelriDor.Services;

public interface ITrayIconService : IDisposable
{
    event EventHandler? OpenHistoryRequested;

    event EventHandler? OpenSettingsRequested;

    event EventHandler? ExitRequested;

    void Start(nint ownerHwnd);

    void Stop();
}
