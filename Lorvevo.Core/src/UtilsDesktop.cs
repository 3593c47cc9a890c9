/*
 * Helpers for the desktop transfer flow: they push folder status up a parent chain, clean and
 * de-duplicate names, and queue album files for download in the local database. The two download
 * builders fetch album file lists through the REST client and store one FileToTransfer per file.
 * They then mark the transfer task's analysis finished and ask the transfers service to finish the
 * group. The folder walker recurses into subfolders and appends each handled album or folder id to
 * the task's AnalysedIds string, so a rerun skips it. It returns -1 when cancelled, when the
 * stored user changes, or when a nested request fails.
 */
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Lorvevo
{
    public static class UtilsDesktop
    {
        /// <summary>
        /// Updates the given folder's status, re-reads the record to learn its ParentId, then
        /// repeats for the parent. It stops when the record is missing or ParentId is negative. For
        /// example, folder 7 with parent 3, whose parent is -1, updates 7, then 3, then stops.
        /// </summary>
        public static async Task UpdateFolderToSyncStatus(SyncDatabase syncDB, int folderToSyncId, string user)
        {
            await syncDB.UpdateFolderToSyncStatus(folderToSyncId, user);
            var folderToSync = await syncDB.GetFolderToSync(folderToSyncId);
            if (folderToSync != null)
            {
                if (folderToSync.ParentId >= 0)
                {
                    await UpdateFolderToSyncStatus(syncDB, folderToSync.ParentId, user);
                }
            }
        }

        public static string ReplaceInvalidFileNameChars(string filename)
        {
            // Splits on every invalid character and rejoins with "_", so each invalid character
            // becomes one underscore: "a:b?c" gives "a_b_c". Surrounding whitespace is then
            // trimmed. The invalid set comes from Path.GetInvalidFileNameChars and depends on the
            // platform.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars())).Trim();
        }

        /// <summary>
        /// The list must hold lowercased names, because matching is case-insensitive only through
        /// lowercasing both sides. The result is added to the list, so repeated calls with the same
        /// list give distinct names. With ["photos", "photos (1)"] and "Photos", the result is
        /// "Photos (2)", and "photos (2)" is stored. The counter is always appended to the original
        /// name.
        /// </summary>
        public static string GetUniqueName(List<string> uniqueNames, string name)
        {
            var uniqueName = name;
            int i = 1;

            while (uniqueNames.Contains(uniqueName.ToLower()))
            {
                uniqueName = $"{name} ({i})";
                i++;
            }

            uniqueNames.Add(uniqueName.ToLower());
            return uniqueName;
        }

        /// <summary>
        /// An existing directory is itself in its parent's listing, so it always gets a " (n)"
        /// suffix that no sibling uses. A missing path, or a root with no parent, is returned
        /// unchanged.
        /// </summary>
        public static string GetUniqueFolderPath(string path)
        {
            var directory = new DirectoryInfo(path);
            if (directory.Exists && directory.Parent != null)
            {
                var uniqueName = GetUniqueName(directory.Parent.GetDirectories().Select(x=>x.Name.ToLower()).ToList(), directory.Name);
                path = Path.Combine(directory.Parent.FullName, uniqueName);
            }
            return path;
        }

        public static string RemoveInvalidXmlChars(string text)
        {
            // Drops, rather than replaces, every char that XmlConvert.IsXmlChar rejects, testing
            // each UTF-16 char on its own.
            var validXmlChars = text.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray();
            return new string(validXmlChars);
        }

        /// <summary>
        /// Returns the number of files queued. It returns 0 when the album id is empty, the request
        /// is not OK, or the album has no files, and the task is still marked finished. It returns
        /// -1 if cancellation is seen right after the request, and then the task is not marked
        /// finished.
        /// </summary>
        public static async Task<int> CreateTaskToDownloadAlbumFiles(CancellationToken ct, DesktopRestClient restClient, LorvevoDatabase database, TransfersService transfersService, string albumId, int transferTaskId, string downloadFolder, string userEmail, SessionInfo specificSession = null)
        {
            List<AlbumFile>? albumFiles = null;

            int filesAdded = 0;
            if (string.IsNullOrEmpty(albumId) == false)
            {
                var restAlbumFiles = await restClient.GetAllAlbumFiles(albumId, MediaSorting.None, SortDirection.Ascending, ct, specificSession);
                if (ct.IsCancellationRequested) return -1;
                if (restAlbumFiles?.Result != null && restAlbumFiles.StatusCode==HttpStatusCode.OK)
                {
                    albumFiles = restAlbumFiles.Result.List;
                }
            }
            
            if(albumFiles!=null && albumFiles.Count > 0)
            {
                foreach(var albumFile in albumFiles)
                {
                    // Every file goes straight into downloadFolder, under its name with invalid
                    // characters replaced.
                    var fileToDownload = new FileToTransfer()
                    {
                        TransferTaskId = transferTaskId,
                        RemoteAlbumId = albumId,
                        RemoteFileId = albumFile.FileId,
                        Checksum = albumFile.Checksum?.ChecksumStr,
                        Status = (int)FileToTransferStatus.Waiting,
                        FileSize = albumFile.Size,
                        DownloadUrl = albumFile.Links?.Original,
                        LocalFolderPath = downloadFolder,
                        FileName = Path.Combine(downloadFolder, ReplaceInvalidFileNameChars(albumFile.Name)),
                        DownloadThumbUrl = albumFile.Links?.Small,
                        User = userEmail,
                        BytesLoaded = 0,
                        SpecificSessionID=specificSession?.SessionId,
                        CreatedDate = DateTime.UtcNow
                    };

                    await database.AddFileToTransfer(fileToDownload);
                }
                filesAdded = albumFiles.Count;
            }

            // Marking the analysis finished comes before the group check, so the transfers service
            // can see that no more files will be added.
            await database.SetTransferTaskAnalysisFinished(transferTaskId);
            await transfersService.FinishTransferGroupIfNoMore(transferTaskId);

            return filesAdded;
        }

        /// <summary>
        /// A null or empty userEmail always counts as valid. Otherwise it must equal the stored
        /// "user_email" preference exactly, so the walk stops if another account signs in mid-run.
        /// </summary>
        private static bool IsSessionValid(IPreferences appSettings, string? userEmail)
        {
            return string.IsNullOrEmpty(userEmail) || appSettings.Get<string>("user_email", string.Empty, null).Equals(userEmail);
        }

        /// <summary>
        /// Works depth-first: first the albums directly under folderId, then each subfolder at
        /// level + 1. Local paths are destinationPath plus a unique album or folder name. Returns
        /// the files queued by this call and its children, or -1. At level 0, failed requests are
        /// tolerated and skipped. At deeper levels, any non-OK response returns -1.
        /// </summary>
        public static async Task<int> CreateTaskToDownloadAllFilesFromFolder(CancellationToken ct, IPreferences appSettings, DesktopRestClient restClient, LorvevoDatabase database, TransfersService transfersService, string folderId, int transferTaskId, string destinationPath, string userEmail, Action updateQueueCallback, SessionInfo? specificSession = null, int level = 0)
        {
            var nbFilesAdded = 0;
            try
            {
                if (!IsSessionValid(appSettings, userEmail))
                {
                    return -1;
                }
                var albumDetails = await restClient.GetLastAlbums(-1, folderId ?? string.Empty, null, Services.FoldersSorting.Label, SortDirection.Ascending, ct, specificSession);

                if (ct.IsCancellationRequested) return -1;
                if (level > 0 && albumDetails.StatusCode != HttpStatusCode.OK) return -1;

                // Albums and subfolders at this level share this list, so an album and a folder
                // both labelled "Trip" become "Trip" and "Trip (1)".
                var uniqueAlbumNames = new List<string>();
                if (albumDetails.StatusCode == HttpStatusCode.OK && albumDetails.Result?.List != null)
                {
                    for (var i = 0; i < albumDetails.Result.List.Count; i++)
                    {
                        // The task is re-read for each album, so AnalysedIds includes ids appended
                        // earlier in this loop. A deleted task stops the walk.
                        var transferDB = await database.GetTransferTask(transferTaskId, userEmail);
                        if (transferDB == null)
                        {
                            return -1;
                        }

                        // When AnalysedIds is null, the Contains result is null, so the album
                        // counts as not analysed. Albums without download rights are skipped and
                        // reserve no name.
                        if (transferDB.AnalysedIds?.Split(';').Contains(albumDetails.Result.List[i].Albumid) != true && albumDetails.Result.List[i].AccessRules.Download)
                        {
                            string? albumId = albumDetails.Result.List[i].Albumid;
                            // The name is reserved before the files are fetched, so an album that
                            // turns out empty still uses up its name.
                            string albumName = GetUniqueName(uniqueAlbumNames, albumDetails.Result.List[i].Label);
                            List<AlbumFile>? albumFiles = null;
                            if (string.IsNullOrEmpty(albumId) == false)
                            {
                                var restAlbumFiles = await restClient.GetAllAlbumFiles(albumId, MediaSorting.None, SortDirection.Ascending, ct, specificSession);
                                if (ct.IsCancellationRequested) return -1;
                                // Below the top level, a failed file list aborts the whole walk.
                                // At level 0, the album is only skipped.
                                if (level > 0 && restAlbumFiles?.StatusCode != HttpStatusCode.OK) return -1;
                                if (restAlbumFiles?.Result != null && restAlbumFiles.StatusCode == HttpStatusCode.OK)
                                {
                                    albumFiles = restAlbumFiles.Result.List;
                                }
                            }

                            // Albums with no files are never added to AnalysedIds, so a rerun
                            // fetches them again.
                            if (albumFiles != null && albumFiles.Count > 0)
                            {
                                var newPath = Path.Combine(destinationPath, ReplaceInvalidFileNameChars(albumName) ?? "");
                                var filesToAdd = new List<FileToTransfer>();

                                foreach (var albumFile in albumFiles)
                                {
                                    var fileToDownload = new Models.Database.FileToTransfer()
                                    {
                                        TransferTaskId = transferTaskId,
                                        RemoteAlbumId = albumId,
                                        RemoteFileId = albumFile.FileId,
                                        Checksum = albumFile.Checksum?.ChecksumStr,
                                        Status = (int)FileToTransferStatus.Waiting,
                                        FileSize = albumFile.Size,
                                        DownloadUrl = albumFile.Links?.Original,
                                        LocalFolderPath = newPath,
                                        FileName = Path.Combine(newPath, ReplaceInvalidFileNameChars(albumFile.Name)),
                                        DownloadThumbUrl = albumFile.Links?.Small,
                                        User = userEmail,
                                        BytesLoaded = 0,
                                        SpecificSessionID=specificSession?.SessionId,
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    filesToAdd.Add(fileToDownload);
                                }
                                // The session is checked again before writing, so nothing is
                                // queued for a user who changed while the file list was being
                                // fetched.
                                if (!IsSessionValid(appSettings, userEmail))
                                {
                                    return -1;
                                }
                                // Files are written as one batch, and only then is the album id
                                // appended. "a1" becomes "a1;a2", and a null AnalysedIds becomes
                                // ";a2" because null concatenates as empty.
                                await database.AddFilesToTransfer(filesToAdd);
                                await database.UpdateTransferTaskAnalysedIds(transferTaskId, transferDB.AnalysedIds + ";" + albumDetails.Result.List[i].Albumid);
                                nbFilesAdded += filesToAdd.Count;
                                // Called once per album that queued files, so the caller can
                                // refresh its queue view as the walk goes.
                                updateQueueCallback?.Invoke();
                            }
                        }
                        else if (albumDetails.Result.List[i].AccessRules.Download)
                        {
                            // An album analysed by an earlier run keeps its name reserved.
                            GetUniqueName(uniqueAlbumNames, albumDetails.Result.List[i].Label);
                        }
                    }
                }

                if (ct.IsCancellationRequested) return -1;

                // Subfolders are listed only after all albums at this level have been handled.
                var restAlbumFolders = await restClient.GetFolders(folderId ?? string.Empty, FoldersSorting.Label, SortDirection.Ascending, ct, specificSession);
                if (ct.IsCancellationRequested) return -1;
                if (level > 0 && restAlbumFolders.StatusCode != HttpStatusCode.OK) return -1;
                List<FolderDetail>? folders = null;
                if (restAlbumFolders.StatusCode == HttpStatusCode.OK)
                {
                    if (restAlbumFolders.Result?.List != null)
                    {
                        folders = restAlbumFolders.Result.List;
                    }
                }
                
                if (folders != null && folders.Count > 0)
                {
                    foreach (var folder in folders)
                    {
                        // Re-read for each folder because the nested call appends its own album
                        // ids. The append below must build on that fresh value.
                        var transferDB = await database.GetTransferTask(transferTaskId, userEmail);
                        if (transferDB == null || IsSessionValid(appSettings, userEmail) == false)
                        {
                            return -1;
                        }

                        // A folder already in AnalysedIds is skipped along with its whole subtree,
                        // its name still reserved.
                        if (transferDB.AnalysedIds?.Split(';').Contains(folder.FolderId) == true)
                        {
                            GetUniqueName(uniqueAlbumNames, folder.Label);
                            continue;
                        }

                        string folderName = GetUniqueName(uniqueAlbumNames, folder.Label);
                        // Keeps the running total, because the child returns only its own count.
                        // With 5 files queued so far and a child returning 12, the total becomes
                        // 17.
                        int nbFilesAddedInside = nbFilesAdded;
                        // The child runs at level + 1, so its failures come back as -1 instead of
                        // being tolerated.
                        var nbFilesAddedAfter = await CreateTaskToDownloadAllFilesFromFolder(ct,appSettings, restClient, database, transfersService, folder.FolderId, transferTaskId, destinationPath + "/" + ReplaceInvalidFileNameChars(folderName), userEmail, updateQueueCallback, specificSession, level + 1);
                        // The child call returns its own count, or -1 when it stopped early; a
                        // stopped child stops this walk too, so the folder is not marked analysed.
                        if (nbFilesAddedAfter < 0) return -1;
                        nbFilesAdded = nbFilesAddedInside + nbFilesAddedAfter;
                        if (IsSessionValid(appSettings, userEmail) == false)
                        {
                            return -1;
                        }
                        // A folder is marked only after its child walk completed and the session
                        // is still valid.
                        await database.UpdateTransferTaskAnalysedIds(transferTaskId, transferDB.AnalysedIds + ";" + folder.FolderId);
                    }
                }
            }
            catch (Exception) { if (level > 0) return -1; }
            // Only the top-level call marks the analysis finished, so nested calls never close the
            // group while siblings remain. A nested walk that fails returns -1, so its parent stops
            // too; the catch above lets a failing top-level walk still reach this point, unless the
            // user changed or the work was cancelled.
            if (level == 0 && IsSessionValid(appSettings, userEmail) && ct.IsCancellationRequested==false)
            {
                await database.SetTransferTaskAnalysisFinished(transferTaskId);
                await transfersService.FinishTransferGroupIfNoMore(transferTaskId);
                updateQueueCallback?.Invoke();
            }
            // At level 0 after a caught exception, this is the count of files queued before the
            // failure.
            return nbFilesAdded;
        }
    }
}
