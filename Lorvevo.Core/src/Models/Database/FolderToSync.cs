/*
 * One walked folder of a sync folder, in that folder's syncDB.db3. ParentId is -1 for the root
 * (Level 0); Status is a FileToSyncStatus rolled up from its files and subfolders.
 */
using System;
using SQLite;

namespace Lorvevo.Models.Database
{
    public class FolderToSync
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int SyncFolderId { get; set; }
        public int ParentId { get; set; }
        public string LocalFolderPath { get; set; }
        public string FolderName { get; set; }
        public int Level { get; set; }
        public string RemoteFolderId { get; set; }
        public string RemoteAlbumId { get; set; }
        public int Status { get; set; }
        public DateTime UpdatedDate { get; set; }
        public string User { get; set; }
    }
}
