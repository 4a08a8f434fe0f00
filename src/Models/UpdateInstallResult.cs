/*
 * Outcomes an install attempt reports, from Started to cancelled elevation.
 */
namespace WelriDor.Models;

public enum UpdateInstallResult
{
    Started,
    MissingInstaller,
    HashInvalid,
    UacCancelled,
    Failed,
}
