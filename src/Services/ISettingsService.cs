/*
 * Holds the current AppSettings and the data directory, with explicit load and save and a delayed
 * ScheduleSave whose default is 400 ms.
 */
using WelriDor.Models;

namespace WelriDor.Services;

public interface ISettingsService
{
    AppSettings Current { get; }

    string DataDirectory { get; }

    event EventHandler? SettingsChanged;

    Task LoadAsync();

    Task SaveAsync();

    void ScheduleSave(int delayMs = 400);
}
