/*
 * Overlay control: show, hide, toggle, and query the current visibility.
 */
namespace WelriDor.Services;

public interface IHistoryOverlayService
{
    bool IsVisible { get; }

    void Show();

    void Hide();

    void Toggle();
}
