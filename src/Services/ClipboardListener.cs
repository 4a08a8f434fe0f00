/*
 * Records clipboard changes into the history store through a hidden window that receives
 * clipboard-update notifications. Start, which must run on a thread with a DispatcherQueue,
 * creates the window and registers it as a clipboard format listener; the window procedure only
 * posts each update back to that dispatcher. CaptureAsync then applies the suppression counter,
 * the pause setting, a one-at-a-time busy flag and the owner exclusion check before storing
 * non-empty text, or else a bitmap re-encoded as PNG. SuppressCapture returns a scope that pauses
 * capture until it is disposed, and Stop destroys the window so a later Start builds a new one.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WelriDor.Services.Native;

namespace WelriDor.Services;

/// <summary>
/// Capture presse-papiers par AddClipboardFormatListener (WM_CLIPBOARDUPDATE) sur une fenêtre
/// message-only dédiée — approche retenue au détriment du polling GetClipboardSequenceNumber.
/// </summary>
public sealed class ClipboardListener : IClipboardListener, IDisposable
{
    private readonly IClipboardHistoryStore _store;
    private readonly ISettingsService _settings;
    private readonly IAppExclusionService _exclusions;
    private readonly ILogger<ClipboardListener> _logger;

    /// <summary>
    /// Assigned only once, because the registered window class keeps the first function pointer
    /// even after Stop and a later Start.
    /// </summary>
    private NativeMethods.WndProc? _wndProcKeepAlive; // empêche le GC de collecter le délégué natif
    private DispatcherQueue? _dispatcher;
    private IntPtr _hwnd;
    private bool _classRegistered;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange.
    /// </summary>
    private int _busy;            // garde anti-réentrance (une capture asynchrone à la fois)
    /// <summary>
    /// Counts the open SuppressScope objects, so nested scopes stack: two open scopes give 2, and
    /// capture resumes only when both are disposed.
    /// </summary>
    private int _suppressDepth;   // >0 : écoute suspendue (nos propres copies)

    public bool IsListening { get; private set; }

    public ClipboardListener(
        IClipboardHistoryStore store,
        ISettingsService settings,
        IAppExclusionService exclusions,
        ILogger<ClipboardListener> logger)
    {
        _store = store;
        _settings = settings;
        _exclusions = exclusions;
        _logger = logger;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsListening) return;

        // The dispatcher is kept so that WndProc can post capture work to this thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("ClipboardListener.Start nécessite le thread UI.");
        _wndProcKeepAlive ??= WndProc; // la classe fenêtre garde le premier délégué
        EnsureMessageWindow();
        if (!NativeMethods.AddClipboardFormatListener(_hwnd))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "AddClipboardFormatListener échoué");
        }

        IsListening = true;
        _logger.LogInformation("Écoute presse-papiers active (AddClipboardFormatListener)");
    }

    /// <summary>
    /// Can be called repeatedly; the listener is removed before its window is destroyed, and
    /// clearing the handle makes the next EnsureMessageWindow create a fresh window while the class
    /// registration stays in place.
    /// </summary>
    public void Stop()
    {
        if (IsListening) _logger.LogInformation("Écoute presse-papiers arrêtée");
        if (_hwnd != IntPtr.Zero)
        {
            NativeMethods.RemoveClipboardFormatListener(_hwnd);
            NativeMethods.DestroyWindow(_hwnd);
            _hwnd = IntPtr.Zero;
        }

        IsListening = false;
    }

    public IDisposable SuppressCapture()
    {
        Interlocked.Increment(ref _suppressDepth);
        return new SuppressScope(this);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    /// <summary>
    /// Does nothing while a window exists; registers the class at most once per instance and
    /// accepts a class that is already registered under the same name.
    /// </summary>
    private void EnsureMessageWindow()
    {
        if (_hwnd != IntPtr.Zero) return;

        const string className = "WelriDor.ClipboardListenerWindow";
        var wndClass = new NativeMethods.WndClass
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProcKeepAlive!),
            hInstance = NativeMethods.GetModuleHandle(null),
            lpszClassName = className,
        };

        if (!_classRegistered)
        {
            var atom = NativeMethods.RegisterClass(ref wndClass);
            if (atom == 0)
            {
                var err = Marshal.GetLastWin32Error();
                if (err != NativeMethods.ERROR_CLASS_ALREADY_EXISTS)
                {
                    throw new Win32Exception(err);
                }
            }

            _classRegistered = true;
        }

        // A zero-sized, unstyled window whose parent is HwndMessage, used only to receive
        // messages.
        _hwnd = NativeMethods.CreateWindowEx(
            0,
            className,
            string.Empty,
            0,
            0,
            0,
            0,
            0,
            NativeMethods.HwndMessage,
            IntPtr.Zero,
            NativeMethods.GetModuleHandle(null),
            IntPtr.Zero);

        if (_hwnd == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    /// <summary>
    /// Returns zero for the clipboard update it handles and passes every other message to
    /// DefWindowProc.
    /// </summary>
    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == NativeMethods.WmClipboardUpdate)
        {
            // Écouteur de fond : le WndProc ne fait que poster au thread UI.
            _dispatcher?.TryEnqueue(() => _ = CaptureAsync());
            return IntPtr.Zero;
        }

        return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// An update that arrives while another capture is still running is dropped, not queued. The
    /// suppression counter is checked again after the 50 ms wait, because a SuppressCapture scope
    /// may have opened in the meantime. Every exception is logged at debug level and swallowed, and
    /// the finally block clears the busy flag on every exit path, including the early returns.
    /// </summary>
    private async Task CaptureAsync()
    {
        if (Volatile.Read(ref _suppressDepth) > 0) return;
        if (_settings.Current.CapturePaused) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return; // une capture déjà en cours

        try
        {
            // Laisse à l'application source le temps de finir ses écritures multi-formats.
            await Task.Delay(50).ConfigureAwait(true);
            if (Volatile.Read(ref _suppressDepth) > 0) return;

            // La source est déterminée AU MOMENT de la copie (propriétaire du presse-papiers),
            // pas au moment de l'insertion coller : copier depuis une app exclue est ignoré.
            if (_exclusions.IsClipboardOwnerExcluded())
            {
                _logger.LogDebug("Capture ignorée : application exclue");
                return;
            }

            DataPackageView? view = Clipboard.GetContent();
            if (view is null) return;

            if (view.Contains(StandardDataFormats.Text))
            {
                var text = await view.GetTextAsync();
                // Text takes priority: when it is stored, the bitmap branch is skipped, while
                // empty text falls through to the bitmap check.
                if (!string.IsNullOrEmpty(text)) { _store.AddText(text); return; }
            }

            if (view.Contains(StandardDataFormats.Bitmap))
            {
                var bitmapRef = await view.GetBitmapAsync();
                var png = await EncodePngAsync(bitmapRef).ConfigureAwait(true);
                if (png is { Length: > 0 }) _store.AddImagePng(png, null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Capture clipboard ignorée");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Decodes the clipboard bitmap, converts it to premultiplied BGRA8 for the PNG encoder, and
    /// reads the encoded stream back into a byte array; returns null when the encoder produced no
    /// bytes.
    /// </summary>
    private static async Task<byte[]?> EncodePngAsync(IRandomAccessStreamReference bitmapRef)
    {
        using var stream = await bitmapRef.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync();

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        using var converted = SoftwareBitmap.Convert(
            bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        encoder.SetSoftwareBitmap(converted);
        await encoder.FlushAsync();

        output.Seek(0);
        // The stream size is narrowed to uint because LoadAsync and the byte array are sized in
        // uint.
        var size = (uint)output.Size;
        if (size == 0) return null;
        using var reader = new DataReader(output.GetInputStreamAt(0));
        await reader.LoadAsync(size);
        var bytes = new byte[size];
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Swapping the owner out with Interlocked.Exchange means only the first Dispose decrements the
    /// counter; any later call finds null and does nothing.
    /// </summary>
    private sealed class SuppressScope : IDisposable
    {
        private ClipboardListener? _owner;
        public SuppressScope(ClipboardListener owner) => _owner = owner;
        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null) Interlocked.Decrement(ref owner._suppressDepth);
        }
    }
}
