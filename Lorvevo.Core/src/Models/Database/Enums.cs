/*
 * Status and type numbers stored as int columns. The numbers are fixed by the SQL of
 * LorvevoDatabase and by the rows already stored; the other names are the spellings the
 * apps use for the same numbers.
 */
using System;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// Status of a FileToSync or FolderToSync row. Flags, as the icon overlays test them with
    /// HasFlag, so no status is 0.
    /// </summary>
    [Flags]
    public enum FileToSyncStatus
    {
        PreparedToBeJoomed = 1,
        CurrentlyJoomeing = 2,
        SuccessfullyJoomed = 4,
        FailedToBeJoomed = 8,
        Downloading = 16,
        NotSynched = 32,

        LISTED = PreparedToBeJoomed,
        TRANSFER = CurrentlyJoomeing,
        Uploading = CurrentlyJoomeing,
        OK = SuccessfullyJoomed,
        Synched = SuccessfullyJoomed,
        Error = FailedToBeJoomed,
        NOT_SYNC = NotSynched
    }

    /// <summary>
    /// Status of a FileToTransfer row.
    /// </summary>
    public enum FileToTransferStatus
    {
        Waiting = 0,
        InProgress = 1,
        Error = 3,
        Done = 5,

        Uploaded = Done
    }

    /// <summary>
    /// Status of a TransferTask row; 1 marks the current task.
    /// </summary>
    public enum TransferTaskStatus
    {
        Waiting = 0,
        Playing = 1,
        Paused = 2,
        CompletedError = 3,
        CompletedSuccess = 5,

        InProcess = Playing,
        Error = CompletedError,
        Done = CompletedSuccess
    }

    /// <summary>
    /// Type of a TransferTask: 0 is an upload, every download kind is above 0.
    /// </summary>
    public enum TransferType
    {
        Upload = 0,
        DownloadFilesAlbum = 1,
        DownloadProject = 2,

        Uploading = Upload,
        Manual = Upload,
        Download = DownloadFilesAlbum,
        DOWNLOAD_MULTIPLE_FOLDER = DownloadFilesAlbum,
        TO_GENERATE_AND_DOWNLOAD_TREE = DownloadProject
    }
}
