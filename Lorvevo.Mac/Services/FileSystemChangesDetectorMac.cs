/*
 * Watches a folder through macOS FSEvents and raises ChangesDetected when any reported path is
 * outside the ignored path and is not a .DS_Store file. StartDetectingForFolder returns the stream
 * as an opaque handle, and callers pass that handle back to StopDetectingForFolder to stop and
 * dispose it. Errors in starting, stopping and event handling are logged to analytics, not thrown.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using CoreServices;
using Foundation;
using Lorvevo.Services;
using ObjCRuntime;

namespace Lorvevo.Mac.Services
{
	public class FileSystemChangesDetectorMac : IFileSystemChangesDetector
	{
		private string _pathToIgnore;

		public event EventHandler<string> ChangesDetected;

		public FileSystemChangesDetectorMac(string pathToIgnore)
		{
			_pathToIgnore = pathToIgnore;
		}

        public object StartDetectingForFolder(string folderPath)
        {
			FSEventStream eventStream = null;

			try
			{
				// A missing folder, or a failure while creating the stream, returns null;
				// StopDetectingForFolder skips anything that is not a stream.
				if(System.IO.Directory.Exists(folderPath))
				{
					// Events are batched with a one-second latency and reported per file.
					eventStream = new FSEventStream(new string[] { folderPath }, TimeSpan.FromSeconds(1), FSEventStreamCreateFlags.FileEvents);

					eventStream.Events += EventStream_Events;

					// Scheduling and starting run later on the main thread's run loop, so the
					// stream may not be running yet when this method returns.
					NSRunLoop.Main.BeginInvokeOnMainThread(() =>
					{
						eventStream.ScheduleWithRunLoop(NSRunLoop.Current);
						eventStream.Start();
					});
				}
			}
			catch(Exception ex) 
			{
				AppDelegate.Analytics.LogException("ChangesDetector.StartDetecting", ex);
			}

			return eventStream;
		}

        public void StopDetectingForFolder(object watcher)
        {
			try
			{
				var eventStream = watcher as FSEventStream;

				if(eventStream != null)
				{
					eventStream.Stop();

					eventStream.Events -= EventStream_Events;
					eventStream.Dispose();
				}
			}
			catch(Exception ex) 
			{
				AppDelegate.Analytics.LogException("ChangesDetector.StopDetecting", ex);
			}
		}

		private void EventStream_Events(object sender, FSEventStreamEventsArgs args) 
		{
			try
			{
				// Both tests are substring matches on the full path. Handlers get no paths, only
				// an empty string, with the stream as sender.
				if(args.Events.Count(x => !x.Path.Contains(_pathToIgnore) && !x.Path.Contains("/.DS_Store")) > 0) 
				{
					ChangesDetected?.Invoke(sender, string.Empty);
				}
			} 
			catch (Exception ex)
            {
				AppDelegate.Analytics.LogException("ChangesDetector.Events", ex);
            }
		}
	}
}
