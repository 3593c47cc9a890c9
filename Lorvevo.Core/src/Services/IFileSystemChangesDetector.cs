/*
 * Watches folders: start returns a handle for stop, and changes raise a string event.
 */
using System;

namespace Lorvevo.Services
{
    public interface IFileSystemChangesDetector
    {
        event EventHandler<string> ChangesDetected;
        object StartDetectingForFolder(string folder);
        void StopDetectingForFolder(object watcher);
    }
}
