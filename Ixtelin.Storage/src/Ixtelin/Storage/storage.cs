/*
 * Declares the public enums and callback delegates the storage layer uses to report account mode
 * and status, sync conflict policy, and the results of uploads and password changes. It also
 * covers the step-by-step progress and final outcome of AIO creation and AIO installs.
 */
using Newtonsoft.Json;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Values are set explicitly, so adding or reordering members does not change the numbers of
    /// existing ones.
    /// </summary>
    public enum ConflictResolution
    {
        Local = 0,
        Server = 1,
        Newest = 2
    }

    public enum AccountMode
    {
        Online = 0,
        Offline = 1,
        Tournament = 2
    }

    /// <summary>
    /// Undefined is 0, so an AccountStatus that is never assigned reads as Undefined. Online is
    /// split into connected and disconnected, unlike AccountMode.
    /// </summary>
    public enum AccountStatus
    {
        Undefined = 0,
        Offline = 1,
        Online_Connected = 2,
        Online_Disconnected = 3,
        Tournament = 4
    }

    /// <summary>
    /// Numbering is implicit from 0: Pending is the default, and inserting a member shifts every
    /// later value.
    /// </summary>
    public enum BigDataPushStatus
    {
        Pending,
        Successful,
        NotLoggedIn,
        OfflineMode,
        InvalidInput,
        NetworkError,
        FailedFileNotExist,
        FailedCannotReadFile,
        FailedAccessToken,
        FailedUploadUrl,
        FailedUnspecifiedError,
        Cancelled
    }

    /// <summary>
    /// Undefined is -1 while Success is 0, so default(ChangePasswordStatus) is Success, not
    /// Undefined.
    /// </summary>
    public enum ChangePasswordStatus
    {
        Undefined = -1,
        Success = 0,
        ServiceNotAvailable,
        InvalidData,
        NotLoggedIn
    }

    public enum AsyncUploadCompletedStatus
    {
        UploadNotCompleted = 0,
        UploadCompleted = 1,
        NotLogedin = 2,
        NotOnline = 3
    }

    /// <summary>
    /// Success is 0 and is the default value. Every failure starts at 1.
    /// </summary>
    public enum AIOCreationStatus
    {
        Success,
        Failed_Download,
        Failed_SaveSetting,
        Failed_SaveCredential,
        Failed_InvalidInput,
        Failed_NotLoginedInOnline,
        Failed_CreateFolder,
        Failed_GetManifest,
        Failed_SaveManifest,
        Failed_Cancel,
        Failed_InProgress,
        Failed_CopyInstallManager,
        Failed_CreateExecutable,
        Failed_Unknown
    }

    public enum AIOCreationFeedback
    {
        GetManifest,
        Download,
        CopyCredential,
        CopySetting,
        CopyInstallManager,
        CreateFinalExecutable
    }

    /// <summary>
    /// Only Idle is numbered explicitly; the rest count on from it, so InstallerFailed is 10.
    /// </summary>
    public enum AIOInstallerGroupState
    {
        Idle = 0,
        UpdateListEmpty,
        UpdateListReady,
        DownloaderActive,
        DownloaderCompleted,
        DownloaderFailed,
        DownloaderCancelled,
        InstallerItemsNotReady,
        InstallerActive,
        InstallerCompleted,
        InstallerFailed
    }

    /// <summary>
    /// Counting on from Idle = 0, DownloaderFailChecksum is 8 and InstallerFailed is 12.
    /// </summary>
    public enum AIOInstallItemState
    {
        Idle = 0,
        DownloaderReady,
        DownloaderActive,
        DownloaderCompleted,
        DownloaderFailExpired,
        DownloaderFailOther,
        DownloaderFailNetworkError,
        DownloaderFailIntegrityCheck,
        DownloaderFailChecksum,
        DownloaderCancelled,
        InstallerActive,
        InstallerCompleted,
        InstallerFailed
    }

    // Delegates
    public delegate void AIOCreationCompleteDelegate(AIOCreationStatus status);
    /// <summary>
    /// Reports the current AIO creation step. AIOCreationCompleteDelegate instead reports the final
    /// AIOCreationStatus.
    /// </summary>
    public delegate void AIOInstallCreateDelegate(AIOCreationFeedback createStatus);


    public delegate void BigDataPushCompleteDelegate(BigDataPushStatus status);
    public delegate void CheckTOSConsentDelegate();
}
