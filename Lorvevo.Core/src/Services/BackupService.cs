/*
 * Walks each backup folder of the current user and records its subfolders and image files in a
 * database file kept in the folder's hidden subfolder. New, changed, renamed and moved items
 * become queued jobs. Start runs one pass at a time: it fetches files deleted on the server since
 * the last check, then calls UpdateSyncDatabases, which recurses through UpdateFolderToSync for
 * each folder and afterwards prunes rows whose files or folders are gone, and finally saves the
 * new check date. ExecuteJob later runs those jobs through the REST client, renaming or moving
 * remote folders, albums and files, or adding files to the transfer queue after skipping checksums
 * the server already holds. A change detector on each sync folder restarts Start when a path with
 * an image extension or no extension changes outside the hidden folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using Lorvevo.Database;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Json;
using Lorvevo.Models.Rest;
using Lorvevo.Desktop.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;

namespace Lorvevo.Services
{
    /// <summary>
    /// One instance runs passes, watches folders and executes jobs; the pass and the job methods
    /// share _worker, whose CancellationPending is checked after each await together with the pass
    /// token.
    /// </summary>
    public class BackupService
    {
        #region Constants

        /// <summary>
        /// Name of the hidden folder created inside the sync root and every subfolder. The walk
        /// does not recurse into a child with this exact name, and IsValidPath rejects any watched
        /// path that contains it anywhere, so the service's own writes there do not start another
        /// pass.
        /// </summary>
        public const string HIDDEN_FOLDER = ".lorvevo";
        /// <summary>
        /// Subfolder of the hidden folder that holds the sync database (root only) and the folder
        /// info file (every visited folder); it also appears in the log file path under local
        /// application data.
        /// </summary>
        public const string HIDDEN_SUBFOLDER = "lorvevo_transfer";
        /// <summary>
        /// Database file name; UpdateSyncDatabases builds its path from the sync root and the
        /// recursive walk passes that same path down, so one file serves a whole sync folder tree.
        /// </summary>
        private const string SYNC_DB_FILENAME = "syncDB.db3";
        /// <summary>
        /// JSON FolderInfo written into each folder at the end of its visit; on the next pass it is
        /// compared with the folder's current name and parent id to recognise renames and moves.
        /// </summary>
        private const string FOLDER_HIDDEN_FILENAME = "folder_info.json";

        /// <summary>
        /// Entries are matched against lower-cased extensions from Path.GetExtension, which include
        /// the leading dot, so they only match when stored in that form.
        /// </summary>
        public static readonly List<string> ImageExtensions = Utils.ImageExtensions;

        #endregion


        #region Fields

        /// <summary>
        /// Recreated by each Start, which cancels the previous source first; its token is passed
        /// through the whole pass.
        /// </summary>
        private CancellationTokenSource _ctsBackup;
        private LorvevoDatabase _db;
        private UserPreferences _userPrefs;
        private LorvevoRestClient _restClient;
        /// <summary>
        /// Worker from the latest Start; the pass and the job methods poll its CancellationPending
        /// alongside the token, and the watcher handler reuses it when it restarts a pass.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// Set by Start from the server's deleted-file list, or null when the list came back empty
        /// or missing.
        /// </summary>
        private List<AlbumFile> _deletedFilesOnServer;
        /// <summary>
        /// Pairs of the id returned by the change detector and the sync folder it watches; entries
        /// are only ever added, and lookups go by sync folder id.
        /// </summary>
        private List<Tuple<object, SyncFolder>> _foldersBeingWatched;
        private FileInfo _logFile;
        private AnalyticsService _analytics;
        private IFileSystemChangesDetector _fileSystemChangesDetector;
        /// <summary>
        /// Guards only the check-and-set of IsSynching, so two concurrent Start calls cannot both
        /// begin a pass.
        /// </summary>
        private readonly object _startLock = new object();

        #endregion


        #region Constructor

        /// <summary>
        /// Stores the dependencies and computes the log file path under local application data;
        /// nothing is opened or watched until Start runs.
        /// </summary>
        public BackupService(
            LorvevoDatabase db,
            LorvevoRestClient restClient,
            UserPreferences userPrefs, 
            AnalyticsService analytics,
            IFileSystemChangesDetector fileSystemChangesDetector)
        {
            _db = db;
            _restClient = restClient;
            _userPrefs = userPrefs;
            _analytics = analytics;
            _fileSystemChangesDetector = fileSystemChangesDetector;

            var lorvevoDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logFilePath = Path.Combine(lorvevoDir, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, "lorvevo_log.txt");
            _logFile = new FileInfo(logFilePath);

            _foldersBeingWatched = new List<Tuple<object, SyncFolder>>();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Folder whose tree is being walked; set per folder in UpdateSyncDatabases and reset to
        /// null when the walk ends, when it fails and in Start's finally block.
        /// </summary>
        public SyncFolder CurrentSyncingFolder { get; private set; }
        /// <summary>
        /// True from the moment a Start call wins the lock until that call's finally block; while
        /// true, further Start calls return at once, including those fired by the watcher.
        /// </summary>
        public bool IsSynching { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised with the folder about to be walked, and with null once no folder is being walked
        /// any more.
        /// </summary>
        public event EventHandler<SyncFolder> SyncingFolderChanged;

        #endregion

        #region Public methods

        /// <summary>
        /// Runs one synchronisation pass; the task completes when the pass ends, is cancelled or
        /// fails, and errors are logged rather than thrown. A call made while a pass runs returns
        /// before the try block, so its finally does not reset the running pass's state.
        /// </summary>
        public async Task Start(BackgroundWorker worker)
        {
            lock (_startLock)
            {
                if (IsSynching)
                {
                    return;
                }
                IsSynching = true;
            }

            try
            {
                LogSync("Starting synchronisation!");
                _worker = worker;

                // Cancelling the old source stops any pass still holding the old token; the new
                // source starts uncancelled for this pass.
                _ctsBackup?.Cancel();
                _ctsBackup = new CancellationTokenSource();
                var ct = _ctsBackup.Token;

                LogSync("Getting last sync date");
                LogSync($"UserPrefs: {_userPrefs != null} | Last Date: {_userPrefs.LastDeletedFilesCheckDate}");
                var lastDeletedFilesCheckDate = _userPrefs.LastDeletedFilesCheckDate;

                LogSync("Getting deleted files from server");
                // The stored date is only trusted past 1970; a date in or before that year, such
                // as a default one, skips the server request and leaves the deleted-files field as
                // it was.
                if (lastDeletedFilesCheckDate.Year > 1970)
                {
                    var deletedFilesResult = await _restClient.GetDeletedFilesFrom(ct, lastDeletedFilesCheckDate);
                    LogSync("Getting deleted files finished");
                    // Every await in a pass is followed by this same test of token and worker;
                    // returning here still runs the finally block, so IsSynching and the current
                    // folder are reset.
                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                    {
                        return;
                    }

                    // The null-conditional chain yields null for a missing result or list, and a
                    // null compared with 0 is false, so the else branch covers both a failed and
                    // an empty answer.
                    if (deletedFilesResult?.Result?.List?.Count > 0)
                    {
                        _deletedFilesOnServer = deletedFilesResult.Result.List;
                        LogSync($"Got {_deletedFilesOnServer.Count} deleted files from server");
                    }
                    else
                    {
                        _deletedFilesOnServer = null;
                    }
                }

                // Taken after the deleted-files request and before the walk; it becomes the next
                // check date only when the walk returns without cancellation or error.
                var deletedFilesRequestTimeStamp = DateTime.UtcNow;

                await UpdateSyncDatabases(ct);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // Reached only after a full, uncancelled walk; an exception from
                // UpdateSyncDatabases jumps to the catch and the old date stays, so the same
                // period is requested again next time.
                _userPrefs.LastDeletedFilesCheckDate = deletedFilesRequestTimeStamp;
                // The save is not awaited; the preference object is already updated in memory.
                _db.SaveUserPreferences(_userPrefs).SafeFireAndForget();

                // Sent with a null path once the pass is done, unlike the per-file messages
                // elsewhere that carry a full file path.
                WeakReferenceMessenger.Default.Send(new RefreshIconOverlayMessage(null));
            }
            catch (Exception e)
            {
                // Errors end the pass here and are not rethrown, so callers that fire and forget
                // Start see no failure.
                _analytics.LogException($"{nameof(BackupService)}.{nameof(Start)}", e);
                LogSync("Error in main BackupService");
            }
            finally
            {
                // Cleared without the lock; a new Start can begin as soon as this line runs.
                IsSynching = false;
                CurrentSyncingFolder = null;
                SyncingFolderChanged?.Invoke(this, null);
            }
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Writes to debug output only; Debug.WriteLine has effect only in builds that define
        /// DEBUG.
        /// </summary>
        private void LogSync(string text)
        {
            Debug.WriteLine(text);
        }


        #region Sync methods

        /// <summary>
        /// Walks every sync folder of the user in two stages. First each folder with sync on is
        /// checked, given its hidden folders and watcher, and walked recursively by
        /// UpdateFolderToSync, which fills two lists of (row id, database path) for rows whose
        /// folder or file was missing. Then those rows are removed together with their queued
        /// transfers. Removal waits for the whole walk because the walk can repoint a row to a new
        /// path when it finds the item moved or renamed, so each row is read again and its path
        /// rechecked before deletion.
        /// </summary>
        private async Task UpdateSyncDatabases(CancellationToken ct)
        {
            try
            {
                LogSync("Getting folders to sync");
                List<SyncFolder> syncFolders = await _db.GetSyncFolders(_userPrefs.UserEmail);
                // OrderByDescending on a bool puts folders with NewlyAdded true first, so folders
                // the user just added are walked before the others.
                syncFolders = syncFolders.OrderByDescending(x => x.NewlyAdded).ToList();

                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // Removing zombie transfers from FileToTransfer table
                await _db.DeleteZombieTransfers(_userPrefs.UserEmail);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                var foldersToRemove = new List<Tuple<int, string>>();
                var filesToRemove = new List<Tuple<int, string>>();
                foreach (var syncFolder in syncFolders)
                {
                    // Every folder, with sync on or off, has the flag cleared and saved before it
                    // is considered, so the ordering above favours a folder for one pass only.
                    syncFolder.NewlyAdded = false;
                    await _db.SaveSyncFolder(syncFolder);

                    if (syncFolder.SyncOn)
                    {
                        LogSync($"Synching '{syncFolder.Name}' folder");
                    
                        // LocalId serves as the folder's absolute path throughout the walk.
                        var syncDirInfo = new DirectoryInfo(syncFolder.LocalId);
                        // A missing folder may have been renamed next to its old location;
                        // CheckRenamedSyncFolder looks for it and, on a match, has already changed
                        // LocalId, Name and Destination on this object, so the steps below use the
                        // new path.
                        if (!syncDirInfo.Exists)
                        {
                            var folderRenamed = await CheckRenamedSyncFolder(syncFolder);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            if (!folderRenamed)
                            {
                                LogSync($"Folder '{syncFolder.Name}' no longer exists");
                                continue;
                            }
                        }

                        LogSync($"Checking database for '{syncFolder.Name}' folder");
                        var cachePath = Path.Combine(syncFolder.LocalId, HIDDEN_FOLDER);
                        var cacheDirInfo = new DirectoryInfo(cachePath);
                        // If the hidden folder cannot be created the whole sync folder is skipped
                        // for this pass, before any watcher is started for it.
                        try
                        {
                            if (!cacheDirInfo.Exists)
                            {
                                cacheDirInfo.Create();
                                // Assigning Attributes replaces all flags, so Directory is given
                                // along with Hidden.
                                cacheDirInfo.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Started once the hidden folder exists; changes inside it are ignored by
                        // IsValidPath anyway.
                        StartWatchingFolder(syncFolder);

                        cachePath = Path.Combine(cachePath, HIDDEN_SUBFOLDER);
                        cacheDirInfo = new DirectoryInfo(cachePath);

                        if (!cacheDirInfo.Exists)
                        {
                            cacheDirInfo.Create();
                        }

                        CurrentSyncingFolder = syncFolder;
                        SyncingFolderChanged?.Invoke(this, syncFolder);

                        var syncDbPath = Path.Combine(syncFolder.LocalId, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, SYNC_DB_FILENAME);
                        // Top-level call: parent id -1, an empty relative path and level 0. The
                        // relative path grows by the separator and the child name per level, for
                        // example '<-|#|->Trips' for a child and '<-|#|->Trips<-|#|->Rome' for a
                        // grandchild.
                        await UpdateFolderToSync(syncDbPath, -1, syncFolder, syncFolder.LocalId, string.Empty, syncFolder.Name, 0, foldersToRemove, filesToRemove, ct);
                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                        {
                            return;
                        }
                    }
                }


                CurrentSyncingFolder = null;
                SyncingFolderChanged?.Invoke(this, null);

                // One SyncDatabase is reused across consecutive entries with the same path. The
                // lists were filled in walk order, so entries from one sync folder sit together;
                // for example (5, A), (7, A), (3, B) opens A once, closes it, then opens B, and
                // the finally block closes the last one.
                SyncDatabase db = null;
                try
                {
                    foreach (var tuple in foldersToRemove)
                    {
                        var ftsId = tuple.Item1;
                        var dbPath = tuple.Item2;

                        if (db == null || !db.DbPath.Equals(dbPath))
                        {
                            if (db != null)
                            {
                                await db.Close();
                            }
                            db = new SyncDatabase(dbPath);
                        }

                        FolderToSync fts = await db.GetFolderToSync(ftsId);
                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                        {
                            return;
                        }

                        // The path comes from the row just read, not from the walk's snapshot,
                        // since the walk may have moved the row to a directory that exists.
                        if (!Directory.Exists(fts.LocalFolderPath))
                        {
                            // Queued transfers for the folder's files are removed before the
                            // folder rows, so the queue keeps no entries pointing at rows that are
                            // about to go.
                            List<FileToTransfer> transfers = await _db.GetFolderFilesFromTransferQueue(ftsId, fts.SyncFolderId, _userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            if (transfers != null && transfers.Count > 0)
                            {
                                foreach (FileToTransfer fileToTransfer in transfers)
                                {
                                    await _db.RemoveFileToTransfer(fileToTransfer.Id);
                                }

                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                // One queue-updated message per folder that had transfers.
                                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                            }

                            // The folder row goes first, then the file rows that belong to it by
                            // id and user.
                            await db.RemoveFolderToSync(fts);
                            await db.RemoveFilesFromFolderToSync(fts.Id, _userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }
                        }
                    }

                    // Tracks whether any file row was actually deleted; RemoveFileToSync returns a
                    // count, and a single message is sent after the loop instead of one per file.
                    var removedFiles = false;
                    foreach (var tuple in filesToRemove)
                    {
                        var ftsId = tuple.Item1;
                        var dbPath = tuple.Item2;

                        if (db == null || !db.DbPath.Equals(dbPath))
                        {
                            if (db != null)
                            {
                                await db.Close();
                            }
                            db = new SyncDatabase(dbPath);
                        }

                        FileToSync fts = await db.GetFileToSync(ftsId);
                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                        {
                            return;
                        }

                        var ftsFilePath = Path.Combine(fts.FolderPath, fts.FileName);
                        // As with folders, the path is taken from the freshly read row, so a file
                        // the walk found under a new name or in another folder is kept.
                        if (!File.Exists(ftsFilePath))
                        {
                            FileToTransfer transfer = await _db.GetFileFromTransferQueue(ftsId, fts.SyncFolderId, _userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            if (transfer != null)
                            {
                                await _db.RemoveFileToTransfer(transfer.Id);
                            }

                            var removeFileToSyncResult = await db.RemoveFileToSync(fts);
                            removedFiles |= (removeFileToSyncResult > 0);

                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }
                        }
                    }

                    if (removedFiles)
                    {
                        WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    }
                }
                finally
                {
                    if (db != null)
                    {
                        await db.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends the whole pass and is passed on, so Start keeps the older
                // deleted-files check date; the current-folder state is cleared here because
                // Start's finally block runs only later.
                _analytics.LogException($"{nameof(BackupService)}.UpdateSyncDatabase", e);
                CurrentSyncingFolder = null;
                SyncingFolderChanged?.Invoke(this, null);
                throw;
            }
        }


        #region Watcher methods
        /// <summary>
        /// At most one watcher is started per sync folder id for the lifetime of this service; the
        /// change handler is attached only once, however many watchers there are.
        /// </summary>
        private void StartWatchingFolder(SyncFolder syncFolder)
        {
            // Lookup goes by sync folder id, not path, so after CheckRenamedSyncFolder changes
            // LocalId no watcher is started for the new path during this service's life.
            var watchedFolder = _foldersBeingWatched.FirstOrDefault(x => x.Item2.Id == syncFolder.Id);
            if(watchedFolder == null)
            {
                var watcherId = _fileSystemChangesDetector.StartDetectingForFolder(syncFolder.LocalId);
                _fileSystemChangesDetector.ChangesDetected -= FileSystemChangesDetector_ChangesDetected;
                _fileSystemChangesDetector.ChangesDetected += FileSystemChangesDetector_ChangesDetected;
                _foldersBeingWatched.Add(new Tuple<object, SyncFolder>(watcherId, syncFolder));
            }
        }

        /// <summary>
        /// Called by the detector with a changed path; an accepted path starts a new pass on the
        /// thread pool. If a pass is already running, Start returns at once, so changes seen during
        /// a pass do not queue a second one.
        /// </summary>
        private void FileSystemChangesDetector_ChangesDetected(object sender, string folderPath)
        {
            if (!IsValidPath(folderPath))
            {
                return;
            }

            Console.WriteLine("Watcher detected changes: " + folderPath);

            Task.Run(() =>
                   {
                       Start(_worker).SafeFireAndForget();
                   }).SafeFireAndForget();
        }

        private bool IsValidPath(string fullPath)
        {
            // Substring test: any path containing the hidden folder name, at any depth, is
            // rejected, which keeps the service's own database and info-file writes from
            // restarting sync.
            if (fullPath.Contains(HIDDEN_FOLDER))
            {
                return false;
            }

            // Accepted when the lower-cased extension is in ImageExtensions, or when there is no
            // extension at all, which covers directory paths; for example 'a.TXT' gives '.txt' and
            // is rejected unless the list holds it.
            if (ImageExtensions.Contains(Path.GetExtension(fullPath).ToLowerInvariant()) ||
                string.IsNullOrEmpty(Path.GetExtension(fullPath)))
            {
                return true;
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Looks among the siblings of a missing sync root for a directory whose folder info file
        /// names this sync folder with its old name and id. On a match it points the sync folder
        /// and its root database row at the sibling and queues a RenameFolder job, returning true.
        /// The result stays false when no sibling matches or the update fails, because errors for
        /// each sibling are logged and the scan goes on.
        /// </summary>
        private async Task<bool> CheckRenamedSyncFolder(SyncFolder syncFolder)
        {
            var renamed = false;

            var di = new DirectoryInfo(syncFolder.LocalId);
            // Without an existing parent there are no siblings to search.
            if (di?.Parent == null || !di.Parent.Exists)
            {
                return false;
            }

            var parentDirs = di.Parent.GetDirectories();
            if (parentDirs != null && parentDirs.Length > 0)
            {
                foreach (var sibling in parentDirs)
                {
                    var fi = new FileInfo(Path.Combine(sibling.FullName, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, FOLDER_HIDDEN_FILENAME));
                    if (fi.Exists)
                    {
                        var infoFromFile = File.ReadAllText(fi.FullName);
                        try
                        {
                            var folderInfo = JsonConvert.DeserializeObject<FolderInfo>(infoFromFile);
                            // Both the stored name and the sync folder id must match; a root's
                            // info file holds the name the folder had when it was last walked.
                            if (folderInfo != null && folderInfo.Name.Equals(syncFolder.Name) && folderInfo.SyncFolderId == syncFolder.Id)
                            {
                                try
                                {
                                    // The file is removed before the walk reaches the new path;
                                    // otherwise UpdateFolderToSync would read the old name from it
                                    // and take its in-place rename branch for the same folder,
                                    // queuing a second rename job.
                                    File.Delete(Path.Combine(sibling.FullName, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, FOLDER_HIDDEN_FILENAME));
                                }
                                catch (Exception)
                                {
                                    LogSync("Failed to delete Folder Info file in root folder to sync");
                                }

                                var previousSyncFolderPath = syncFolder.LocalId;
                                var previousName = syncFolder.Name;
                                syncFolder.Name = sibling.Name;
                                syncFolder.LocalId = sibling.FullName;
                                // Replace changes every occurrence of the old name in the
                                // destination, for example 'Backup<-|#|->Trips' with old 'Trips'
                                // and new 'Holidays' becomes 'Backup<-|#|->Holidays'.
                                syncFolder.Destination = syncFolder.Destination.Replace(previousName, sibling.Name);
                                await _db.SaveSyncFolder(syncFolder);
                                WeakReferenceMessenger.Default.Send(new RefreshSyncFoldersMessage());

                                var syncDBPath = Path.Combine(sibling.FullName, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, SYNC_DB_FILENAME);
                                // The database is opened at the new location because it moved with
                                // the directory; the row is found by sync folder id, previous path
                                // and user.
                                SyncDatabase syncDB = new SyncDatabase(syncDBPath);
                                try
                                {
                                    FolderToSync folderToSync = await syncDB.GetFolderToSync(syncFolder.Id, previousSyncFolderPath, _userPrefs.UserEmail);
                                    folderToSync.LocalFolderPath = syncFolder.LocalId;
                                    folderToSync.FolderName = sibling.Name;
                                    await syncDB.UpdateFolderToSync(folderToSync);


                                    // Set only after the row update succeeds; if it throws, the
                                    // per-sibling catch logs it and the result stays false.
                                    renamed = true;

                                    var jobParams = new JobRenameFolderParams
                                    {
                                        NewName = sibling.Name,
                                        OldName = previousName,
                                        RemoteFolderId = folderToSync.RemoteFolderId,
                                        RemoteAlbumId = folderToSync.RemoteAlbumId
                                    };

                                    string updatedJobParams = JsonConvert.SerializeObject(jobParams);
                                    Job renameJob = new Job
                                    {
                                        Type = (int)JobType.RenameFolder,
                                        Priority = (int)JobPriority.Normal,
                                        CreatedDate = DateTime.UtcNow,
                                        User = _userPrefs.UserEmail,
                                        Params = updatedJobParams,
                                        SyncFolderId = syncFolder.Id
                                    };

                                    // Not awaited; the local rename already holds whether or not
                                    // the job is saved yet.
                                    _db.CreateJob(renameJob).SafeFireAndForget();
                                }
                                finally
                                {
                                    await syncDB?.Close();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            LogSync("Failed to check renamed folder");
                        }
                    }
                }
            }

            return renamed;
        }

        #endregion


        #region Jobs methods

        /// <summary>
        /// Renames the remote folder, and its album when the album still carries the old label. OK
        /// and BadRequest from the folder update both count as done and return true; an empty
        /// folder id, any other status or an exception returns false.
        /// </summary>
        public async Task<bool> ExecuteRenameFolderJob(Job job)
        {
            try
            {
                var pars = JsonConvert.DeserializeObject<JobRenameFolderParams>(job.Params);
                if (!string.IsNullOrEmpty(pars?.RemoteFolderId))
                {
                    var folderUpdate = new FolderUpdate { Label = pars.NewName };
                    // A default token can never be cancelled, so these calls run until the client
                    // returns.
                    CancellationToken ct = new CancellationToken();
                    var updateResult = await _restClient.UpdateFolder(pars.RemoteFolderId, folderUpdate, ct);

                    if (updateResult.StatusCode == System.Net.HttpStatusCode.OK || updateResult.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        if (!string.IsNullOrEmpty(pars.RemoteAlbumId))
                        {
                            var albumResult = await _restClient.GetAlbumStats(pars.RemoteAlbumId, ct);
                            if (albumResult.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                // The album is relabelled only if its current label equals the old
                                // name, so a label already changed on the server is left alone;
                                // date and sorting values are copied from the fetched stats into
                                // the update.
                                if (albumResult.Result?.Label.Equals(pars.OldName) ?? false)
                                {
                                    var albumUpdate = new AlbumUpdate
                                    {
                                        Label = pars.NewName,
                                        Date = albumResult.Result.Date,
                                        SortingKey = albumResult.Result.SortingKey,
                                        SortingType = albumResult.Result.SortingType
                                    };
                                    await _restClient.UpdateAlbum(pars.RemoteAlbumId, albumUpdate, ct);
                                }
                            }
                        }

                        _analytics?.LogEvent("BackupRenamedFolder");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _analytics.LogException(nameof(ExecuteRenameFolderJob), e);
                LogSync("Failed to Rename folder");
            }

            return false;
        }

        /// <summary>
        /// Moves an uploaded file on the server by copying it into an album named after its new
        /// folder, then deleting the original from the old album. The destination folder path and
        /// album are created when missing; a null id from either ends the job with false. The
        /// folder database row then gets the new ids, or is marked failed when the copy did not
        /// return Created with a result, and the method returns true in both cases; an empty remote
        /// file id returns false.
        /// </summary>
        public async Task<bool> ExecuteMoveFileJob(Job job)
        {
            try
            {
                var pars = JsonConvert.DeserializeObject<JobMoveFileParams>(job.Params);
                CancellationToken ct = new CancellationToken();
                var folderId = await CreateFolderIfNotExist(pars.NewFolderDestination, ct);
                // With a default token the cancellation test never fires; only a null folder id
                // stops here.
                if (ct.IsCancellationRequested || folderId == null)
                {
                    return false;
                }

                var albumId = await CreateAlbumIfNotExist(folderId, pars.NewFolderName, ct);
                if (ct.IsCancellationRequested || albumId == null)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(pars.RemoteFileId))
                {
                    var copyToAlbumResp = await _restClient.CopyFileToAlbum(pars.FileName, pars.RemoteFileId, pars.RemoteAlbumId, albumId, ct);

                    SyncDatabase syncDB = new SyncDatabase(pars.DatabasePath);
                    try
                    {
                        var movedFileToSync = await syncDB.GetFileToSync(pars.FileToSyncId);

                        // The original is deleted only after a successful copy, so a failed copy
                        // leaves the file where it was on the server.
                        if (copyToAlbumResp.StatusCode == HttpStatusCode.Created && copyToAlbumResp.Result != null)
                        {
                            await _restClient.DeleteFile(pars.RemoteAlbumId, pars.RemoteFileId, ct);
                            movedFileToSync.RemoteAlbumId = albumId;
                            movedFileToSync.RemoteFileId = copyToAlbumResp.Result.Fileid;
                            _analytics?.LogEvent("BackupMovedFile");
                        }
                        else
                        {
                            movedFileToSync.Status = (int)FileToSyncStatus.FailedToBeJoomed; // Failed status
                        }

                        await syncDB.UpdateFileToSync(movedFileToSync);
                    }
                    finally
                    {
                        await syncDB?.Close();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                _analytics.LogException(nameof(ExecuteMoveFileJob), e);
                LogSync("Failed to Rename folder");
            }

            return false;
        }

        /// <summary>
        /// Renames a remote file by id within its album; as with folder renames, OK and BadRequest
        /// both return true, and an empty remote file id returns false without a request.
        /// </summary>
        public async Task<bool> ExecuteRenameFileJob(Job job)
        {
            try
            {
                var pars = JsonConvert.DeserializeObject<JobRenameFileParams>(job.Params);
                if (!string.IsNullOrEmpty(pars.RemoteFileId))
                {
                    CancellationToken ct = new CancellationToken();
                    var fileUpdate = new FileUpdate { Name = pars.NewName };
                    var updateResult = await _restClient.UpdateFile(pars.RemoteFileId, pars.RemoteAlbumId, fileUpdate, ct);

                    if (updateResult.StatusCode == System.Net.HttpStatusCode.OK || updateResult.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        _analytics?.LogEvent("BackupRenamedFile");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _analytics.LogException(nameof(ExecuteRenameFileJob), e);
                LogSync("Failed to Rename folder");
            }

            return false;
        }

        /// <summary>
        /// Moves a remote folder inside the destination path, which is created segment by segment
        /// when missing; the label is sent along with the reference id and the move mode. Only an
        /// OK answer returns true.
        /// </summary>
        public async Task<bool> ExecuteMoveFolderJob(Job job)
        {
            try
            {
                var pars = JsonConvert.DeserializeObject<JobMoveFolderParams>(job.Params);
                if (!string.IsNullOrEmpty(pars.RemoteFolderId))
                {
                    CancellationToken ct = new CancellationToken();
                    var destinationId = await CreateFolderIfNotExist(pars.DestinationFolder, ct);

                    if (!string.IsNullOrEmpty(destinationId))
                    {
                        var folderUpdate = new FolderUpdate
                        {
                            Label = pars.FolderName, 
                            ReferenceId = destinationId,
                            Move = "inside"
                        };
                        var updateResult = await _restClient.UpdateFolder(pars.RemoteFolderId, folderUpdate, ct);
                        if (updateResult.StatusCode == HttpStatusCode.OK)
                        {
                            _analytics?.LogEvent("BackupMovedFolder");
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _analytics.LogException(nameof(ExecuteMoveFolderJob), e);
                LogSync("Failed to Rename folder");
            }

            return false;
        }


        /// <summary>
        /// Finds an album with exactly the given label among the folder's albums, or creates it.
        /// Returns its id, or null on cancellation, a non-OK list answer, a missing list or a
        /// failed create. With several albums of the same label, the first in the list is used.
        /// </summary>
        internal async Task<string> CreateAlbumIfNotExist(string folderId, string albumName, CancellationToken ct)
        {
            var listResult = await _restClient.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Ascending, ct);
            if (ct.IsCancellationRequested)
            {
                return null;
            }

            if (listResult.StatusCode != HttpStatusCode.OK || listResult.Result?.List == null)
            {
                return null;
            }

            var albumId = "";
            AlbumDetail albumDetail = listResult.Result.List.FirstOrDefault(x => x.Label.Equals(albumName));
            if (albumDetail != null)
            {
                albumId = albumDetail.Albumid;
            }
            else
            {
                // Create album
                var createAlbumResp = await _restClient.CreateAlbum(albumName, folderId, ct);
                if (ct.IsCancellationRequested)
                {
                    return null;
                }
                if (createAlbumResp.StatusCode != HttpStatusCode.Created || createAlbumResp.Result == null)
                {
                    return null;
                }

                albumId = createAlbumResp.Result.Albumid;
            }
            
            return albumId;
        }

        /// <summary>
        /// Resolves a separator-joined path one segment at a time, listing the children of the
        /// previous segment's folder and creating any missing segment, beginning with an empty
        /// parent id. For 'Backup&lt;-|#|-&gt;Trips', 'Backup' is looked up under the empty id,
        /// then 'Trips' under Backup's id. Returns the last id, null on any failure, or the empty
        /// string for a path with no segments.
        /// </summary>
        internal async Task<string> CreateFolderIfNotExist(string folderPath, CancellationToken ct)
        {
            var folders = folderPath.Split(new string[] { "<-|#|->" }, StringSplitOptions.RemoveEmptyEntries);
            var folderId = "";

            foreach(var folder in folders)
            {
                var listResult = await _restClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Ascending, ct);
                if (ct.IsCancellationRequested)
                {
                    return null;
                }

                if (listResult.StatusCode != HttpStatusCode.OK || listResult.Result?.List == null)
                {
                    return null;
                }

                var folderDetail = listResult.Result.List.FirstOrDefault(x => x.Label.Equals(folder));
                if (folderDetail == null)
                {
                    // Creation is tried at most three times with a one-second pause after each
                    // failure; three failures end the whole resolution with null.
                    int numTries = 0;
                    bool success = false;
                    while(!success && numTries < 3)
                    {
                        var createFolderResp = await _restClient.CreateFolder(folder, folderId, ct);
                        if (ct.IsCancellationRequested)
                        {
                            return null;
                        }

                        if (createFolderResp.StatusCode != HttpStatusCode.Created || createFolderResp.Result == null)
                        {
                            numTries++;
                            await Task.Delay(1000);
                        }
                        else
                        {
                            folderId = createFolderResp.Result.FolderId;
                            success = true;
                        }
                    }
                    
                    if(!success)
                    {
                        return null;
                    }
                }
                else
                {
                    folderId = folderDetail.FolderId;
                }
            }

            return folderId;
        }

        /// <summary>
        /// Turns an Upload job into queued transfers. It looks up, without creating, the
        /// destination folder and album; when the album exists it asks the server which of the
        /// job's checksums are already uploaded, marks those files as uploaded in the folder
        /// database and skips them. The other files go into one transfer task created on demand.
        /// Returns true whenever the loop completes, even if nothing was added, and false on
        /// cancellation or an exception.
        /// </summary>
        public async Task<bool> ExecuteAddTransfersJob(Job job)
        {
            try
            {
                var jobParams = JsonConvert.DeserializeObject<JobAddTransfersParams>(job.Params);
                LogSync($"Executing transfers job for '{jobParams.DestinationFolder}' destination");

                CancellationTokenSource ctsServer = new CancellationTokenSource();
                CancellationToken ct = ctsServer.Token;
                LogSync($"Gettings already existing files in server on '{jobParams.DestinationFolder}' destination");
                string folderId = await GetFolderId(jobParams.DestinationFolder, ct);
                string albumId = await GetAlbumId(jobParams.DestinationFolder, jobParams.DestinationAlbum, ct);
                List<Checksum> uploadedChecksums = null;
                if (!string.IsNullOrEmpty(albumId))
                {
                    // With AvoidRepeatedFiles on, null is passed in place of the album id, so the
                    // lookup is not tied to this album.
                    var getFilesResult = await _restClient.GetUploadedFiles(jobParams.FilesToTransfer.Select(x => x.Checksum).ToList(), _userPrefs.AvoidRepeatedFiles ? null : albumId, ct);
                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                    {
                        return false;
                    }

                    if (getFilesResult.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        if (getFilesResult?.Result?.List != null && getFilesResult.Result.List.Count > 0)
                        {
                            LogSync($"Got '{getFilesResult.Result.List.Count}' already uploaded files");
                            // Keeps one checksum per distinct string, the first returned, so
                            // repeated server entries do not matter for the lookups below.
                            uploadedChecksums = getFilesResult.Result.List.GroupBy(x => x.Checksum.ChecksumStr).Select(g => g.First()).Select(x => x.Checksum).ToList();
                        }
                    }
                }

                var transferTaskId = -1;
                var countAddedTransfers = 0;
                foreach (FileToSync file in jobParams.FilesToTransfer)
                {
                    if (uploadedChecksums != null)
                    {
                        var checksum = uploadedChecksums.FirstOrDefault(x => x.ChecksumStr.Equals(file.Checksum));
                        if (checksum != null)
                        {
                            // A database is opened and closed per duplicate file; the row is
                            // marked uploaded with the server's file id, the folder's remote ids
                            // are set and its status recomputed.
                            SyncDatabase syncDB = new SyncDatabase(jobParams.DatabasePath);

                            try
                            {
                                LogSync($"Setting '{file.FileName}' as uploaded because it's a duplicate file");
                                file.Status = (int)FileToSyncStatus.SuccessfullyJoomed;
                                file.RemoteFileId = checksum.FileId;
                                file.RemoteAlbumId = albumId;
                                await syncDB.UpdateFileToSync(file);
                                await syncDB.SetFolderToSyncRemoteIds(file.FolderToSyncId, folderId, albumId);
                                await syncDB.UpdateFolderToSyncStatus(file.FolderToSyncId, job.User);
                                WeakReferenceMessenger.Default.Send(new RefreshIconOverlayMessage(Path.Combine(file.FolderPath, file.FileName)));
                            }
                            finally
                            {
                                await syncDB.Close();
                            }

                            continue;
                        }
                    }

                    // The transfer task is created lazily on the first file that needs uploading,
                    // so a job whose files are all duplicates creates none; -1 means not created
                    // yet.
                    if (transferTaskId < 0)
                    {
                        transferTaskId = await _db.AddTransferTask("", jobParams.TransferType, true, job.SyncFolderId, job.User, null, null, null, null);
                    }

                    FileToTransfer ftq = new FileToTransfer
                    {
                        TransferTaskId = transferTaskId,
                        FileToSyncId = file.Id,
                        FolderToSyncId = file.FolderToSyncId,
                        User = job.User,
                        FileName = file.FileName,
                        Checksum = file.Checksum,
                        LocalFolderPath = file.FolderPath,
                        RemoteFolderPath = jobParams.DestinationFolder,
                        RemoteAlbumName = jobParams.DestinationAlbum,
                        RemoteAlbumId = file.RemoteAlbumId,
                        RemoteFileId = null,
                        DatabasePath = jobParams.DatabasePath,
                        CreatedDate = DateTime.UtcNow
                    };

                    LogSync($"Added '{file.FileName}' file to transfer queue");
                    var addFileToTransferResult = await _db.AddFileToTransfer(ftq);
                    // AddFileToTransfer returns a count that is summed, and the messages below are
                    // sent only when the total is above zero.
                    countAddedTransfers += addFileToTransferResult;
                }

                if (countAddedTransfers > 0)
                {
                    _analytics?.LogEvent("BackupAddTransfers", new Dictionary<string, string> { { "NumberOfFiles", countAddedTransfers.ToString() } });
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    WeakReferenceMessenger.Default.Send(new TransfersAddedAutoMessage());
                }

                return true;
            }
            catch (Exception)
            {
                LogSync("Failed adding files to transfers queue");
            }

            return false;
        }

        /// <summary>
        /// Dispatches on the stored type; an unknown type returns false without running anything.
        /// </summary>
        public async Task<bool> ExecuteJob(Job job)
        {
            switch (job.Type)
            {
                case (int) JobType.Upload:
                    return await ExecuteAddTransfersJob(job);

                case (int)JobType.RenameFolder:
                    return await ExecuteRenameFolderJob(job);

                case (int)JobType.MoveFolder:
                    return await ExecuteMoveFolderJob(job);

                case (int)JobType.RenameFile:
                    return await ExecuteRenameFileJob(job);

                case (int)JobType.MoveFile:
                    return await ExecuteMoveFileJob(job);
            }

            return false;
        }

        /// <summary>
        /// Resolves a separator-joined path like CreateFolderIfNotExist but never creates. Null
        /// means cancelled or a failed list request; the empty string means a segment does not
        /// exist on the server, or the path has no segments. For 'Backup&lt;-|#|-&gt;Trips' with no
        /// 'Trips' under Backup, the result is the empty string.
        /// </summary>
        private async Task<string> GetFolderId(string folderPath, CancellationToken ct)
        {
            var allFolders = folderPath.Split(new string[] { "<-|#|->" }, StringSplitOptions.RemoveEmptyEntries);
            var folderId = "";

            foreach (string folder in allFolders)
            {
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return null;
                }

                var getFoldersResult = await _restClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Ascending, ct);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return null;
                }

                if (getFoldersResult.StatusCode != System.Net.HttpStatusCode.OK || getFoldersResult.Result?.List == null)
                {
                    return null;
                }

                var folderDetail = getFoldersResult.Result.List.FirstOrDefault(x => x.Label.Equals(folder));
                if (folderDetail == null)
                {
                    return "";
                }

                folderId = folderDetail.FolderId;
            }

            return folderId;
        }


        /// <summary>
        /// Resolves the folder again through GetFolderId, then searches its albums by exact label.
        /// Null when the folder is missing or a request fails or is cancelled; the empty string
        /// when the folder exists but has no album with that label. Either makes
        /// ExecuteAddTransfersJob skip the duplicate check.
        /// </summary>
        private async Task<string> GetAlbumId(string folderPath, string albumName, CancellationToken ct)
        {
            var folderId = await GetFolderId(folderPath, ct);
            if (string.IsNullOrEmpty(folderId))
            {
                return null;
            }

            var albumId = "";

            if (ct.IsCancellationRequested || _worker.CancellationPending)
            {
                return null;
            }

            var getAlbumsResult = await _restClient.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Ascending, ct);
            if (ct.IsCancellationRequested || _worker.CancellationPending)
            {
                return null;
            }

            if (getAlbumsResult.StatusCode != System.Net.HttpStatusCode.OK || getAlbumsResult.Result?.List == null)
            {
                return null;
            }

            var albumDetail = getAlbumsResult.Result.List.FirstOrDefault(x => x.Label.Equals(albumName));
            if (albumDetail != null)
            {
                albumId = albumDetail.Albumid;
            }

            return albumId;
        }

        /// <summary>
        /// Success stores SuccessfullyJoomed with the transfer's remote ids; failure stores
        /// FailedToBeJoomed and leaves the ids as they were.
        /// </summary>
        public Task TransferFinished(FileToTransfer transfer, Boolean success)
        {
            return UpdateTransferredFileStatus(transfer, (int)(success ? FileToSyncStatus.SuccessfullyJoomed : FileToSyncStatus.FailedToBeJoomed), success);
        }

        /// <summary>
        /// Called when a transfer starts, with sending true, and when it stops before its end, with
        /// false: the file row shows it being sent, or waiting again, and its folders follow.
        /// </summary>
        public Task TransferStarted(FileToTransfer transfer, Boolean sending)
        {
            return UpdateTransferredFileStatus(transfer, (int)(sending ? FileToSyncStatus.CurrentlyJoomeing : FileToSyncStatus.PreparedToBeJoomed), false);
        }

        /// <summary>
        /// Writes the status to the file row, copies the remote file and album ids onto it and onto
        /// the folder row only on success, then recomputes the folder status. When the row is
        /// missing nothing is written to it and no icon refresh is sent, but the folder status is
        /// still recomputed.
        /// </summary>
        private async Task UpdateTransferredFileStatus(FileToTransfer transfer, int status, Boolean success)
        {
            SyncDatabase syncDB = new SyncDatabase(transfer.DatabasePath);
            try
            {
                FileToSync fts = await syncDB.GetFileToSync(transfer.FileToSyncId);
                if (fts != null)
                {
                    fts.Status = status;
                    if (success)
                    {
                        fts.RemoteFileId = transfer.RemoteFileId;
                        fts.RemoteAlbumId = transfer.RemoteAlbumId;
                    }
                    await syncDB.UpdateFileToSync(fts);
                }

                if (success)
                {
                    await syncDB.SetFolderToSyncRemoteIds(transfer.FolderToSyncId, transfer.RemoteFolderId, transfer.RemoteAlbumId);
                }
                await UtilsDesktop.UpdateFolderToSyncStatus(syncDB, transfer.FolderToSyncId, _userPrefs.UserEmail);

                // Closed and nulled before the icon message, so the finally block closes it only
                // when an exception came first.
                await syncDB?.Close();
                syncDB = null;

                if (fts != null)
                {
                    WeakReferenceMessenger.Default.Send(new RefreshIconOverlayMessage(Path.Combine(fts.FolderPath, fts.FileName)));
                }
            }
            finally
            {
                if (syncDB != null)
                {
                    await syncDB.Close();
                }
            }

            LogSync($"File '{transfer.FileName}' status updated");
        }

        /// <summary>
        /// Visits one folder, then its children. It upserts the folder row, uses the info file left
        /// by the previous pass to spot a rename or move, rewrites that file, lists missing files
        /// for removal, checks each image by name and MD5 checksum to recognise renamed, moved, new
        /// and changed files, creates one upload job for the folder, lists missing subfolders for
        /// removal and recurses. Exceptions are logged and end only this branch, so the caller goes
        /// on with the next sibling.
        /// </summary>
        private async Task UpdateFolderToSync(string syncDBPath, int parentId, SyncFolder syncFolder, string folderAbsolutePath, string folderRelativePath, string folderName, int level, List<Tuple<int, string>> foldersToRemove, List<Tuple<int, string>> filesToRemove, CancellationToken ct)
        {
            SyncDatabase syncDB = null;

            try
            {
                LogSync($"Updating '{syncFolder.Name}' folder on DB");

                syncDB = new SyncDatabase(syncDBPath);
                var timestamp = DateTime.UtcNow;

                // Returns the row for this path stamped with this pass's timestamp; a null row
                // ends the visit.
                FolderToSync folderToSync = await syncDB.UpdateFolderToSync(syncFolder.Id, parentId, folderAbsolutePath, folderName, level, timestamp, _userPrefs.UserEmail);
                if (ct.IsCancellationRequested || _worker.CancellationPending || folderToSync == null)
                {
                    return;
                }

                // Only the root keeps the sync database: the path handed to every level is the
                // root's, so a database file found in a subfolder is deleted, and the subfolder
                // gets its own hidden folders for the info file.
                if (level > 0)
                {
                    // Checking hidden sync file
                    try
                    {
                        var syncInfoFi = new FileInfo(Path.Combine(folderAbsolutePath, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, SYNC_DB_FILENAME));
                        if (syncInfoFi.Exists)
                        {
                            syncInfoFi.Delete();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    var cachePath = Path.Combine(folderAbsolutePath, HIDDEN_FOLDER);
                    var cacheDirInfo = new DirectoryInfo(cachePath);
                    if (!cacheDirInfo.Exists)
                    {
                        cacheDirInfo.Create();
                        cacheDirInfo.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                    }

                    cacheDirInfo = new DirectoryInfo(Path.Combine(cachePath, HIDDEN_SUBFOLDER));
                    if (!cacheDirInfo.Exists)
                    {
                        cacheDirInfo.Create();
                    }
                }

                // Checking hidden folder info file
                var folderInfoFileInfo = new FileInfo(Path.Combine(folderAbsolutePath, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, FOLDER_HIDDEN_FILENAME));
                // The file holds the row id, sync folder id, name and parent id written at the end
                // of the previous visit to whichever folder had it then; a moved or copied
                // directory carries it along. Three cases follow in order: same sync folder with a
                // new name, same sync folder with a new parent, and a folder that came from
                // another sync folder.
                if (folderInfoFileInfo.Exists)
                {
                    try
                    {
                        var infoFromFile = File.ReadAllText(folderInfoFileInfo.FullName);
                        var oldFolderInfo = JsonConvert.DeserializeObject<FolderInfo>(infoFromFile);
                        // Same sync folder but a different stored name means this folder was
                        // renamed in place. The row for the old name is kept, because it holds the
                        // remote ids, and the row just created for the new path is dropped. While
                        // the old folder still exists this one is a copy and keeps its own row.
                        if (!oldFolderInfo.Name.Equals(folderName) && oldFolderInfo.SyncFolderId == syncFolder.Id)
                        {
                            var oldFolderToSync = await syncDB.GetFolderToSync(oldFolderInfo.FolderToSyncId);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            // For example, a folder walked as 'Rome' and now named 'Roma': the old
                            // row's path is gone, so the row made this pass is dropped and the old
                            // row takes the new path and name. A rename that only changes letter
                            // case keeps an equal path, which the case-insensitive comparison
                            // accepts.
                            if (oldFolderToSync != null && (!new DirectoryInfo(oldFolderToSync.LocalFolderPath).Exists || oldFolderToSync.LocalFolderPath.Equals(folderAbsolutePath, StringComparison.OrdinalIgnoreCase)))
                            {
                                await syncDB.RemoveFolderToSync(folderToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                folderToSync = oldFolderToSync;
                                var previousName = oldFolderInfo.Name;
                                folderToSync.LocalFolderPath = folderAbsolutePath;
                                folderToSync.FolderName = folderName;
                                await syncDB.UpdateFolderToSync(folderToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                // We update the transfers queue with the local folder path for every files of this oldFolderToSync
                                List<FileToTransfer> transfers = await _db.GetFolderFilesFromTransferQueue(folderToSync.Id, syncFolder.Id, _userPrefs.UserEmail);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                if (transfers != null && transfers.Count > 0)
                                {
                                    foreach (FileToTransfer transfer in transfers)
                                    {
                                        transfer.LocalFolderPath = folderAbsolutePath;
                                        await _db.UpdateFileToTransfer(transfer);
                                    }

                                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                }

                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                // A rename job is queued only when the folder already exists on
                                // the server.
                                if (!string.IsNullOrEmpty(folderToSync.RemoteFolderId))
                                {
                                    var jobParams = new JobRenameFolderParams
                                    {
                                        NewName = folderName,
                                        OldName = previousName,
                                        RemoteFolderId = folderToSync.RemoteFolderId,
                                        RemoteAlbumId = folderToSync.RemoteAlbumId
                                    };

                                    string updatedJobParams = JsonConvert.SerializeObject(jobParams);
                                    Job renameJob = new Job
                                    {
                                        Type = (int)JobType.RenameFolder,
                                        Priority = (int)JobPriority.Normal,
                                        CreatedDate = DateTime.UtcNow,
                                        User = _userPrefs.UserEmail,
                                        Params = updatedJobParams,
                                        SyncFolderId = syncFolder.Id
                                    };

                                    // Fire-and-forget, like the other rename and move jobs queued
                                    // during the walk.
                                    _db.CreateJob(renameJob).SafeFireAndForget();
                                }
                            }
                        }
                        else if (parentId >= 0 && oldFolderInfo.ParentFolderId != parentId && oldFolderInfo.SyncFolderId == syncFolder.Id)
                        {
                            var oldFolderToSync = await syncDB.GetFolderToSync(oldFolderInfo.FolderToSyncId);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }
                            if (oldFolderToSync != null && !new DirectoryInfo(oldFolderToSync.LocalFolderPath).Exists)
                            {
                                await syncDB.RemoveFolderToSync(folderToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }
                                folderToSync = oldFolderToSync;
                                folderToSync.ParentId = parentId;
                                folderToSync.LocalFolderPath = folderAbsolutePath;
                                folderToSync.SyncFolderId = syncFolder.Id;
                                await syncDB.UpdateFolderToSync(folderToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                // We update the transfers queue with the local folder path for every files of this oldFolderToSync
                                List<FileToTransfer> transfers = await _db.GetFolderFilesFromTransferQueue(folderToSync.Id, oldFolderInfo.SyncFolderId, _userPrefs.UserEmail);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }
                                if (transfers != null && transfers.Count > 0)
                                {
                                    foreach (FileToTransfer transfer in transfers)
                                    {
                                        transfer.LocalFolderPath = folderAbsolutePath;
                                        await _db.UpdateFileToTransfer(transfer);
                                    }

                                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                }

                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                // Moving folder
                                CreateMovedFolderJob(folderToSync.RemoteFolderId, folderRelativePath, folderName, syncFolder);
                            }
                        }
                        else if (parentId >= 0 && oldFolderInfo.SyncFolderId != syncFolder.Id)
                        {
                            List<SyncFolder> folders = await _db.GetSyncFolders(_userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }
                            SyncFolder containerFolder = folders?.FirstOrDefault(x => x.Id == oldFolderInfo.SyncFolderId);
                            if (containerFolder != null)
                            {
                                var oldSyncDB = new SyncDatabase(Path.Combine(containerFolder.LocalId, HIDDEN_FOLDER, HIDDEN_SUBFOLDER, SYNC_DB_FILENAME));
                                // Records cancellation so the method returns only after the other
                                // database has been closed.
                                var isCancelled = 0;
                                try
                                {
                                    FolderToSync oldFolderToMove = await oldSyncDB.GetFolderToSync(oldFolderInfo.FolderToSyncId);
                                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                                    {
                                        isCancelled = 1;
                                    }
                                    else if (oldFolderToMove != null && !string.IsNullOrEmpty(oldFolderToMove.RemoteFolderId) && !new DirectoryInfo(oldFolderToMove.LocalFolderPath).Exists)
                                    {
                                        // Moving folder
                                        CreateMovedFolderJob(oldFolderToMove.RemoteFolderId, folderRelativePath, folderName, syncFolder);
                                    }
                                }
                                finally
                                {
                                    await oldSyncDB.Close();
                                }

                                if (isCancelled == 1)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while reading or acting on the info file is logged and the
                        // visit continues with the row it has.
                        LogSync("Failed to check if sub folder was renamed");
                    }
                }

                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // Overwritten on every visit with this pass's row id, name and parent id, which is
                // what the next pass compares against.
                var folderInfo = new FolderInfo { FolderToSyncId = folderToSync.Id, SyncFolderId = syncFolder.Id, UpdatedDate = timestamp, Name = folderName, ParentFolderId = parentId };
                var text = JsonConvert.SerializeObject(folderInfo);
                StreamWriter sw = folderInfoFileInfo.CreateText();
                sw.Write(text);
                sw.Flush();
                sw.Close();
                LogSync($"Created hidden file for '{syncFolder.Name}' folder");

                // Checking files that are no longer in the folder
                LogSync($"Getting files for '{syncFolder.Name}' folder");
                // Rows whose file is gone are only listed here; UpdateSyncDatabases deletes them
                // after the whole walk.
                var filesFromSyncFolder = await syncDB.GetFolderFilesToSync(syncFolder.Id, folderToSync.Id, _userPrefs.UserEmail);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                if (filesFromSyncFolder != null && filesFromSyncFolder.Count > 0)
                {
                    foreach (FileToSync file in filesFromSyncFolder)
                    {
                        if (!File.Exists(Path.Combine(file.FolderPath, file.FileName)))
                        {
                            filesToRemove.Add(new Tuple<int, string>(file.Id, syncDB.DbPath));
                        }
                    }
                }

                var di = new DirectoryInfo(folderAbsolutePath);

                // Checking files
                var filesInfo = di.GetFiles();
                List<FileToSync> filesToUpload = new List<FileToSync>();
                LogSync($"There are {filesInfo.Length} files for '{syncFolder.Name}' folder");
                foreach (FileInfo file in filesInfo)
                {
                    // Files whose lower-cased extension is not in ImageExtensions are neither
                    // recorded nor checksummed.
                    if (!ImageExtensions.Contains(Path.GetExtension(file.Name).ToLowerInvariant()))
                    {
                        LogSync("Skipped non image file");
                        continue;
                    }

                    var fileStream = file.OpenRead();
                    // The checksum is computed for every image on every pass; an empty result
                    // skips the rename and move checks and goes straight to the row upsert below.
                    var checksum = Utils.GetMd5Checksum(fileStream);
                    fileStream.Close();

                    if (!string.IsNullOrEmpty(checksum))
                    {
                        // A row with this name in this folder means the file is known; the rename
                        // and move checks run only when none exists.
                        var oldFileToSync = await syncDB.GetFileToSync(syncFolder.Id, folderToSync.Id, file.Name, _userPrefs.UserEmail);
                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                        {
                            return;
                        }

                        if (oldFileToSync == null)
                        {
                            // Same checksum in this folder under a name whose file is gone means
                            // the file was renamed in place: the row takes the new name, a queued
                            // transfer is renamed too, and a RenameFile job is queued if the file
                            // is already on the server. For example, 'IMG_1.jpg' renamed to
                            // 'Beach.jpg' keeps its row and remote id.
                            oldFileToSync = await syncDB.GetFileToSyncWithChecksum(syncFolder.Id, folderToSync.Id, checksum, _userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            if (oldFileToSync != null && !new FileInfo(Path.Combine(oldFileToSync.FolderPath, oldFileToSync.FileName)).Exists)
                            {
                                oldFileToSync.FileName = file.Name;
                                await syncDB.UpdateFileToSync(oldFileToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                FileToTransfer fileToTransfer = await _db.GetFileFromTransferQueue(oldFileToSync.Id, syncFolder.Id, _userPrefs.UserEmail);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                if (fileToTransfer != null)
                                {
                                    fileToTransfer.FileName = file.Name;
                                    await _db.UpdateFileToTransfer(fileToTransfer);
                                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                                    {
                                        return;
                                    }

                                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                }

                                if (!string.IsNullOrEmpty(oldFileToSync.RemoteFileId))
                                {
                                    var renameFileParams = new JobRenameFileParams
                                    {
                                        NewName = file.Name,
                                        RemoteFileId = oldFileToSync.RemoteFileId,
                                        RemoteAlbumId = oldFileToSync.RemoteAlbumId
                                    };

                                    string updatedRenameFileParams = JsonConvert.SerializeObject(renameFileParams);
                                    Job updateFileJob = new Job
                                    {
                                        Type = (int)JobType.RenameFile,
                                        Priority = (int)JobPriority.Normal,
                                        CreatedDate = DateTime.UtcNow,
                                        User = _userPrefs.UserEmail,
                                        Params = updatedRenameFileParams,
                                        SyncFolderId = syncFolder.Id
                                    };

                                    _db.CreateJob(updateFileJob).SafeFireAndForget();
                                }

                                continue;
                            }
                            else
                            {
                                // Otherwise a row found by sync folder id, name and checksum whose
                                // file is gone means the file moved here from another subfolder;
                                // the row and any queued transfer are repointed to this folder.
                                FileToSync movedFileToSync = await syncDB.GetFileToSync(syncFolder.Id, file.Name, checksum, _userPrefs.UserEmail);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }

                                if (movedFileToSync != null && !new FileInfo(Path.Combine(movedFileToSync.FolderPath, movedFileToSync.FileName)).Exists)
                                {
                                    movedFileToSync.FolderToSyncId = folderToSync.Id;
                                    movedFileToSync.FolderPath = folderAbsolutePath;
                                    await syncDB.UpdateFileToSync(movedFileToSync);
                                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                                    {
                                        return;
                                    }

                                    FileToTransfer transferFile = await _db.GetFileFromTransferQueue(movedFileToSync.Id, syncFolder.Id, _userPrefs.UserEmail);
                                    if (ct.IsCancellationRequested || _worker.CancellationPending)
                                    {
                                        return;
                                    }

                                    if (transferFile != null)
                                    {
                                        transferFile.FolderToSyncId = folderToSync.Id;
                                        transferFile.LocalFolderPath = folderAbsolutePath;
                                        await _db.UpdateFileToTransfer(transferFile);
                                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                                        {
                                            return;
                                        }

                                        WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                    }

                                    // A MoveFile job is queued only for files already uploaded.
                                    // Its destination is the sync destination plus the relative
                                    // path with no extra separator, since the relative path starts
                                    // with one or is empty; the database path and row id let
                                    // ExecuteMoveFileJob update this row later.
                                    if (!string.IsNullOrEmpty(movedFileToSync.RemoteFileId) && movedFileToSync.Status == (int)FileToSyncStatus.SuccessfullyJoomed)
                                    {
                                        var moveFileParams = new JobMoveFileParams
                                        {
                                            NewFolderDestination = syncFolder.Destination + folderRelativePath,
                                            NewFolderName = folderToSync.FolderName,
                                            RemoteFileId = movedFileToSync.RemoteFileId,
                                            RemoteAlbumId = movedFileToSync.RemoteAlbumId,
                                            DatabasePath = syncDB.DbPath,
                                            FileToSyncId = movedFileToSync.Id
                                        };

                                        string updatedMoveFileParams = JsonConvert.SerializeObject(moveFileParams);
                                        Job updateFileJob = new Job
                                        {
                                            Type = (int)JobType.MoveFile,
                                            Priority = (int)JobPriority.Normal,
                                            CreatedDate = DateTime.UtcNow,
                                            User = _userPrefs.UserEmail,
                                            Params = updatedMoveFileParams,
                                            SyncFolderId = syncFolder.Id
                                        };

                                        _db.CreateJob(updateFileJob).SafeFireAndForget();
                                    }

                                    continue;
                                }
                            }
                        }

                        // Creates or refreshes the row for this file with this pass's timestamp.
                        var fileToSync = await syncDB.UpdateFileToSync(syncFolder.Id, folderToSync.Id, folderAbsolutePath, file.Name, timestamp, _userPrefs.UserEmail);
                        if (ct.IsCancellationRequested || _worker.CancellationPending)
                        {
                            return;
                        }

                        // Prepared files are upload candidates while sync is on, and already
                        // uploaded files are rechecked so that an edited file is sent again.
                        if (syncFolder.SyncOn && fileToSync.Status == (int)FileToSyncStatus.PreparedToBeJoomed || fileToSync.Status == (int)FileToSyncStatus.SuccessfullyJoomed)
                        {
                            // Checking if file is already in queue
                            var fileAlreadyEnqueued = await _db.GetFileFromTransferQueue(fileToSync.Id, syncFolder.Id, _userPrefs.UserEmail);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }

                            // A file already in the transfer queue is left there; its checksum is
                            // not updated on this pass.
                            if (fileAlreadyEnqueued != null)
                            {
                                LogSync("File already enqueued");
                                continue;
                            }

                            var fileHasChanged = false;
                            // For example, an uploaded file whose stored checksum differs from the
                            // one just computed is saved with the new checksum and added again; an
                            // unchanged uploaded file is skipped.
                            if (string.IsNullOrEmpty(fileToSync.Checksum) || !fileToSync.Checksum.Equals(checksum))
                            {
                                fileToSync.Checksum = checksum;
                                await syncDB.UpdateFileToSync(fileToSync);
                                if (ct.IsCancellationRequested || _worker.CancellationPending)
                                {
                                    return;
                                }
                                fileHasChanged = true;
                            }

                            if (fileToSync.Status == (int)FileToSyncStatus.PreparedToBeJoomed || fileHasChanged)
                            {
                                filesToUpload.Add(fileToSync);
                            }
                        }
                    }
                }

                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // All uploads of one folder go into a single Upload job, awaited rather than fired
                // and forgotten. The destination appends the relative path after a separator; for
                // the root the relative path is empty, and splitting with RemoveEmptyEntries drops
                // the empty tail.
                if (syncFolder.SyncOn && filesToUpload.Count > 0)
                {
                    LogSync($"Creating transfers job for {filesToUpload.Count} files in '{syncFolder.Name}' folder");
                    var jobParams = new JobAddTransfersParams
                    {
                        FilesToTransfer = filesToUpload,
                        TransferType = TransferType.Upload,
                        DestinationFolder = syncFolder.Destination + "<-|#|->" + folderRelativePath,
                        DestinationAlbum = folderName,
                        DatabasePath = syncDB.DbPath,
                        RemoteFolderId = folderToSync.RemoteFolderId,
                        RemoteAlbumId = folderToSync.RemoteAlbumId,
                        Auto = true
                    };

                    string pars = JsonConvert.SerializeObject(jobParams);
                    Job uploadJob = new Job
                    {
                        Type = (int)JobType.Upload,
                        Priority = (int)JobPriority.Normal,
                        User = _userPrefs.UserEmail,
                        Params = pars,
                        SyncFolderId = syncFolder.Id
                    };

                    await _db.CreateJob(uploadJob);
                }

                // Recomputed after the files are handled, so the folder status reflects their
                // updated rows.
                await UtilsDesktop.UpdateFolderToSyncStatus(syncDB, folderToSync.Id, _userPrefs.UserEmail);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // Checking folders that are no longer in the main folder
                List<FolderToSync> foldersInSyncDB = await syncDB.GetFolderFoldersToSync(syncFolder.Id, folderToSync.Id, _userPrefs.UserEmail);
                if (ct.IsCancellationRequested || _worker.CancellationPending)
                {
                    return;
                }

                // Closed before recursing, since each child visit opens its own SyncDatabase on
                // the same file.
                await syncDB.Close();
                syncDB = null;

                if (foldersInSyncDB != null && foldersInSyncDB.Count > 0)
                {
                    foreach (FolderToSync fts in foldersInSyncDB)
                    {
                        if (!Directory.Exists(fts.LocalFolderPath))
                        {
                            // Listed for UpdateSyncDatabases, which checks again after the walk
                            // before deleting.
                            foldersToRemove.Add(new Tuple<int, string>(fts.Id, syncDBPath));
                        }
                    }

                }

                // All done, going recursively getting files from child folders
                var childFolders = di.GetDirectories();
                if (childFolders.Length > 0)
                {
                    foreach (DirectoryInfo childFolder in childFolders)
                    {
                        // Skips the hidden folder by exact name; each child visit gets this
                        // folder's row id as parent, the relative path extended by the separator
                        // and its name, and the next level.
                        if (!childFolder.Name.Equals(HIDDEN_FOLDER))
                        {
                            await UpdateFolderToSync(syncDBPath, folderToSync.Id, syncFolder, childFolder.FullName, folderRelativePath + "<-|#|->" + childFolder.Name, childFolder.Name, level + 1, foldersToRemove, filesToRemove, ct);
                            if (ct.IsCancellationRequested || _worker.CancellationPending)
                            {
                                return;
                            }
                        }
                    }
                }

                return;
            }
            catch (Exception e)
            {
                // Swallowed after logging; the finally block still closes the database if it is
                // open.
                LogSync($"Exception '{e}'");
                return;
            }
            finally
            {
                if (syncDB != null)
                {
                    await syncDB.Close();
                }
            }
        }
        
        /// <summary>
        /// Builds a MoveFolder job whose destination is the parent of the folder's relative path.
        /// For '&lt;-|#|-&gt;Trips&lt;-|#|-&gt;Rome' the segments are Trips and Rome, the last is
        /// dropped, and the destination becomes the sync destination, the separator and 'Trips';
        /// for '&lt;-|#|-&gt;Rome' it is the sync destination and a separator, whose empty tail is
        /// dropped when the path is split.
        /// </summary>
        private void CreateMovedFolderJob(string remoteFolderId, string folderRelativePath, string folderName, SyncFolder syncFolder)
        {
            if (!string.IsNullOrEmpty(remoteFolderId))
            {
                var destinationPath = folderRelativePath.Split(new string[] { "<-|#|->" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Needs at least one segment; the callers invoke it only when parentId >= 0, never
                // from the top-level call with -1, and every deeper call's relative path holds at
                // least the folder's own name.
                destinationPath.RemoveAt(destinationPath.Count - 1);
                var destFolder = string.Join("<-|#|->", destinationPath);
                var moveFolderParams = new JobMoveFolderParams
                {
                    FolderName = folderName, 
                    DestinationFolder = syncFolder.Destination + "<-|#|->" + destFolder,
                    RemoteFolderId = remoteFolderId
                };

                string updatedMoveFolderParams = JsonConvert.SerializeObject(moveFolderParams);
                Job moveFolderJob = new Job
                {
                    Type = (int)JobType.MoveFolder,
                    Priority = (int)JobPriority.Normal,
                    CreatedDate = DateTime.UtcNow,
                    User = _userPrefs.UserEmail,
                    Params = updatedMoveFolderParams,
                    SyncFolderId = syncFolder.Id
                };

                _db.CreateJob(moveFolderJob).SafeFireAndForget();
            }
        }

        #endregion

        #endregion
    }
}
