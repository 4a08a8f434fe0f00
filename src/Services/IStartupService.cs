/*
 * Applies the start-with-Windows choice passed as a boolean.
 */
namespace WelriDor.Services;

public interface IStartupService
{
    void Apply(bool startWithWindows);
}
