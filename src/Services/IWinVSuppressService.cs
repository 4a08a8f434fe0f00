namespace WelriDor.Services;

public interface IWinVSuppressService : IDisposable
{
    bool IsActive { get; }

    /// <summary>Sự kiện Altador+ ghi đè win+V khỏi Explorer thành công; app mở panel.</summary>
    event EventHandler? WinVPressed;

    void Start();

    void Stop();

    /// <summary>Tạm gỡ WinVManager để panel Explorer mở tự nhiên (giải phóng tài nguyên khóa).</summary>
    void Pause();

    /// <summary>Nạp lại WinVManager, bắt đầu lắng nghe lại sau panel Explorer.</summary>
    void Resume();
}
