/*
 * Updater work results numbered 0 to 6; Unknown is zero, the default value.
 */
namespace Ixtelin.Storage
{
    public enum UpdaterWorkResult
    {
        Unknown,
        Succeeded,
        Skipped,
        Failed,
        DownloadFailed,
        InstallationFailed,
        Complete
    }
}
