/*
 * Puts a stored clipboard-history entry back on the system clipboard and can paste it into a
 * previously recorded window. CopyToClipboardAsync reads the text or image payload from the store
 * while capture by the listener is suppressed. PasteAsync copies the entry, brings TargetHwnd to
 * the foreground when another window is active, waits briefly, and then sends Ctrl+V through
 * SendInput.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using WelriDor.Models;
using WelriDor.Services.Native;

namespace WelriDor.Services;

public sealed class PasteService : IPasteService
{
    private readonly IClipboardHistoryStore _store;
    private readonly IClipboardListener _listener;
    private readonly ILogger<PasteService> _logger;

    /// <summary>
    /// Zero means there is no target; PasteAsync then only copies.
    /// </summary>
    public nint TargetHwnd { get; set; }

    public PasteService(
        IClipboardHistoryStore store,
        IClipboardListener listener,
        ILogger<PasteService> logger)
    {
        _store = store;
        _listener = listener;
        _logger = logger;
    }

    public async Task CopyToClipboardAsync(ClipboardEntry entry)
    {
        // The scope from SuppressCapture stays open through SetContent, Flush and the 80 ms delay,
        // so this clipboard change happens inside it.
        using (_listener.SuppressCapture())
        {
            var package = new DataPackage();
            if (entry.Kind == ClipboardEntryKind.Text)
            {
                // ConfigureAwait(true) resumes on the captured context, where the Clipboard calls
                // below run.
                var text = await _store.ReadTextPayloadAsync(entry).ConfigureAwait(true);
                if (text == null)
                {
                    // A missing payload returns without changing the clipboard.
                    _logger.LogWarning("Payload texte introuvable — collage annulé (id={Id})", entry.Id);
                    return;
                }

                package.SetText(text);
            }
            else
            {
                var bytes = await _store.ReadImagePayloadAsync(entry).ConfigureAwait(true);
                if (bytes == null)
                {
                    _logger.LogWarning("Payload image introuvable — collage annulé (id={Id})", entry.Id);
                    return;
                }

                var stream = new InMemoryRandomAccessStream();
                var writer = new DataWriter(stream);
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Rewinds to the start after writing, so the bitmap reference reads the image from
                // the first byte.
                stream.Seek(0);

                package.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
            }

            Clipboard.SetContent(package);
            // Flush keeps the content on the clipboard after this app exits.
            Clipboard.Flush();
            await Task.Delay(80).ConfigureAwait(true);
        }

        _logger.LogInformation("Contenu remis dans le clipboard ({Kind})", entry.Kind);
    }

    public async Task PasteAsync(ClipboardEntry entry)
    {
        // Read before awaiting, so a change to TargetHwnd during the copy does not redirect this
        // paste.
        var target = TargetHwnd;
        await CopyToClipboardAsync(entry).ConfigureAwait(true);

        if (target == nint.Zero)
        {
            _logger.LogInformation("Collage : pas de fenêtre cible — contenu seulement dans le clipboard");
            return;
        }

        if (target != NativeMethods.GetForegroundWindow())
        {
            ForceForeground(target);
        }

        // A short pause between the focus change and the synthesized keystrokes.
        await Task.Delay(40).ConfigureAwait(true);
        SendCtrlV();
        _logger.LogInformation("Collage Ctrl+V envoyé");
    }

    private static void ForceForeground(nint hwnd)
    {
        var fg = NativeMethods.GetForegroundWindow();
        uint fgThread = NativeMethods.GetWindowThreadProcessId(fg, out _);
        uint currentThread = NativeMethods.GetCurrentThreadId();

        // Attaching to the foreground thread's input lets SetForegroundWindow take effect; this is
        // skipped when both are the same thread and undone afterward.
        if (fgThread != currentThread)
        {
            NativeMethods.AttachThreadInput(currentThread, fgThread, true);
        }

        // SW_RESTORE brings the target back from a minimized state before it is activated.
        NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(hwnd);

        if (fgThread != currentThread)
        {
            NativeMethods.AttachThreadInput(currentThread, fgThread, false);
        }
    }

    private static void SendCtrlV()
    {
        // Order is Ctrl down, V down, V up, Ctrl up, so the target sees a complete Ctrl+V.
        var inputs = new NativeMethods.Input[]
        {
            Key(NativeMethods.VK_CONTROL, false),
            Key(NativeMethods.VK_V, false),
            Key(NativeMethods.VK_V, true),
            Key(NativeMethods.VK_CONTROL, true),
        };

        // The size argument must match the marshalled Input struct, or SendInput rejects the
        // array.
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.Input>());
    }

    /// <summary>
    /// dwFlags of 0 means key-down; KEYEVENTF_KEYUP marks the release.
    /// </summary>
    private static NativeMethods.Input Key(int vk, bool keyUp) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KeybdInput
            {
                wVk = (ushort)vk,
                dwFlags = keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0,
            },
        },
    };
}
