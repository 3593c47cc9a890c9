/*
 * Wraps one shared SQLite store for a file-transfer client. The constructor picks a per-platform
 * database file and starts table creation. Every database call made by the public methods then
 * runs while holding a single static semaphore, so all instances serialize their work.
 * TransferTask rows own FileToTransfer rows through TransferTaskId, and most queries scope rows by
 * a User column, with several also accepting rows whose User is empty. Jobs, the current user,
 * preferences and explorer upload requests sit in their own tables behind the same lock, which
 * callers can also hold across several steps through Lock and Unlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Models.Database;
using Lorvevo.Database;

namespace Lorvevo.Database
{
    /// <summary>
    /// All state lives in static members of the base class (DatabasePath, Database, the initialized
    /// flag), so every instance reads and writes the same database file and connection.
    /// </summary>
    public class LorvevoDatabase : LorvevoCommonDatabase
    {
        /// <summary>
        /// Static with a count of 1, so one semaphore guards every instance. SemaphoreSlim is not
        /// reentrant, so code already holding it must not call another method here before releasing
        /// it.
        /// </summary>
        static SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only Windows and Mac get a dedicated data folder. Mobile falls through to a bare file
        /// name in the constructor.
        /// </summary>
        public enum DatabaseDeviceType
        {
            Mobile,
            Windows,
            Mac,
            /// <summary>
            /// An alias: Desktop has the same underlying value as Windows, so passing Desktop takes
            /// the Windows branch everywhere.
            /// </summary>
            Desktop = Windows
        }

        /// <summary>
        /// The path is stored in a static base field, so constructing another instance with a
        /// different device type repoints the shared path for all instances.
        /// </summary>
        public LorvevoDatabase(DatabaseDeviceType deviceType, bool isFirstLaunchEver = false) : base(isFirstLaunchEver)
        {
            // Define database path
            var databasePath = string.Empty;
            // For Mobile, databasePath stays empty, so the combined path below is just the bare
            // file name with no folder.
            if (deviceType == DatabaseDeviceType.Windows || deviceType == DatabaseDeviceType.Mac)
            {
                // For example, on Windows this yields
                // LocalApplicationData\.lorvevo\lorvevo_transfer, and the file below becomes
                // LorvevoSQLite.db3 inside it.
                databasePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                databasePath = Path.Combine(databasePath, ".lorvevo", "lorvevo_transfer");
                DirectoryInfo di = new DirectoryInfo(databasePath);
                // The folder is created before the path is handed to the base class, so opening
                // the file does not fail on a missing directory.
                if (!di.Exists)
                {
                    di.Create();
                }
            }
            LorvevoCommonDatabase.DatabasePath = Path.Combine(databasePath, "LorvevoSQLite.db3");
            // On Mac, when the resolved folder lies under Library/Application Support, an existing
            // database under .local/share is preferred instead.
            if (deviceType == DatabaseDeviceType.Mac && LorvevoCommonDatabase.DatabasePath.Contains("Library/Application Support"))
            {                
                try
                {
                    // Only the substring is swapped and the rest of the path stays unchanged, so
                    // the candidate keeps the same .lorvevo/lorvevo_transfer/LorvevoSQLite.db3
                    // tail.
                    var userDefaultedPath = LorvevoCommonDatabase.DatabasePath.Replace("Library/Application Support", ".local/share");
                    FileInfo fi = new FileInfo(userDefaultedPath);
                    // The alternate path is adopted only if that file already exists. Otherwise
                    // the Application Support path stands, and any error while probing also leaves
                    // it unchanged.
                    if (fi.Exists)
                    {
                        LorvevoCommonDatabase.DatabasePath = userDefaultedPath;
                    }
                }
                catch (Exception)
                { }
            }
            // Not awaited. SemaphoreSlim.WaitAsync on a free semaphore completes at once, so the
            // lock is normally taken before the constructor returns, and later locked calls queue
            // behind table creation.
            InitializeAsync();
        }

        async Task InitializeAsync()
        {
            await locker.WaitAsync();
            try
            {
                // The check runs under the lock, so two instances built back to back do not both
                // run creation. The flag lives in the base class and is shared.
                if (!LorvevoCommonDatabase.initialized)
                {
                    // If a SyncFolder mapping is already registered on the connection, all table
                    // creation and the first-time purge are skipped.
                    if (!LorvevoCommonDatabase.Database.TableMappings.Any(m => m.MappedType.Name == typeof(SyncFolder).Name))
                    {
                        // CreateTablesAsync creates or migrates each model's table. The order here
                        // does not matter, as no step depends on another.
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(SyncFolder)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(Checksum)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(UserPreferences)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(FileToTransfer)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(TransferTask)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(Job)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(CurrentUser)).ConfigureAwait(false);
                        await LorvevoCommonDatabase.Database.CreateTablesAsync(SQLite.CreateFlags.None, typeof(ExplorerUploadRequests)).ConfigureAwait(false);
                        // On a first launch only SyncFolder, Checksum and UserPreferences are
                        // emptied. Jobs, transfer rows, the current user and upload requests are
                        // kept.
                        if (IsFirstTime)
                        {
                            await LorvevoCommonDatabase.Database.DeleteAllAsync<SyncFolder>();
                            await LorvevoCommonDatabase.Database.DeleteAllAsync<Checksum>();
                            await LorvevoCommonDatabase.Database.DeleteAllAsync<UserPreferences>();
                        }
                    }
                    // This runs only when every step above succeeded. An exception skips it, so
                    // the flag stays unset and the next constructed instance tries initialization
                    // again.
                    SetInitialized();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Released in finally so a failed initialization cannot leave every later call
                // waiting forever.
                locker.Release();
            }
        }

        // Get the lock on the database (if you want to stay up to date after querying it)
        public async Task Lock()
        {
            // While held, every other method of this class waits, including ones called by the
            // holder, so each Lock must be paired with exactly one Unlock.
            await locker.WaitAsync();
        }

        // Release the lock on the database
        public void Unlock()
        {
            // Releasing without a matching Lock raises the count past its maximum of 1, and
            // SemaphoreSlim then throws SemaphoreFullException.
            locker.Release();
        }

        // Set the current connected user
        public async Task<int> UpdateCurrentUser(string userEmail, string appExecPath)
        {
            await locker.WaitAsync();
            int resUpdate;
            try
            {
                // A fixed key of 1 makes CurrentUser a single-row table: InsertOrReplaceAsync
                // overwrites the previous user rather than adding a row.
                var currentUser = new CurrentUser()
                {
                    Id = 1,
                    AppExecPath = appExecPath,
                    UserEmail = userEmail
                };
                // Returns the row count that InsertOrReplaceAsync reports for the replaced or
                // inserted row.
                resUpdate = await LorvevoCommonDatabase.Database.InsertOrReplaceAsync(currentUser);
            }
            finally
            {
                locker.Release();
            }
            return resUpdate;
        }

        // Get the current connected user
        public async Task<string> GetCurrentUserEmail()
        {
            await locker.WaitAsync();
            try
            {
                // Reads the fixed row with Id 1 written by UpdateCurrentUser. Before any user has
                // been saved, no row exists and null is returned.
                var currentUser = await LorvevoCommonDatabase.Database.Table<CurrentUser>().FirstOrDefaultAsync(x => x.Id == 1);
                return currentUser?.UserEmail;
            }
            finally
            {
                locker.Release();
            }
        }


        //// JOB CORE ////

        // Create a Job
        public async Task<int> CreateJob(Job job)
        {
            await locker.WaitAsync();
            try
            {
                // Returns the inserted row count from InsertAsync, not the new job's key.
                return await LorvevoCommonDatabase.Database.InsertAsync(job);
            }
            finally
            {
                locker.Release();
            }
        }

        // Get a job
        public async Task<Job> GetNextJob(string user)
        {
            await locker.WaitAsync();
            List<Job> res;
            try
            {
                // Loads every job for the user, sorted by UpdatedDate ascending, and only the
                // first is used, so the least recently updated job is served next.
                res = await LorvevoCommonDatabase.Database.QueryAsync<Job>("SELECT * FROM [Job] WHERE [User]=? ORDER BY [UpdatedDate]", user);
            }
            finally
            {
                locker.Release();
            }
            // The lock is already released here, and a user with no jobs gets null.
            if (res == null || res.Count == 0)
            {
                return null;
            }
            return res[0];
        }

        // Remove a job
        public async Task RemoveJob(int pk)
        {
            await locker.WaitAsync();
            try
            {
                // Deletes by primary key. An unknown key deletes nothing and raises no error.
                await LorvevoCommonDatabase.Database.DeleteAsync<Job>(pk);
            }
            finally
            {
                locker.Release();
            }
        }

        //// UPLOADS ////

        // Delete all File and Transfer From Queue
        public async Task RemoveAllFilesAndFoldersToTransfer(string user)
        {
            await locker.WaitAsync();
            try
            {
                // Both deletes are scoped to the exact user, so rows with an empty User are left
                // in place.
                await LorvevoCommonDatabase.Database.ExecuteAsync("DELETE FROM [FileToTransfer] WHERE [User] = ?", user);
                await LorvevoCommonDatabase.Database.ExecuteAsync("DELETE FROM [TransferTask] WHERE [User] = ?", user);
            }
            finally
            {
                locker.Release();
            }
        }

        /// Get a folder's files from transfer queue
        public async Task<List<FileToTransfer>> GetFolderFilesFromTransferQueue(int folderToSyncId, int syncFolderId, string user)
        {
            await locker.WaitAsync();
            List<FileToTransfer> res;
            try
            {
                // The integer ids are formatted into the SQL text, while the user string is bound
                // to both ? placeholders, once for each table.
                res = await LorvevoCommonDatabase.Database.QueryAsync<FileToTransfer>(string.Format("SELECT a.* FROM FileToTransfer a " +
                                                                            "INNER JOIN TransferTask b ON a.TransferTaskId = b.Id " +
                                                                            "WHERE a.User=? AND a.FolderToSyncId={0} AND b.SyncFolderId={1} AND b.User=?", folderToSyncId, syncFolderId), user, user);
            }
            finally
            {
                locker.Release();
            }
            // An empty result becomes null rather than an empty list, so callers must null-check.
            if (res != null && res.Count > 0)
            {
                return res;
            }
            return null; // No file
        }

        // Get a file from transfer queue
        public async Task<FileToTransfer> GetFileFromTransferQueue(int fileToSyncId, int syncFolderId, string user)
        {
            await locker.WaitAsync();
            List<FileToTransfer> res;
            try
            {
                // Same join as the folder query, but keyed on FileToSyncId, and only the first
                // matching row is returned.
                res = await LorvevoCommonDatabase.Database.QueryAsync<FileToTransfer>(string.Format("SELECT a.* FROM FileToTransfer a " +
                                                                "INNER JOIN TransferTask b ON a.TransferTaskId = b.Id " +
                                                                "WHERE a.User=? AND a.FileToSyncId={0} AND b.SyncFolderId={1} AND b.User=?", fileToSyncId, syncFolderId), user, user);
            }
            finally
            {
                locker.Release();
            }
            if (res != null && res.Count > 0)
            {
                return res[0];
            }
            return null; // No file
        }

        // Add a transfer task
        public async Task<int> AddTransferTask(string srcPath, TransferType transferType, bool auto, int syncFolderId, string user, string taskName = null, string remoteFolderId = null, string remoteAlbumId = null, string downloadFolder = null)
        {
            await locker.WaitAsync();
            // The task object is built before the try so that its Id can be read after the lock is
            // released.
            var transferTask = new TransferTask()
            {
                SourcePath = srcPath,
                TransferType = (int)transferType,
                Auto = auto,
                SyncFolderId = syncFolderId,
                User = user,
                TaskName = taskName,
                RemoteFolderId = remoteFolderId,
                RemoteAlbumId = remoteAlbumId,
                DownloadFolder = downloadFolder
            };
            try
            {
                // For automatic tasks, at most one task per sync folder, transfer type and user is
                // created: an existing one is reused and its Id returned without inserting.
                if (auto)
                {
                    // Get existing auto local sync task for this folder
                    var tasks = await LorvevoCommonDatabase.Database.QueryAsync<TransferTask>(string.Format("SELECT * FROM [TransferTask] WHERE [SyncFolderId] = {0} AND [TransferType] = {1} AND [User] = ?", syncFolderId, (int)transferType), user);
                    if (tasks != null && tasks.Count > 0)
                    {
                        // Returning from inside try still runs the finally, so the lock is
                        // released on this path too.
                        return tasks[0].Id;
                    }
                }

                await LorvevoCommonDatabase.Database.InsertAsync(transferTask);
            }
            finally
            {
                locker.Release();
            }
            // The Id is read from the object after InsertAsync, so it reflects whatever key the
            // insert wrote back into it.
            return transferTask.Id;
        }

        // Get transfers groups
        public async Task<List<TransferGroup>> GetTransferGroups(string user)
        {
            await locker.WaitAsync();
            List<TransferGroup> transfers;
            try
            {
                // LEFT JOIN keeps tasks without files, and COUNT(c.Id) then yields 0 for them.
                // Files whose Status is 5 are counted as FilesDone. Progress sums BytesLoaded over
                // FileSize for files whose Status is 1; multiplying by 1.0 forces real division,
                // and NullIf turns a zero total into NULL instead of a division error. Example:
                // two such files with 50/100 and 25/100 bytes give 75/200 = 0.375.
                transfers = await LorvevoCommonDatabase.Database.QueryAsync<TransferGroup>("SELECT a.Id AS TaskId, a.AnalysisFinished, a.TaskName, a.Status, TransferType, Auto, b.Name AS FolderName, COUNT(c.Id) As TotalFiles, " +
                                                                            "Count(case c.Status when 5 then 1 else null end) As FilesDone, " +
                                                                            "(Sum(case c.Status when 1 then c.BytesLoaded else 0 end) * 1.0) / NullIf(Sum(case c.Status when 1 then c.FileSize else 0 end), 0) As CurrentTransferFileProgress " +
                                                                            "FROM [TransferTask] a " +
                                                                            "LEFT JOIN [SyncFolder] b ON a.SyncFolderId == b.Id " +
                                                                            "LEFT JOIN FileToTransfer c ON a.Id == c.TransferTaskId " +
                                                                            "WHERE a.User = ? OR a.User = '' " +
                                                                            "GROUP BY a.Id ORDER BY a.Id", user);
            }
            finally
            {
                locker.Release();
            }
            if (transfers != null)
            {
                // Drops tasks with no files once their analysis has finished. Tasks still being
                // analysed stay visible even with zero files.
                transfers = transfers.Where(x => x.TotalFiles > 0 || !x.AnalysisFinished).ToList();
                return transfers;
            }
            return transfers;
        }

        public async Task DeleteZombieTransfers(string user)
        {
            await locker.WaitAsync();
            try
            {
                // Candidates are tasks of TransferType 0 or with finished analysis. Other tasks
                // may still be filling their file list, so they are never treated as empty.
                List<TransferGroup> emptyTasks = await LorvevoCommonDatabase.Database.QueryAsync<TransferGroup>("SELECT a.Id AS TaskId, a.Status, TransferType, Auto, b.Name AS FolderName, COUNT(c.Id) As TotalFiles, " +
                                                                                                                     "Count(case c.Status when 5 then 1 else null end) As FilesDone " +
                                                                                                                     "FROM [TransferTask] a " +
                                                                                                                     "LEFT JOIN [SyncFolder] b ON a.SyncFolderId == b.Id " +
                                                                                                                     "LEFT JOIN FileToTransfer c ON a.Id == c.TransferTaskId " +
                                                                                                                     "WHERE (a.User = ? OR a.User = '') AND (a.TransferType = 0 OR a.AnalysisFinished = 1) " +
                                                                                                                     "GROUP BY a.Id ORDER BY a.Id", user);
                if (emptyTasks != null)
                {
                    // Only tasks whose grouped file count is zero are removed.
                    emptyTasks = emptyTasks.Where(x => x.TotalFiles <= 0).ToList();
                    foreach (TransferGroup task in emptyTasks)
                    {
                        // The files are deleted before their task row, matching the delete order
                        // used in RemoveAllFilesAndFoldersToTransfer.
                        await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("DELETE FROM [FileToTransfer] WHERE [User] = ? AND [TransferTaskId] = {0}", task.TaskId), user);
                        await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("DELETE FROM [TransferTask] WHERE [User] = ? AND [Id] = {0}", task.TaskId), user);
                    }

                    // After task removal, sweeps the user's FileToTransfer rows whose
                    // TransferTaskId matches no existing task.
                    await LorvevoCommonDatabase.Database.ExecuteAsync("DELETE FROM [FileToTransfer] WHERE [User] = ? AND [TransferTaskId] NOT IN (SELECT [Id] FROM [TransferTask])", user);
                }
            }
            finally
            {
                locker.Release();
            }
        }

        // Get a transfer task by sync folder id
        public async Task<TransferTask> GetTaskSyncFolder(int syncFolderId, string user)
        {
            await locker.WaitAsync();
            TransferTask res = null;
            try
            {
                // sqlite-net GetAsync with a predicate takes the first match and throws when no
                // row matches. The exception propagates after finally releases the lock, so null
                // is not returned for a missing task.
                res = await LorvevoCommonDatabase.Database.GetAsync<TransferTask>(x => x.SyncFolderId == syncFolderId && x.User.Equals(user));
            }
            finally
            {
                locker.Release();
            }
            return res;
        }

        // Get files to transfer from queue
        public async Task<List<FileToTransfer>> GetFilesToTransfer(string user)
        {
            await locker.WaitAsync();
            List<FileToTransfer> files = null;
            try
            {
                // Includes rows with an empty User and orders by CreatedDate, oldest first. An
                // empty result becomes null.
                files = await LorvevoCommonDatabase.Database.QueryAsync<FileToTransfer>("SELECT * FROM [FileToTransfer] WHERE [User] = ? OR [User] = '' ORDER BY [CreatedDate]", user);
            }
            finally
            {
                locker.Release();
            }
            if (files != null && files.Count > 0)
            {
                return files;
            }
            return null;
        }

        // Mark a transfer task as the current one
        public async Task SetCurrentTransferTask(int taskId, string user)
        {
            await locker.WaitAsync();
            try
            {
                // First demotes any other Playing task to Waiting, then marks this one Playing. In
                // that order, these updates leave at most one task Playing. Neither statement
                // filters on User.
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("UPDATE [TransferTask] SET [Status] = {0} WHERE [Id]!={1} AND [Status]={2}", (int)TransferTaskStatus.Waiting, taskId, (int)TransferTaskStatus.Playing));
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("UPDATE [TransferTask] SET [Status] = {0} WHERE [Id]={1}", (int)TransferTaskStatus.Playing, taskId));
            }
            finally
            {
                locker.Release();
            }
        }

        // Update status of transfer in queue
        public async Task SetTransferTaskState(int taskId, TransferTaskStatus state, string user)
        {
            await locker.WaitAsync();
            try
            {
                // Matches either the given user or rows with an empty User, so tasks without an
                // owner can still have their status changed.
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("UPDATE [TransferTask] SET [Status] = {0} WHERE [Id]={1} AND ([User]=? OR [User]='')", (int)state, taskId), user);
            }
            finally
            {
                locker.Release();
            }
        }

        // Get a transfer task by pk
        public async Task<TransferTask> GetTransferTask(int pk, string user)
        {
            await locker.WaitAsync();
            TransferTask transfer = null;
            try
            {
                // Same throwing behaviour as GetTaskSyncFolder when the key is missing or belongs
                // to another user.
                transfer = await LorvevoCommonDatabase.Database.GetAsync<TransferTask>(x => x.Id == pk && (x.User.Equals(user) || string.IsNullOrEmpty(x.User)));
            }
            finally
            {
                locker.Release();
            }
            return transfer;
        }

        // Get transfer tasks which analysis is not finished
        public async Task<List<TransferTask>> GetTransferTasksToResumeAnalysis(string user)
        {
            await locker.WaitAsync();
            List<TransferTask> tasks = null;
            try
            {
                // Only rows owned by the exact user with TransferType above 0 are returned, unlike
                // most queries here, which also accept an empty User. The result may be an empty
                // list.
                tasks = await LorvevoCommonDatabase.Database.QueryAsync<TransferTask>("SELECT a.* FROM TransferTask a " +
                                                                                     "WHERE a.User=? AND a.AnalysisFinished = 0 AND a.TransferType > 0", user);
            }
            finally
            {
                locker.Release();
            }
            return tasks;
        }

        // Cleaning: remove file toTransfer in queue for a task
        public async Task RemoveFilesToTransferForTask(int taskId, string user)
        {
            await locker.WaitAsync();
            try
            {
                // Removes every queued file of the task for this user or with an empty User,
                // whatever the file's status.
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("DELETE FROM [FileToTransfer] WHERE [TransferTaskId] = {0} AND ([User]=? OR [User]='')", taskId), user);
            }
            finally
            {
                locker.Release();
            }
        }

        // Cleaning: remove file toTransfer in queue
        public async Task<int> RemoveFileToTransfer(int id)
        {
            await locker.WaitAsync();
            try
            {
                // Returns the number of rows deleted, which is 0 when the id does not exist.
                return await LorvevoCommonDatabase.Database.DeleteAsync<FileToTransfer>(id);
            }
            finally
            {
                locker.Release();
            }
        }

        // Cleaning: remove files toTransfer in queue which have (or, if errorStatus is false, don't have) the Error status
        public async Task RemoveFilesToTransferForTaskAndStatus(int taskId, bool errorStatus, string user)
        {
            await locker.WaitAsync();
            try
            {
                // The two branches split the task's rows by the Error status, so calling with true
                // and then false removes all of them.
                if (errorStatus)
                {
                    await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("DELETE FROM [FileToTransfer] WHERE [TransferTaskId] = {0} AND [Status]={1} AND ([User]=? OR [User]='')", taskId, (int)FileToTransferStatus.Error), user);
                }
                else
                {
                    await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("DELETE FROM [FileToTransfer] WHERE [TransferTaskId] = {0} AND [Status]!={1} AND ([User]=? OR [User]='')", taskId, (int)FileToTransferStatus.Error), user);
                }
            }
            finally
            {
                locker.Release();
            }
        }

        // Cleaning: remove task in queue
        public async Task RemoveTransferTask(int taskId)
        {
            await locker.WaitAsync();
            try
            {
                // Deletes only the task row. Its FileToTransfer rows remain until removed
                // separately or swept by DeleteZombieTransfers.
                await LorvevoCommonDatabase.Database.DeleteAsync<TransferTask>(taskId);
            }
            finally
            {
                locker.Release();
            }
        }

        // Set analysis is finished for transfer task
        public async Task SetTransferTaskAnalysisFinished(int taskId)
        {
            await locker.WaitAsync();
            try
            {
                // Once set, DeleteZombieTransfers may treat the task as empty, and
                // GetTransferGroups hides it if it has no files.
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("UPDATE [TransferTask] SET [AnalysisFinished] = 1 WHERE [Id]={0}", taskId));
            }
            finally
            {
                locker.Release();
            }
        }

        // Update analysed IDs for download transfer
        public async Task UpdateTransferTaskAnalysedIds(int taskId, string analysedIds)
        {
            await locker.WaitAsync();
            try
            {
                var _requestTimestamp = DateTime.UtcNow;
                // The analysed-id string is bound as a parameter, while the task id is formatted
                // into the text. The elapsed time of this single update is written to the console.
                await LorvevoCommonDatabase.Database.ExecuteAsync(string.Format("UPDATE [TransferTask] SET [AnalysedIds] = ? WHERE [Id]={0}", taskId), analysedIds);
                Console.WriteLine(string.Format("** Updating analysed IDs took {0} ms", (DateTime.UtcNow - _requestTimestamp).TotalMilliseconds));
            }
            finally
            {
                locker.Release();
            }
        }

        // Save a file to transfer
        public async Task<int> UpdateFileToTransfer(FileToTransfer ftt)
        {
            await locker.WaitAsync();
            try
            {
                // UpdateAsync matches the row by the object's primary key and returns the updated
                // row count, which is 0 if no row has that key.
                return await LorvevoCommonDatabase.Database.UpdateAsync(ftt);
            }
            finally
            {
                locker.Release();
            }
        }
        
        // Save a file to transfer
        public async Task<int> AddFileToTransfer(FileToTransfer file)
        {
            await locker.WaitAsync();
            try
            {
                // A file counts as a duplicate when its FileName, RemoteFolderPath,
                // RemoteAlbumName and Checksum all match an existing row, regardless of user or
                // task.
                var alreadyExist = await LorvevoCommonDatabase.Database.FindAsync<FileToTransfer>(x => x.FileName.Equals(file.FileName) &&
                                                                                                     x.RemoteFolderPath.Equals(file.RemoteFolderPath) &&
                                                                                                     x.RemoteAlbumName.Equals(file.RemoteAlbumName) &&
                                                                                                     x.Checksum.Equals(file.Checksum));
                if (alreadyExist != null)
                {
                    // A duplicate returns 0, the same value an insert that wrote no row would
                    // report.
                    return 0;
                }
                return await LorvevoCommonDatabase.Database.InsertAsync(file);
            }
            finally
            {
                locker.Release();
            }
        }

        public async Task<int> AddFilesToTransfer(List<FileToTransfer> files)
        {
            // Returns before taking the lock when there is nothing to insert.
            if (files == null || files.Count <= 0)
            {
                return 0;
            }

            await locker.WaitAsync();
            try
            {
                // The loop walks backwards so RemoveAt does not shift entries not yet visited.
                // Example: for [A, B, C] with B present, C is checked, then B is removed, and A
                // still sits at index 0. Duplicates are removed from the caller's own list.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    FileToTransfer ftt = files[i];
                    var alreadyExist = await LorvevoCommonDatabase.Database.FindAsync<FileToTransfer>(x => x.FileName.Equals(ftt.FileName) &&
                                                                                                         x.RemoteFolderPath.Equals(ftt.RemoteFolderPath) &&
                                                                                                         x.RemoteAlbumName.Equals(ftt.RemoteAlbumName) &&
                                                                                                         x.Checksum.Equals(ftt.Checksum));
                    if (alreadyExist != null)
                    {
                        files.RemoveAt(i);
                    }
                }
                if (files.Count > 0)
                {
                    // The second argument runs the insert in one transaction, and the returned
                    // count covers only the files that were not duplicates.
                    return await LorvevoCommonDatabase.Database.InsertAllAsync(files, true);
                }
                return 0;
            }
            finally
            {
                locker.Release();
            }
        }

        // Get user preferences (if they don't exist, default ones are returned)
        public async Task<UserPreferences> GetDesktopUserPreferences(string userEmail, string separatorPath, string downloadsBasePath)
        {
            await locker.WaitAsync();
            UserPreferences res = null;
            try
            {
                // Looks up the preferences row by exact email match and returns the first one
                // found.
                res = await LorvevoCommonDatabase.Database.Table<UserPreferences>().Where(u => u.UserEmail.Equals(userEmail)).FirstOrDefaultAsync();
            }
            finally
            {
                locker.Release();
            }
            // Defaults are built after the lock is released and are not saved, so each call
            // returns a fresh object until preferences are stored elsewhere.
            if (res == null)
            {
                res = new UserPreferences(userEmail, separatorPath, true);
                res.SyncModeOn = true;
                // The destination is plain concatenation with no separator added, for example "/"
                // + "HOST" gives "/HOST", so separatorPath must carry its own trailing separator.
                res.DefaultDestination = separatorPath + Environment.MachineName;
                res.DefaultDownload = downloadsBasePath;
            }
            return res;
        }
        
        public async Task<List<ExplorerUploadRequests>> GetAndDeleteExplorerUploadRequests()
        {
            await locker.WaitAsync();
            List<ExplorerUploadRequests> ret;
            try
            {
                // Reading and clearing happen under one lock, so a request inserted through
                // InsertUploadRequest cannot land between them and be deleted unread.
                ret = await LorvevoCommonDatabase.Database.Table<ExplorerUploadRequests>().ToListAsync();
                await LorvevoCommonDatabase.Database.DeleteAllAsync<ExplorerUploadRequests>();
            }
            finally
            {
                locker.Release();
            }
            return ret;
        }

        public async Task<int> InsertUploadRequest(ExplorerUploadRequests eur)
        {
            await locker.WaitAsync();
            try
            {
                // Goes through the same lock, which is what keeps
                // GetAndDeleteExplorerUploadRequests from losing a request added mid-drain.
                return await LorvevoCommonDatabase.Database.InsertAsync(eur);
            }
            finally
            {
                locker.Release();
            }
        }
    }
}
