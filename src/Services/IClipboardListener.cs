/*
 * Listener with Start, Stop and IsListening, plus a disposable handle from SuppressCapture.
 */
namespace WelriDor.Services;

public interface IClipboardListener : IDisposable
{
    bool IsListening { get; }

    void Start();

    void Stop();

    IDisposable SuppressCapture();
}
