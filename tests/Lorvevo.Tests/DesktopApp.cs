/*
 * Joins a new user's services the way the app does at sign-in. Tests drive it through SignIn,
 * Pass, PauseTransfers and AlbumFiles. PAUSED in Settings is the flag the transfers worker's
 * completion handler reads before restarting, so PauseTransfers and Dispose set it before
 * cancelling. Backup gets NoDetector, so file changes are noticed only when a test runs Pass.
 */
using System.ComponentModel;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Xunit;

namespace Lorvevo.Tests;

/// <summary>
/// A signed-in user's services joined as App.Init joins them: transfers on a worker restarted
/// unless paused, backup and jobs on theirs with sync mode on.
/// </summary>
public sealed class DesktopApp : IDisposable
{
	/// <summary>
	/// Raises no events and hands back the folder itself as its watcher handle.
	/// </summary>
	private sealed class NoDetector : IFileSystemChangesDetector
	{
		public event EventHandler<string> ChangesDetected { add { } remove { } }
		public object StartDetectingForFolder(string folder) => folder;
		public void StopDetectingForFolder(object watcher) { }
	}

	private readonly BackgroundWorker _transfersWorker = new() { WorkerSupportsCancellation = true };
	private readonly BackgroundWorker _backupWorker = new() { WorkerSupportsCancellation = true };
	private readonly BackgroundWorker _jobsWorker = new() { WorkerSupportsCancellation = true };
	/// <summary>
	/// Shared with the REST client, which stores the login keys here.
	/// </summary>
	public MemoryPreferences Settings { get; } = new();
	public DesktopRestClient Rest { get; }
	public TransfersService Transfers { get; private set; }
	public UserPreferences Prefs { get; private set; }
	public string User { get; } = DatabaseFixture.NewUser();

	private DesktopApp() => Rest = new DesktopRestClient(Settings, () => true, null);

	/// <summary>Returns once the transfers service has read its queue and the first backup pass is over.</summary>
	public static async Task<DesktopApp> SignIn(LorvevoDatabase db, string syncFolder = null)
	{
		var app = new DesktopApp();
		await app.Rest.RegisterUser(app.User, "secret", false, "en", default);
		Assert.True((await app.Rest.Login(app.User, "secret")).Result);
		var analytics = new AnalyticsService();
		// Reads user_email, which Login has just stored, so this must come after the login.
		app.Transfers = new TransfersService(db, () => true, null, app.Rest, app.Settings.Get("user_email", ""), analytics);
		app._transfersWorker.DoWork += (s, e) => app.Transfers.Start(app._transfersWorker).Wait();
		// Restarts the transfers worker whenever it finishes, unless transfers are paused.
		app._transfersWorker.RunWorkerCompleted += (s, e) =>
		{
			if (!app.Settings.Get("PAUSED", false) && !app._transfersWorker.IsBusy) app._transfersWorker.RunWorkerAsync();
		};
		var reloaded = new TaskCompletionSource();
		// The first progress event is taken as the sign that the queue was read; TrySetResult
		// ignores later ones.
		app.Transfers.ProgressChanged += (s, e) => reloaded.TrySetResult();
		app._transfersWorker.RunWorkerAsync();
		// The third argument becomes the default download folder when the preferences are first
		// created.
		app.Prefs = await db.GetDesktopUserPreferences(app.User, "<-|#|->", syncFolder);
		var backup = new BackupService(db, app.Rest, app.Prefs, analytics, new NoDetector());
		app.Transfers.SetBackupService(backup);
		var jobs = new JobsService(db, () => true, backup, analytics, app.Prefs);
		app._backupWorker.DoWork += (s, e) => backup.Start(app._backupWorker).Wait();
		app._jobsWorker.DoWork += (s, e) => jobs.Start(app._jobsWorker).Wait();
		if (syncFolder != null)
		{
			var name = Path.GetFileName(syncFolder);
			// Saved before the backup worker starts, so the first pass already sees it. The
			// destination joins DefaultDestination and the folder name with the same marker string
			// given above.
			await db.SaveSyncFolder(new SyncFolder { User = app.User, Name = name, Destination = app.Prefs.DefaultDestination + "<-|#|->" + name, LocalId = syncFolder, NewlyAdded = true, SyncOn = true });
		}
		if (app.Prefs.SyncModeOn)
		{
			app._jobsWorker.RunWorkerAsync();
			app._backupWorker.RunWorkerAsync();
		}
		// Without sync mode the backup worker never runs, so the second wait returns at once.
		await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
		await Until(() => !app._backupWorker.IsBusy);
		return app;
	}

	/// <summary>Another backup pass, as the backup worker's restart runs it; returns when it ends.</summary>
	public async Task Pass()
	{
		// RunWorkerAsync throws on a busy worker, so this first waits out any pass in flight.
		// IsBusy turns true inside RunWorkerAsync, so the final wait cannot return early.
		await Until(() => !_backupWorker.IsBusy);
		_backupWorker.RunWorkerAsync();
		await Until(() => !_backupWorker.IsBusy);
	}

	/// <summary>Pauses or resumes the transfers as App.TransfersPausedChanged does; a pause returns once the worker stopped.</summary>
	public async Task PauseTransfers(bool paused)
	{
		// Set first, so that when the cancelled worker completes, its handler does not restart it.
		Settings.Set("PAUSED", paused);
		if (!paused)
		{
			_transfersWorker.RunWorkerAsync();
			return;
		}
		Transfers.Cancel();
		_transfersWorker.CancelAsync();
		await Until(() => !_transfersWorker.IsBusy);
	}

	public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

	public static async Task Until(Func<Task<bool>> done, int seconds = 30)
	{
		// The condition is checked before each 200 ms delay, so a condition that is already true
		// returns at once. The timeout fails the test only on a false check.
		for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(200))
		{
			Assert.True(DateTime.UtcNow < end, "timed out");
		}
	}

	/// <summary>The files of the album at the end of a folder path on the server, null when there is none.</summary>
	public async Task<List<AlbumFile>> AlbumFiles(params string[] path)
	{
		var folderId = "";
		// Every label but the last names a folder, walked from the root (""); the last names the
		// album. For example, AlbumFiles(host, "Trip", "Sub", "Sub") finds folder host, then Trip,
		// then Sub, and lists album Sub there.
		foreach (var label in path[..^1])
		{
			folderId = (await Rest.GetFolders(folderId, FoldersSorting.Label, SortDirection.Ascending, default)).Result.List.FirstOrDefault(f => f.Label == label)?.FolderId;
			if (folderId == null) return null;
		}
		var album = (await Rest.GetLastAlbums(-1, folderId, null, FoldersSorting.Label, SortDirection.Ascending, default)).Result.List.FirstOrDefault(a => a.Label == path[^1]);
		return album == null ? null : (await Rest.GetAllAlbumFiles(album.Albumid, MediaSorting.None, SortDirection.Ascending, default)).Result.List;
	}

	public void Dispose()
	{
		// Blocks until all three workers stop, since Dispose cannot await.
		Settings.Set("PAUSED", true);
		Transfers.Cancel();
		foreach (var worker in new[] { _transfersWorker, _backupWorker, _jobsWorker })
		{
			worker.CancelAsync();
		}
		Until(() => !_transfersWorker.IsBusy && !_backupWorker.IsBusy && !_jobsWorker.IsBusy).Wait();
	}
}
