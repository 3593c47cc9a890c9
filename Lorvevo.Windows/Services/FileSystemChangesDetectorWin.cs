/*
 * Turns file and folder creations, deletions and renames anywhere under a folder into one
 * ChangesDetected event that carries the affected full path. StartDetectingForFolder returns the
 * watcher as an opaque handle, and the caller must pass it back to StopDetectingForFolder, which
 * unsubscribes and disposes it.
 */
using System;
using System.IO;
namespace Lorvevo.Windows.Services
{
    class FileSystemChangesDetectorWin : Lorvevo.Services.IFileSystemChangesDetector
    {
        public event EventHandler<string> ChangesDetected;

        public object StartDetectingForFolder(string folder)
        {
            FileSystemWatcher watcher = new FileSystemWatcher(folder);
            // Many change kinds are listed in the filter, but only Created, Deleted and Renamed
            // are subscribed below, so a content-only change raises no event here.
            watcher.NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.Attributes
                        | NotifyFilters.Size
                        | NotifyFilters.LastWrite
                        | NotifyFilters.LastAccess
                        | NotifyFilters.CreationTime
                        | NotifyFilters.Security;
            watcher.Created += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.Renamed += Watcher_Changed;
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // For a rename, FullPath is the new path; the old path is not forwarded.
            ChangesDetected?.Invoke(this, e.FullPath);
        }

        public void StopDetectingForFolder(object watcher)
        {
            var fileSystemWatcher = watcher as FileSystemWatcher;
            // A handle that is not a FileSystemWatcher, including null, is ignored without error.
            if (fileSystemWatcher != null)
            {
                fileSystemWatcher.Created -= Watcher_Changed;
                fileSystemWatcher.Deleted -= Watcher_Changed;
                fileSystemWatcher.Renamed -= Watcher_Changed;
                fileSystemWatcher.EnableRaisingEvents = false;
                fileSystemWatcher.Dispose();
            }
        }
    }
}
