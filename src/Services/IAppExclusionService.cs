using WelriDor.Models;

namespace WelriDor.Services;

public interface IAppExclusionService
{
    bool IsClipboardOwnerExcluded();

    /// <summary>Chuẩn hóa tên tiến trình (bỏ đuôi .exe, lowercase).</summary>
    string NormalizeProcessName(string raw);

    /// <summary>Tiến trình là chính Altador+ (Explorer, launcher, …).</summary>
    bool IsSelfProcess(string processName);

    /// <summary>Nhóm tích hợp — không phụ thuộc settings, không cho xóa trong UI.</summary>
    bool IsBuiltInPasswordManager(string processName);

    IReadOnlyList<VisibleWindowApp> ListVisibleApps();
}
