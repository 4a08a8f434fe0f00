using WelriDor.Models;

namespace WelriDor.Services;

public interface IPasteService
{
    /// <summary>
    /// HWND ứng dụng dán (để SendInput Ctrl+V vào đúng cửa sổ).
    /// </summary>
    nint TargetHwnd { get; set; }

    Task CopyToClipboardAsync(ClipboardEntry entry);

    Task PasteAsync(ClipboardEntry entry);
}
