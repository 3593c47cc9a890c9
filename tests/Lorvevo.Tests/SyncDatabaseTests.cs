/*
 * Checks that SyncDatabase reuses the existing folder and file rows on repeated updates. It also
 * checks that a folder's status is recomputed from its files and subfolders, first the subfolder
 * and then the root. Finally it reopens the database file the blocking way the Explorer overlays
 * use.
 */
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Xunit;

namespace Lorvevo.Tests;

public sealed class SyncDatabaseTests : IDisposable
{
	private readonly string _dir = Directory.CreateTempSubdirectory("lorvevo-sync").FullName;
	private readonly string _user = "sync@example.com";

	/// <summary>
	/// xUnit disposes each test instance, so each test's temp directory and database file are
	/// removed recursively.
	/// </summary>
	public void Dispose() => Directory.Delete(_dir, true);

	[Fact]
	public async Task FoldersTakeTheStatusOfTheirFilesAndSubfolders()
	{
		var dbPath = Path.Combine(_dir, "syncDB.db3");
		var db = new SyncDatabase(dbPath);
		var now = DateTime.UtcNow;
		var root = await db.UpdateFolderToSync(1, -1, _dir, "root", 0, now, _user);
		var sub = await db.UpdateFolderToSync(1, root.Id, Path.Combine(_dir, "sub"), "sub", 1, now, _user);
		// A second call with the same path returns the same Id, so no duplicate row is added.
		Assert.Equal(sub.Id, (await db.UpdateFolderToSync(1, root.Id, Path.Combine(_dir, "sub"), "sub", 1, now, _user)).Id);

		var a = await db.UpdateFileToSync(1, sub.Id, sub.LocalFolderPath, "a.jpg", now, _user);
		var b = await db.UpdateFileToSync(1, sub.Id, sub.LocalFolderPath, "b.jpg", now, _user);
		Assert.Equal(a.Id, (await db.UpdateFileToSync(1, sub.Id, sub.LocalFolderPath, "a.jpg", now, _user)).Id);
		Assert.Equal((int)FileToSyncStatus.PreparedToBeJoomed, a.Status);
		// The subfolder is recomputed before the root because the root reads its subfolder's
		// stored status.
		await db.UpdateFolderToSyncStatus(sub.Id, _user);
		await db.UpdateFolderToSyncStatus(root.Id, _user);
		Assert.Equal((int)FileToSyncStatus.PreparedToBeJoomed, (await db.GetFolderToSync(root.Id)).Status);

		// With one file at 8, the root becomes FailedToBeJoomed; once both files are at 4, the
		// root becomes SuccessfullyJoomed.
		a.Status = 4;
		b.Status = 8;
		await db.UpdateFileToSync(a);
		await db.UpdateFileToSync(b);
		await db.UpdateFolderToSyncStatus(sub.Id, _user);
		await db.UpdateFolderToSyncStatus(root.Id, _user);
		Assert.Equal((int)FileToSyncStatus.FailedToBeJoomed, (await db.GetFolderToSync(root.Id)).Status);

		b.Status = 4;
		await db.UpdateFileToSync(b);
		await db.UpdateFolderToSyncStatus(sub.Id, _user);
		await db.UpdateFolderToSyncStatus(root.Id, _user);
		// The async instance is closed before a second instance opens the same file.
		await db.Close();

		// As the Explorer overlays read it: blocking, then CloseSync.
#pragma warning disable xUnit1031
		var overlay = new SyncDatabase(dbPath);
		// Lookups by path and name, not by Id, must find the rows written above.
		Assert.Equal((int)FileToSyncStatus.SuccessfullyJoomed, overlay.GetFolderToSyncFromPath(_dir, "root", _user).Result.Status);
		Assert.Equal(b.Id, overlay.GetFileToSyncFromPath(sub.LocalFolderPath, "b.jpg", _user).Result.Id);
#pragma warning restore xUnit1031
		overlay.CloseSync();
	}
}
