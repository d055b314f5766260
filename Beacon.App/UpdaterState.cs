/*
 * Stages an updater reports, with separate failure states for checking and downloading.
 */
namespace Beacon.App;

public enum UpdaterState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    CheckFailed,
    DownloadFailed,
}
