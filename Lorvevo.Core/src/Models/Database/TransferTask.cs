/*
 * A group of transfers: Status is a TransferTaskStatus, TransferType a TransferType.
 * AnalysedIds holds the remote folder and album ids already listed, joined by ";".
 */
using SQLite;

namespace Lorvevo.Models.Database
{
    public class TransferTask
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string SourcePath { get; set; }
        public int TransferType { get; set; }
        public bool Auto { get; set; }
        public int SyncFolderId { get; set; }
        public string User { get; set; }
        public string TaskName { get; set; }
        public string RemoteFolderId { get; set; }
        public string RemoteAlbumId { get; set; }
        public string DownloadFolder { get; set; }
        public int Status { get; set; }
        public bool AnalysisFinished { get; set; }
        public string AnalysedIds { get; set; }
    }
}
