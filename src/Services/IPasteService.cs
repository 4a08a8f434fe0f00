using WelriDor.Models;

namespace WelriDor.Services;

public interface IPasteService
{
    /// <summary>
    /// HWND de l'application où coller (pour envoyer Ctrl+V par SendInput à la bonne fenêtre).
    /// </summary>
    nint TargetHwnd { get; set; }

    Task CopyToClipboardAsync(ClipboardEntry entry);

    Task PasteAsync(ClipboardEntry entry);
}
