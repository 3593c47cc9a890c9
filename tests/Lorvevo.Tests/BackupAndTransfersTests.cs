/*
 * Drives backup passes, server-side renames and moves, download walks, paused and failing
 * transfers and restart recovery through a DesktopApp. The app is wired to the shared database and
 * the StandInServer fixture. Each test signs in a fresh user and writes random-byte photos under
 * its own temp folder. It then polls with Until until the sync database, the transfer tables or
 * the server's albums reach the expected state. SyncStatus reads Trip's sync database file
 * directly, while AlbumFiles walks server folders by label. Dispose disposes the app, which waits
 * for its workers to stop, before deleting the folder.
 */
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Models.Json;
using Lorvevo.Services;
using Newtonsoft.Json;
using Xunit;
using static Lorvevo.Tests.DesktopApp;

namespace Lorvevo.Tests;

/// <summary>Backups, jobs and transfers through the services as App.Init joins them, against the stand-in server.</summary>
[Collection("Database")]
public sealed class BackupAndTransfersTests : IClassFixture<StandInServer>, IDisposable
{
	/// <summary>
	/// Process-wide database from the collection fixture; tests stay apart because every DesktopApp
	/// signs in its own new user.
	/// </summary>
	private readonly LorvevoDatabase _db;
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own empty folder.
	/// </summary>
	private readonly string _dir = Directory.CreateTempSubdirectory("lorvevo-backup").FullName;
	/// <summary>
	/// Backup puts a sync folder's albums under a server folder named after this machine. For
	/// example, Trip/Sub/c.jpg ends up in album Sub inside folders host, Trip and Sub.
	/// </summary>
	private readonly string _host = Environment.MachineName;
	private DesktopApp _app;

	public BackupAndTransfersTests(DatabaseFixture fixture, StandInServer server) => _db = fixture.Db;

	public void Dispose()
	{
		_app?.Dispose();
		Directory.Delete(_dir, true);
	}

	/// <summary>
	/// Writes size random bytes (3000 by default) to a path relative to _dir, creating its folders,
	/// and returns the full path. The random content is what AssertDownloaded compares.
	/// </summary>
	private string Photo(string path, int size = 3000)
	{
		path = Path.Combine(_dir, path);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		var bytes = new byte[size];
		Random.Shared.NextBytes(bytes);
		File.WriteAllBytes(path, bytes);
		return path;
	}

	/// <summary>The status of a file's row in Trip's sync database, or of the folder's own row when name is null.</summary>
	private async Task<int?> SyncStatus(string folder, string name)
	{
		// Returns null until the first backup pass has created this file, so Until simply keeps
		// polling.
		var path = Path.Combine(_dir, "Trip", ".lorvevo", "lorvevo_transfer", "syncDB.db3");
		if (!File.Exists(path)) return null;
		// Opened on each call and closed in finally, so no handle stays open between polls.
		var sync = new SyncDatabase(path);
		try
		{
			// A folder row is found by its full path and last segment, and a file row by its
			// folder path and name. A missing row yields null through ?.Status.
			return name == null ? (await sync.GetFolderToSyncFromPath(Path.Combine(_dir, folder), Path.GetFileName(folder), _app.User))?.Status
				: (await sync.GetFileToSyncFromPath(Path.Combine(_dir, folder), name, _app.User))?.Status;
		}
		finally
		{
			await sync.Close();
		}
	}

	/// <summary>Signs in with Trip, still empty, as the sync folder.</summary>
	private async Task SignInWithEmptyTrip()
	{
		Directory.CreateDirectory(Path.Combine(_dir, "Trip"));
		_app = await SignIn(_db, Path.Combine(_dir, "Trip"));
	}

	/// <summary>Trip holds a.jpg, b.jpg and Sub/c.jpg; returns once the first pass has them synced.</summary>
	private async Task BackUpTrip()
	{
		// Written before sign-in, so the first backup pass, which SignIn waits for, already sees
		// them.
		Photo("Trip/a.jpg");
		Photo("Trip/b.jpg");
		Photo("Trip/Sub/c.jpg");
		_app = await SignIn(_db, Path.Combine(_dir, "Trip"));
		// Polls until all three file rows read status 4 and every transfer group is Done, so later
		// steps start from a settled backup.
		await Until(async () => await SyncStatus("Trip", "a.jpg") == 4 && await SyncStatus("Trip", "b.jpg") == 4 && await SyncStatus("Trip/Sub", "c.jpg") == 4
			&& (await _db.GetTransferGroups(_app.User)).All(g => g.Status == (int)TransferTaskStatus.Done));
	}

	/// <summary>
	/// Builds Trips/Rome and Trips/2020/Paris on the server, with r.jpg in Rome and p.jpg in Paris.
	/// Returns the Trips folder id and the Rome album id.
	/// </summary>
	private async Task<(string Folder, string Album)> Seed()
	{
		var trips = (await _app.Rest.CreateFolder("Trips", "", default)).Result.FolderId;
		var rome = (await _app.Rest.CreateAlbum("Rome", trips, default)).Result.Albumid;
		var paris = (await _app.Rest.CreateAlbum("Paris", (await _app.Rest.CreateFolder("2020", trips, default)).Result.FolderId, default)).Result.Albumid;
		foreach (var (name, album) in new[] { ("r.jpg", rome), ("p.jpg", paris) })
		{
			// Sources go under _dir/src, where AssertDownloaded finds them later. CreateUpload
			// with true followed by UploadToS3WithProgress is the presigned path that
			// RestClientTests also uses.
			var upload = new FileToTransfer { LocalFolderPath = Path.GetDirectoryName(Photo("src/" + name)), FileName = name, RemoteAlbumId = album };
			await _app.Rest.CreateUpload(upload, true, default);
			await _app.Rest.UploadToS3WithProgress(upload, null, default);
		}
		return (trips, rome);
	}

	/// <summary>
	/// Adds a DOWNLOAD_MULTIPLE_FOLDER task for either a folder id or an album id, with its target
	/// under _dir, and returns the task id.
	/// </summary>
	private Task<int> DownloadTask(string folder, string album, string path)
		=> _db.AddTransferTask("", TransferType.DOWNLOAD_MULTIPLE_FOLDER, false, -1, _app.User, path, folder, album, Path.Combine(_dir, path));

	private void AssertDownloaded(string source, string target)
		=> Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "src", source)), File.ReadAllBytes(Path.Combine(_dir, target)));

	[Fact]
	public async Task A_backup_pass_uploads_new_files_into_the_album_the_folder_names()
	{
		await BackUpTrip();
		// a.jpg and b.jpg go to album Trip in folders host/Trip; c.jpg in Sub gets its own folder
		// Sub holding an album Sub.
		Assert.Equal(new[] { "a.jpg", "b.jpg" }, (await _app.AlbumFiles(_host, "Trip", "Trip")).Select(f => f.Name).Order());
		Assert.Equal("c.jpg", Assert.Single(await _app.AlbumFiles(_host, "Trip", "Sub", "Sub")).Name);
	}

	[Fact]
	public async Task Renames_and_moves_are_made_on_the_server_instead_of_uploading_again()
	{
		await BackUpTrip();
		// File ids are recorded by name before the moves, so the asserts below can show that the
		// server kept the same files instead of receiving new uploads.
		var ids = (await _app.AlbumFiles(_host, "Trip", "Trip")).Concat(await _app.AlbumFiles(_host, "Trip", "Sub", "Sub")).ToDictionary(f => f.Name, f => f.FileId);
		File.Move(Path.Combine(_dir, "Trip/a.jpg"), Path.Combine(_dir, "Trip/a2.jpg"));
		Directory.Move(Path.Combine(_dir, "Trip/Sub"), Path.Combine(_dir, "Trip/Sub2"));
		Directory.CreateDirectory(Path.Combine(_dir, "Trip/Other"));
		File.Move(Path.Combine(_dir, "Trip/b.jpg"), Path.Combine(_dir, "Trip/Other/b.jpg"));
		await _app.Pass();

		// AlbumFiles returns null while a folder is still missing, so ?. with == true keeps the
		// poll false. The pattern is [_] matches a list of exactly one file.
		await Until(async () => (await _app.AlbumFiles(_host, "Trip", "Trip"))?.Select(f => f.Name).SequenceEqual(new[] { "a2.jpg" }) == true
			&& await _app.AlbumFiles(_host, "Trip", "Other", "Other") is [_] && await _app.AlbumFiles(_host, "Trip", "Sub2", "Sub2") is [_]);
		Assert.Equal(ids["a.jpg"], Assert.Single(await _app.AlbumFiles(_host, "Trip", "Trip")).FileId);
		Assert.Equal(ids["c.jpg"], Assert.Single(await _app.AlbumFiles(_host, "Trip", "Sub2", "Sub2")).FileId);
		Assert.Equal("b.jpg", Assert.Single(await _app.AlbumFiles(_host, "Trip", "Other", "Other")).Name);
		// The old Sub path must no longer lead to an album on the server.
		Assert.Null(await _app.AlbumFiles(_host, "Trip", "Sub", "Sub"));
		Assert.Equal(4, await SyncStatus("Trip/Other", "b.jpg"));
	}

	[Fact]
	public async Task A_copy_of_a_synced_subfolder_is_backed_up_as_a_new_folder_and_leaves_the_original()
	{
		await BackUpTrip();
		var original = Assert.Single(await _app.AlbumFiles(_host, "Trip", "Sub", "Sub")).FileId;
		// Copies every file under Sub into Trip/Copy with the same relative layout, leaving Sub
		// itself untouched.
		foreach (var file in Directory.GetFiles(Path.Combine(_dir, "Trip/Sub"), "*", SearchOption.AllDirectories))
		{
			var copy = Path.Combine(_dir, "Trip/Copy", Path.GetRelativePath(Path.Combine(_dir, "Trip/Sub"), file));
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(file, copy);
		}
		await _app.Pass();

		await Until(async () => await SyncStatus("Trip/Copy", "c.jpg") == 4 && await _app.AlbumFiles(_host, "Trip", "Copy", "Copy") is [_]);
		// The unchanged file id in Sub shows that the copy was uploaded separately and did not
		// move the original.
		Assert.Equal(original, Assert.Single(await _app.AlbumFiles(_host, "Trip", "Sub", "Sub")).FileId);
	}

	[Fact]
	public async Task A_folder_move_the_server_refuses_is_not_reported_done()
	{
		_app = await SignIn(_db);
		// Built by hand to call ExecuteMoveFolderJob directly. The unknown RemoteFolderId makes
		// the server refuse the move, so the job must return false.
		var backup = new BackupService(_db, _app.Rest, _app.Prefs, new AnalyticsService(), null);
		var move = new JobMoveFolderParams { FolderName = "Sub", DestinationFolder = "Trips", RemoteFolderId = "unknown" };
		Assert.False(await backup.ExecuteMoveFolderJob(new Job { Type = (int)JobType.MoveFolder, User = _app.User, Params = JsonConvert.SerializeObject(move) }));
	}

	[Fact]
	public async Task An_album_and_a_folder_tree_are_queued_and_brought_down()
	{
		_app = await SignIn(_db);
		var (trips, rome) = await Seed();
		var albumTask = await DownloadTask(null, rome, "down/Rome");
		// The album task queues one file, r.jpg. The folder task queues two, Rome's r.jpg and
		// 2020/Paris's p.jpg, laid out locally under the same folder names.
		Assert.Equal(1, await UtilsDesktop.CreateTaskToDownloadAlbumFiles(default, _app.Rest, _db, _app.Transfers, rome, albumTask, Path.Combine(_dir, "down/Rome"), _app.User));
		var folderTask = await DownloadTask(trips, null, "down/Trips");
		Assert.Equal(2, await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(default, _app.Settings, _app.Rest, _db, _app.Transfers, trips, folderTask, Path.Combine(_dir, "down/Trips"), _app.User, null));

		await Until(async () => (await _db.GetTransferTask(albumTask, _app.User)).Status == (int)TransferTaskStatus.Done && (await _db.GetTransferTask(folderTask, _app.User)).Status == (int)TransferTaskStatus.Done);
		AssertDownloaded("r.jpg", "down/Rome/r.jpg");
		AssertDownloaded("r.jpg", "down/Trips/Rome/r.jpg");
		AssertDownloaded("p.jpg", "down/Trips/2020/Paris/p.jpg");
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task A_folder_walk_stopped_or_failing_inside_a_subfolder_lists_the_rest_of_it_when_resumed(bool cancel)
	{
		_app = await SignIn(_db);
		var (trips, _) = await Seed();
		// Assert.Single also checks that 2020 is Trips' only subfolder. Venice is added there so
		// the walk still has an album left after Paris.
		var sub = Assert.Single((await _app.Rest.GetFolders(trips, FoldersSorting.Label, SortDirection.Ascending, default)).Result.List).FolderId;
		var upload = new FileToTransfer { LocalFolderPath = Path.GetDirectoryName(Photo("src/v.jpg")), FileName = "v.jpg", RemoteAlbumId = (await _app.Rest.CreateAlbum("Venice", sub, default)).Result.Albumid };
		await _app.Rest.CreateUpload(upload, true, default);
		await _app.Rest.UploadToS3WithProgress(upload, null, default);
		var task = await DownloadTask(trips, null, "down/Trips");
		// Saved so it can be restored before the resumed walk.
		var session = _app.Settings.Get("session_id", "");
		using var cts = new CancellationTokenSource();
		var albums = 0;
		// Once Paris, the first album in 2020, is queued: a stop, or the server refusing the next requests.
		Action queued = () =>
		{
			// Counts queued albums. Rome is first, so the stop or the session break comes on
			// Paris, the second, and Venice is left unlisted.
			if (++albums != 2) return;
			if (cancel) cts.Cancel();
			else _app.Settings.Set("session_id", "unknown");
		};
		await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(cts.Token, _app.Settings, _app.Rest, _db, _app.Transfers, trips, task, Path.Combine(_dir, "down/Trips"), _app.User, queued);
		// The session is restored whatever the first walk did, so the resumed walk can reach the
		// server.
		_app.Settings.Set("session_id", session);

		// Resuming queues only v.jpg; r.jpg and p.jpg were queued before the stop and are not
		// counted again.
		Assert.Equal(1, await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(default, _app.Settings, _app.Rest, _db, _app.Transfers, trips, task, Path.Combine(_dir, "down/Trips"), _app.User, null));
	}

	[Fact]
	public async Task A_paused_task_is_skipped_until_resumed()
	{
		_app = await SignIn(_db);
		var (_, rome) = await Seed();
		var paused = await DownloadTask(null, rome, "paused");
		await _db.SetTransferTaskState(paused, TransferTaskStatus.Paused, _app.User);
		// Queued while its task is paused; the second task below shows that transfers moved on
		// past it.
		await UtilsDesktop.CreateTaskToDownloadAlbumFiles(default, _app.Rest, _db, _app.Transfers, rome, paused, Path.Combine(_dir, "paused"), _app.User);
		var other = await DownloadTask(null, rome, "other");
		await UtilsDesktop.CreateTaskToDownloadAlbumFiles(default, _app.Rest, _db, _app.Transfers, rome, other, Path.Combine(_dir, "other"), _app.User);

		await Until(() => File.Exists(Path.Combine(_dir, "other/r.jpg")));
		// Once other/r.jpg exists, the paused task still has no file and keeps its Paused state.
		Assert.False(File.Exists(Path.Combine(_dir, "paused/r.jpg")));
		Assert.Equal((int)TransferTaskStatus.Paused, (await _db.GetTransferTask(paused, _app.User)).Status);
		await _db.SetTransferTaskState(paused, TransferTaskStatus.Waiting, _app.User);
		await Until(() => File.Exists(Path.Combine(_dir, "paused/r.jpg")));
		AssertDownloaded("r.jpg", "paused/r.jpg");
	}

	[Fact]
	public async Task A_file_that_vanished_before_its_upload_ends_in_error_with_a_message()
	{
		_app = await SignIn(_db);
		var album = (await _app.Rest.CreateAlbum("Uploads", "", default)).Result.Albumid;
		var path = Photo("gone.jpg");
		// The file is gone before its row is queued, so the upload cannot read it.
		File.Delete(path);
		var task = await _db.AddTransferTask(string.Empty, TransferType.Uploading, false, -1, _app.User);
		await _db.AddFileToTransfer(new FileToTransfer
		{
			TransferTaskId = task, FileToSyncId = -1, FolderToSyncId = -1, User = _app.User, FileName = "gone.jpg", Checksum = Guid.NewGuid().ToString("N"),
			LocalFolderPath = _dir, RemoteAlbumId = album, CreatedDate = DateTime.UtcNow
		});

		await Until(async () => (await _db.GetTransferTask(task, _app.User)).Status == (int)TransferTaskStatus.Error);
		var file = Assert.Single(await _db.GetFilesToTransfer(_app.User));
		Assert.Equal((int)FileToTransferStatus.Error, file.Status);
		Assert.False(string.IsNullOrEmpty(file.ErrorMessage));
	}

	[Fact]
	public async Task A_sync_folder_file_shows_as_transferring_while_it_is_sent_then_as_synced()
	{
		await SignInWithEmptyTrip();
		var sending = new TaskCompletionSource();
		using var release = new ManualResetEventSlim();
		// Blocks the transfer thread on the first progress event, holding the file mid-send.
		// TrySetResult succeeds only once, so later events pass straight through.
		_app.Transfers.CurrentTransferProgressChanged += (s, e) =>
		{
			if (sending.TrySetResult()) release.Wait();
		};
		Photo("Trip/Sub/a.jpg");
		await _app.Pass();

		await sending.Task.WaitAsync(TimeSpan.FromSeconds(30));
		// Reads the file row, the Sub folder row and the Trip folder row while the send is held.
		var whileSent = new[] { await SyncStatus("Trip/Sub", "a.jpg"), await SyncStatus("Trip/Sub", null), await SyncStatus("Trip", null) };
		// Released before asserting, so a failing assert does not leave the worker blocked and
		// Dispose waiting on it.
		release.Set();
		Assert.Equal(new int?[] { 2, 2, 2 }, whileSent);
		await Until(async () => await SyncStatus("Trip/Sub", "a.jpg") == 4 && await SyncStatus("Trip", null) == 4);
	}

	[Fact]
	public async Task After_a_restart_a_file_left_in_progress_and_a_retried_multipart_upload_are_sent()
	{
		_app = await SignIn(_db);
		var album = (await _app.Rest.CreateAlbum("Uploads", "", default)).Result.Albumid;
		// Paused so the worker cannot take the rows while they are being built.
		await _app.PauseTransfers(true);
		var task = await _db.AddTransferTask(string.Empty, TransferType.Uploading, false, -1, _app.User);
		// As a quit leaves a multipart upload, and as the transfers window's retry leaves one the server refused.
		foreach (var (name, status) in new[] { ("left.jpg", FileToTransferStatus.InProgress), ("retried.jpg", FileToTransferStatus.Waiting) })
		{
			// Files of 1.5 MB make CreateUpload return multipart upload details, which the assert
			// below requires.
			var file = new FileToTransfer
			{
				TransferTaskId = task, FileToSyncId = -1, FolderToSyncId = -1, User = _app.User, FileName = name, Checksum = Guid.NewGuid().ToString("N"),
				LocalFolderPath = Path.GetDirectoryName(Photo(name, 1_500_000)), RemoteAlbumId = album, CreatedDate = DateTime.UtcNow
			};
			await _app.Rest.CreateUpload(file, true, default);
			Assert.NotNull(file.MultipartUploadInfos);
			file.Status = (int)status;
			// left.jpg keeps its UploadId as InProgress, while retried.jpg is Waiting with its
			// UploadId cleared.
			file.UploadId = status == FileToTransferStatus.Waiting ? null : file.UploadId;
			await _db.AddFileToTransfer(file);
		}
		await _app.PauseTransfers(false);

		// Waits for CompletedError or any later task status, so a failed run also ends the poll
		// and Assert.All then reports the file that failed.
		await Until(async () => (await _db.GetTransferTask(task, _app.User)).Status >= (int)TransferTaskStatus.CompletedError);
		Assert.All(await _db.GetFilesToTransfer(_app.User), f => Assert.Equal((int)FileToTransferStatus.Done, f.Status));
		Assert.Equal(new[] { "left.jpg", "retried.jpg" }, (await _app.AlbumFiles("Uploads")).Select(f => f.Name).Order());
	}

	[Fact]
	public async Task A_moved_subfolder_takes_its_own_queued_files_and_leaves_its_old_parents()
	{
		await SignInWithEmptyTrip();
		// Paused so both files are queued but none is sent before Seaside moves.
		await _app.PauseTransfers(true);
		Photo("Trip/Trips/v.jpg");
		Photo("Trip/Trips/Seaside/u.jpg");
		await _app.Pass();
		await Until(async () => (await _db.GetFilesToTransfer(_app.User))?.Count == 2);
		// Seaside moves from Trip/Trips up to Trip; the second pass must carry its queued u.jpg
		// along with it.
		Directory.Move(Path.Combine(_dir, "Trip/Trips/Seaside"), Path.Combine(_dir, "Trip/Seaside"));
		await _app.Pass();
		await _app.PauseTransfers(false);

		// Polls until every file row is at Error or any later status.
		await Until(async () => (await _db.GetFilesToTransfer(_app.User)).All(f => f.Status >= (int)FileToTransferStatus.Error));
		Assert.Equal("v.jpg", Assert.Single(await _app.AlbumFiles(_host, "Trip", "Trips", "Trips")).Name);
		var moved = (await _db.GetFilesToTransfer(_app.User)).Single(f => f.FileName == "u.jpg");
		// u.jpg's row now points at the new folder and finished Done, while v.jpg stayed in the
		// Trips album.
		Assert.Equal((Path.Combine(_dir, "Trip/Seaside"), (int)FileToTransferStatus.Done), (moved.LocalFolderPath, moved.Status));
	}
}
