/*
 * Checks LorvevoDatabase on the shared fixture database. It covers a second start, per-user sync
 * folders and preferences, and transfer tasks grouped with duplicate files refused. It also covers
 * jobs taken by creation time and explorer upload requests read once. Each per-user test makes its
 * own users, so rows left by other tests in the collection stay out of its counts.
 */
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Models.Json;
using Xunit;

namespace Lorvevo.Tests;

[Collection("Database")]
public class LorvevoDatabaseTests
{
	private readonly LorvevoDatabase _db;

	public LorvevoDatabaseTests(DatabaseFixture fixture) => _db = fixture.Db;

	[Fact]
	public void ASecondStartOnTheSameFileSignalsInitialized()
	{
		Assert.True(File.Exists(LorvevoCommonDatabase.DatabasePath));
		var signalled = false;
		// The handler is attached only after the constructor returns, so this passes only if
		// subscribing to an already initialized instance invokes the handler at once.
		new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Windows, false).Initialized += (s, e) => signalled = true;
		Assert.True(signalled);
	}

	[Fact]
	public async Task SyncFoldersAndPreferencesAreKeptPerUser()
	{
		var user = DatabaseFixture.NewUser();
		var folder = new SyncFolder { LocalId = "/photos", Name = "photos", User = user, SyncOn = true, NewlyAdded = true };
		await _db.SaveSyncFolder(folder);
		// A second user's folder, which must not appear in the first user's list.
		await _db.SaveSyncFolder(new SyncFolder { LocalId = "/other", Name = "other", User = DatabaseFixture.NewUser() });
		Assert.NotEqual(0, folder.Id);
		folder.NewlyAdded = false;
		// Saving the object again, now with an Id, updates its row instead of adding another.
		await _db.SaveSyncFolder(folder);

		var folders = await _db.GetSyncFolders(user);
		Assert.Equal("/photos", Assert.Single(folders).LocalId);
		Assert.False(folders[0].NewlyAdded);
		await _db.DeleteSyncFolder(folder);
		Assert.Empty(await _db.GetSyncFolders(user));

		var prefs = await _db.GetDesktopUserPreferences(user, "<-|#|->", "/downloads");
		Assert.Equal("/downloads", prefs.DefaultDownload);
		prefs.DefaultDownload = "/elsewhere";
		prefs.SetSyncModeOn(false);
		await _db.SaveUserPreferences(prefs);
		// Saved twice; the read that follows must still return the changed values.
		await _db.SaveUserPreferences(prefs);
		var saved = await _db.GetDesktopUserPreferences(user, "<-|#|->", "/downloads");
		Assert.Equal("/elsewhere", saved.DefaultDownload);
		Assert.False(saved.SyncModeOn);
	}

	[Fact]
	public async Task TransfersAreGroupedByTask()
	{
		var user = DatabaseFixture.NewUser();
		var folder = new SyncFolder { LocalId = "/trip", Name = "Trip", User = user };
		await _db.SaveSyncFolder(folder);
		var taskId = await _db.AddTransferTask("/trip", TransferType.Upload, true, folder.Id, user);
		// Adding the same task again returns the existing id.
		Assert.Equal(taskId, await _db.AddTransferTask("/trip", TransferType.Upload, true, folder.Id, user));

		FileToTransfer File(string name, FileToTransferStatus status, int loaded) => new()
		{
			TransferTaskId = taskId, User = user, FileName = name, RemoteFolderPath = "Trip", RemoteAlbumName = "Trip",
			Checksum = name, Status = (int)status, FileSize = 100, BytesLoaded = loaded, CreatedDate = DateTime.UtcNow
		};
		var files = new List<FileToTransfer> { File("a.jpg", FileToTransferStatus.Done, 100), File("b.jpg", FileToTransferStatus.InProgress, 50), File("c.jpg", FileToTransferStatus.Waiting, 0) };
		Assert.Equal(3, await _db.AddFilesToTransfer(files));
		// A second c.jpg with identical fields is refused and reports 0 rows added.
		Assert.Equal(0, await _db.AddFileToTransfer(File("c.jpg", FileToTransferStatus.Waiting, 0)));

		Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg" }, (await _db.GetFilesToTransfer(user)).Select(x => x.FileName));
		var group = Assert.Single(await _db.GetTransferGroups(user));
		// Three files with a.jpg done. CurrentTransferFileProgress is b.jpg's 50 of 100 bytes, and
		// CurrentFileTransferring 2 is b.jpg's place as the second file.
		Assert.Equal((taskId, "Trip", 3, 1, 0.5), (group.TaskId, group.FolderName, group.TotalFiles, group.FilesDone, group.CurrentTransferFileProgress));
		Assert.Equal("50%", group.Percentage);
		Assert.Equal(2, group.CurrentFileTransferring);

		await _db.SetTransferTaskState(taskId, TransferTaskStatus.Paused, user);
		Assert.Equal((int)TransferTaskStatus.Paused, (await _db.GetTransferTask(taskId, user)).Status);
	}

	[Fact]
	public async Task JobsAreTakenOldestFirst()
	{
		var user = DatabaseFixture.NewUser();
		var older = new Job { Type = (int)JobType.RenameFolder, User = user, CreatedDate = DateTime.UtcNow };
		// The delay gives the two jobs different CreatedDate values. The newer job is saved first,
		// so GetNextJob must order by date, not by insertion.
		await Task.Delay(5);
		var newer = new Job { Type = (int)JobType.Upload, User = user, CreatedDate = DateTime.UtcNow };
		await _db.CreateJob(newer);
		await _db.CreateJob(older);

		var next = await _db.GetNextJob(user);
		Assert.Equal(older.Id, next.Id);
		await _db.RemoveJob(next.Id);
		Assert.Equal(newer.Id, (await _db.GetNextJob(user)).Id);
		await _db.RemoveJob(newer.Id);
		Assert.Null(await _db.GetNextJob(user));
	}

	[Fact]
	public async Task ExplorerUploadRequestsAreTakenOnce()
	{
		await _db.InsertUploadRequest(new ExplorerUploadRequests { Path = "/a.jpg" });
		await _db.InsertUploadRequest(new ExplorerUploadRequests { Path = "/album", IsFolder = true });

		// Returned in insertion order and deleted by the same call, so a second call finds none.
		var requests = await _db.GetAndDeleteExplorerUploadRequests();
		Assert.Equal(new[] { "/a.jpg", "/album" }, requests.Select(x => x.Path));
		Assert.True(requests[1].IsFolder);
		Assert.Empty(await _db.GetAndDeleteExplorerUploadRequests());
	}
}
