/*
 * The payloads of the background jobs, stored as JSON in Job.Params; JobType and JobPriority
 * are stored as ints in Job.Type and Job.Priority.
 */
using System.Collections.Generic;
using Lorvevo.Models.Database;

namespace Lorvevo.Models.Json
{
    public enum JobType
    {
        Upload,
        RenameFolder,
        MoveFolder,
        RenameFile,
        MoveFile
    }

    public enum JobPriority
    {
        Normal
    }

    public class JobAddTransfersParams
    {
        public List<FileToSync> FilesToTransfer { get; set; }
        public TransferType TransferType { get; set; }
        public string DestinationFolder { get; set; }
        public string DestinationAlbum { get; set; }
        public string DatabasePath { get; set; }
        public string RemoteFolderId { get; set; }
        public string RemoteAlbumId { get; set; }
        public bool Auto { get; set; }
    }

    public class JobMoveFileParams
    {
        public string NewFolderDestination { get; set; }
        public string NewFolderName { get; set; }
        public string RemoteFileId { get; set; }
        public string RemoteAlbumId { get; set; }
        public string DatabasePath { get; set; }
        public int FileToSyncId { get; set; }
        public string FileName { get; set; }
    }

    public class JobMoveFolderParams
    {
        public string FolderName { get; set; }
        public string DestinationFolder { get; set; }
        public string RemoteFolderId { get; set; }
    }

    public class JobRenameFileParams
    {
        public string NewName { get; set; }
        public string RemoteFileId { get; set; }
        public string RemoteAlbumId { get; set; }
    }

    public class JobRenameFolderParams
    {
        public string NewName { get; set; }
        public string OldName { get; set; }
        public string RemoteFolderId { get; set; }
        public string RemoteAlbumId { get; set; }
    }
}
