/*
 * Each instance counts itself against its file path in a shared tally, then starts creating the
 * two tables without waiting. Every query first awaits Db(), which waits for that creation, so no
 * query runs before the tables exist. Lookups find folder and file rows by path, name, checksum or
 * parent, always filtered by user. The two Update methods that take path and name insert a missing
 * row or refresh a known one. UpdateFolderToSyncStatus then derives a folder's status from its
 * children. Close or CloseSync must be called once per instance, and only the last one on a path
 * closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lorvevo.Models.Database;
using SQLite;

namespace Lorvevo.Database
{
    /// <summary>
    /// The syncDB.db3 of one sync folder: a FolderToSync row per walked folder and a FileToSync
    /// row per file. Each instance opens the file itself and Close releases it. Awaits do not
    /// return to the caller's context, so the Explorer overlays can wait with .Result.
    /// </summary>
    public class SyncDatabase
    {
        // Order in which a folder takes the status of its files and subfolders: activity first,
        // then what is left to do, then errors, then done
        static readonly FileToSyncStatus[] rollUpOrder = { FileToSyncStatus.CurrentlyJoomeing, FileToSyncStatus.Downloading, FileToSyncStatus.PreparedToBeJoomed, FileToSyncStatus.FailedToBeJoomed, FileToSyncStatus.SuccessfullyJoomed, FileToSyncStatus.NotSynched };

        // sqlite-net shares one pooled connection per file: it is closed when the last instance on it closes
        static readonly Dictionary<string, int> openCount = new Dictionary<string, int>();

        /// <summary>
        /// The connection for DbPath; it may be the same pooled connection that other instances on
        /// the same path also hold.
        /// </summary>
        readonly SQLiteAsyncConnection db;
        /// <summary>
        /// Table-creation task started in the constructor, because a constructor cannot await. If
        /// it fails, every call through Db() rethrows that failure.
        /// </summary>
        readonly Task created;
        /// <summary>
        /// Set by the first Release, so a second Close on the same instance neither decrements the
        /// count again nor closes a connection that other instances still use.
        /// </summary>
        bool closed;

        public string DbPath { get; }

        public SyncDatabase(string dbPath)
        {
            DbPath = dbPath;
            lock (openCount)
            {
                // Example: two instances on one path bring the count to 2. The first Close lowers
                // it to 1 and leaves the connection open; the second lowers it to 0 and closes it.
                openCount[dbPath] = openCount.TryGetValue(dbPath, out var n) ? n + 1 : 1;
            }
            // Same flags as the common database; the trailing true makes sqlite-net store DateTime
            // columns such as UpdatedDate as ticks.
            db = new SQLiteAsyncConnection(dbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true);
            created = db.CreateTablesAsync<FolderToSync, FileToSync>();
        }

        public async Task Close()
        {
            if (Release())
            {
                await db.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Blocking form for callers that cannot await; Wait reports a failure of CloseAsync
        /// wrapped in an AggregateException.
        /// </summary>
        public void CloseSync()
        {
            if (Release())
            {
                db.CloseAsync().Wait();
            }
        }

        bool Release()
        {
            lock (openCount)
            {
                if (closed)
                {
                    return false;
                }
                closed = true;
                // Decrements before testing, so only the instance that brings the count to 0 gets
                // true.
                if (--openCount[DbPath] > 0)
                {
                    return false;
                }
                // Removing the entry lets the next instance on this path start again at 1.
                openCount.Remove(DbPath);
                return true;
            }
        }

        async Task<SQLiteAsyncConnection> Db()
        {
            await created.ConfigureAwait(false);
            return db;
        }

        //// FOLDERS ////

        public async Task<FolderToSync> GetFolderToSync(int folderToSyncId)
        {
            return await (await Db().ConfigureAwait(false)).FindAsync<FolderToSync>(folderToSyncId).ConfigureAwait(false);
        }

        // By the folder's former path, to find it again after a rename
        public async Task<FolderToSync> GetFolderToSync(int syncFolderId, string localFolderPath, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FolderToSync>().FirstOrDefaultAsync(x => x.SyncFolderId == syncFolderId && x.LocalFolderPath == localFolderPath && x.User == user).ConfigureAwait(false);
        }

        public async Task<FolderToSync> GetFolderToSyncFromPath(string path, string folderName, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FolderToSync>().FirstOrDefaultAsync(x => x.LocalFolderPath == path && x.FolderName == folderName && x.User == user).ConfigureAwait(false);
        }

        public async Task<List<FolderToSync>> GetFolderFoldersToSync(int syncFolderId, int parentFolderToSyncId, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FolderToSync>().Where(x => x.SyncFolderId == syncFolderId && x.ParentId == parentFolderToSyncId && x.User == user).ToListAsync().ConfigureAwait(false);
        }

        // Creates the row of this folder or refreshes it; a new folder waits to be uploaded
        public async Task<FolderToSync> UpdateFolderToSync(int syncFolderId, int parentId, string folderAbsolutePath, string folderName, int level, DateTime timestamp, string user)
        {
            // An existing row keeps its Id, Status and remote Ids; only parent, name, level and
            // date are overwritten. A missing row starts as PreparedToBeJoomed.
            var folder = await GetFolderToSync(syncFolderId, folderAbsolutePath, user).ConfigureAwait(false)
                ?? new FolderToSync { SyncFolderId = syncFolderId, LocalFolderPath = folderAbsolutePath, User = user, Status = (int)FileToSyncStatus.PreparedToBeJoomed };
            folder.ParentId = parentId;
            folder.FolderName = folderName;
            folder.Level = level;
            folder.UpdatedDate = timestamp;
            // Uses db directly without Db(); this is sound because GetFolderToSync above has
            // already awaited table creation.
            await (folder.Id == 0 ? db.InsertAsync(folder) : db.UpdateAsync(folder)).ConfigureAwait(false);
            return folder;
        }

        public async Task UpdateFolderToSync(FolderToSync fts)
        {
            await (await Db().ConfigureAwait(false)).UpdateAsync(fts).ConfigureAwait(false);
        }

        public async Task SetFolderToSyncRemoteIds(int folderToSyncId, string remoteFolderId, string remoteAlbumId)
        {
            // Writes only the two remote Id columns, so other fields of the row are untouched; no
            // matching Id updates nothing and raises no error.
            await (await Db().ConfigureAwait(false)).ExecuteAsync("UPDATE [FolderToSync] SET [RemoteFolderId] = ?, [RemoteAlbumId] = ? WHERE [Id] = ?", remoteFolderId, remoteAlbumId, folderToSyncId).ConfigureAwait(false);
        }

        public async Task RemoveFolderToSync(FolderToSync fts)
        {
            await (await Db().ConfigureAwait(false)).DeleteAsync(fts).ConfigureAwait(false);
        }

        // The folder takes the first status of rollUpOrder found among its files and subfolders;
        // an empty folder counts as done
        public async Task UpdateFolderToSyncStatus(int folderToSyncId, string user)
        {
            var folder = await GetFolderToSync(folderToSyncId).ConfigureAwait(false);
            if (folder == null)
            {
                return;
            }
            // db is used directly here because GetFolderToSync has already awaited the creation
            // task.
            var files = await db.Table<FileToSync>().Where(x => x.FolderToSyncId == folderToSyncId && x.User == user).ToListAsync().ConfigureAwait(false);
            // Subfolders are matched by ParentId and user only, not by SyncFolderId.
            var folders = await db.Table<FolderToSync>().Where(x => x.ParentId == folderToSyncId && x.User == user).ToListAsync().ConfigureAwait(false);
            var statuses = files.Select(x => x.Status).Concat(folders.Select(x => x.Status)).ToList();
            // Statuses are compared as exact ints, so a combined flag value matches no entry.
            // Example: children {4, 8, 1} skip 2 and 16 and stop at 1, giving PreparedToBeJoomed.
            var status = rollUpOrder.FirstOrDefault(x => statuses.Contains((int)x));
            // No child, or no match, gives FirstOrDefault's 0, which no status uses; it then
            // becomes SuccessfullyJoomed.
            folder.Status = (int)(status == 0 ? FileToSyncStatus.SuccessfullyJoomed : status);
            await db.UpdateAsync(folder).ConfigureAwait(false);
        }

        //// FILES ////

        public async Task<FileToSync> GetFileToSync(int fileToSyncId)
        {
            return await (await Db().ConfigureAwait(false)).FindAsync<FileToSync>(fileToSyncId).ConfigureAwait(false);
        }

        public async Task<FileToSync> GetFileToSync(int syncFolderId, int folderToSyncId, string fileName, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FileToSync>().FirstOrDefaultAsync(x => x.SyncFolderId == syncFolderId && x.FolderToSyncId == folderToSyncId && x.FileName == fileName && x.User == user).ConfigureAwait(false);
        }

        // Anywhere in the sync folder, to find a moved file
        public async Task<FileToSync> GetFileToSync(int syncFolderId, string fileName, string checksum, string user)
        {
            // If several rows share name and checksum, only the first one found is returned.
            return await (await Db().ConfigureAwait(false)).Table<FileToSync>().FirstOrDefaultAsync(x => x.SyncFolderId == syncFolderId && x.FileName == fileName && x.Checksum == checksum && x.User == user).ConfigureAwait(false);
        }

        // In the same folder, to find a renamed file
        public async Task<FileToSync> GetFileToSyncWithChecksum(int syncFolderId, int folderToSyncId, string checksum, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FileToSync>().FirstOrDefaultAsync(x => x.SyncFolderId == syncFolderId && x.FolderToSyncId == folderToSyncId && x.Checksum == checksum && x.User == user).ConfigureAwait(false);
        }

        public async Task<FileToSync> GetFileToSyncFromPath(string folderPath, string fileName, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FileToSync>().FirstOrDefaultAsync(x => x.FolderPath == folderPath && x.FileName == fileName && x.User == user).ConfigureAwait(false);
        }

        public async Task<List<FileToSync>> GetFolderFilesToSync(int syncFolderId, int folderToSyncId, string user)
        {
            return await (await Db().ConfigureAwait(false)).Table<FileToSync>().Where(x => x.SyncFolderId == syncFolderId && x.FolderToSyncId == folderToSyncId && x.User == user).ToListAsync().ConfigureAwait(false);
        }

        // Creates the row of this file or refreshes it; a new file waits to be uploaded
        public async Task<FileToSync> UpdateFileToSync(int syncFolderId, int folderToSyncId, string folderPath, string fileName, DateTime timestamp, string user)
        {
            var file = await GetFileToSync(syncFolderId, folderToSyncId, fileName, user).ConfigureAwait(false)
                ?? new FileToSync { SyncFolderId = syncFolderId, FolderToSyncId = folderToSyncId, FileName = fileName, User = user, Status = (int)FileToSyncStatus.PreparedToBeJoomed };
            file.FolderPath = folderPath;
            file.UpdatedDate = timestamp;
            // Direct db use is sound because GetFileToSync has already awaited table creation; Id
            // 0 marks a row not yet inserted.
            await (file.Id == 0 ? db.InsertAsync(file) : db.UpdateAsync(file)).ConfigureAwait(false);
            return file;
        }

        public async Task UpdateFileToSync(FileToSync fts)
        {
            await (await Db().ConfigureAwait(false)).UpdateAsync(fts).ConfigureAwait(false);
        }

        public async Task<int> RemoveFileToSync(FileToSync fts)
        {
            // Returns the number of rows deleted: 0 when the row is already gone.
            return await (await Db().ConfigureAwait(false)).DeleteAsync(fts).ConfigureAwait(false);
        }

        public async Task RemoveFilesFromFolderToSync(int folderToSyncId, string user)
        {
            // Removes every file row of the folder for this user in one statement; the
            // FolderToSync row itself stays.
            await (await Db().ConfigureAwait(false)).ExecuteAsync("DELETE FROM [FileToSync] WHERE [FolderToSyncId] = ? AND [User] = ?", folderToSyncId, user).ConfigureAwait(false);
        }
    }
}
