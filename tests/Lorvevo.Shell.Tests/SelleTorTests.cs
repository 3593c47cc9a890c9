/*
 * Checks the SelleTor overlay handlers against a sync folder built once in the static constructor,
 * where each file's stored status decides which handler claims it. It also checks the icon file
 * GetOverlayInfo writes and that DllRegister runs regasm on SelleTor.dll, failing when regasm.exe
 * is missing. All tests share Root and process-wide environment variables, so they run one at a
 * time.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using SelleTor;
using Xunit;

// The stand-ins' logs and the app data folder are set through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvevo.Shell.Tests;

public class SelleTorTests
{
	const string User = "user@example.com";
	static readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	/// <summary>
	/// Same order as the four answer columns of the theory rows.
	/// </summary>
	static readonly IShellIconOverlayIdentifier[] Handlers = { new LorvevoOK(), new LorvevoKO(), new LorvevoNoSync(), new LorvevoTransferring() };

	// A sync folder "Photos" (uploaded, sync off) with a file of each status, as the app stores them; paths
	// are joined with backslashes as on Windows (MONO_IOMAP=all).
	static SelleTorTests()
	{
		// Set before the first LorvevoDatabase is made, so the app database is created under
		// Root/data.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
		var photos = Root + "\\Photos";
		Directory.CreateDirectory(Path.Combine(Root, "Photos", ".lorvevo", "lorvevo_transfer"));
		Directory.CreateDirectory(Path.Combine(Root, "Other"));
		File.WriteAllText(Path.Combine(Root, "Other", "f.jpg"), "");
		var app = new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Windows, false);
		app.UpdateCurrentUser(User, "").Wait();
		app.SaveUserPreferences(new UserPreferences(User, "", true)).Wait();
		// Sync is off for this folder. The theory's last row expects the folder itself to be
		// claimed by both LorvevoOK (its status is set to SuccessfullyJoomed below) and
		// LorvevoNoSync.
		app.SaveSyncFolder(new SyncFolder { LocalId = photos, Name = "Photos", User = User, SyncOn = false }).Wait();
		var sync = new SyncDatabase(Path.Combine(Root, "Photos", ".lorvevo", "lorvevo_transfer", "syncDB.db3"));
		var folder = sync.UpdateFolderToSync(1, -1, photos, "Photos", 0, DateTime.Now, User).Result;
		folder.Status = (int)FileToSyncStatus.SuccessfullyJoomed;
		sync.UpdateFolderToSync(folder).Wait();
		// The stored statuses map to handlers as the theory rows show: 4 to LorvevoOK, 8 to
		// LorvevoKO, 1 to LorvevoNoSync and 2 to LorvevoTransferring. e.txt and .h.jpg also carry
		// 4 but get no overlay.
		foreach (var (name, status) in new[] { ("a.jpg", 4), ("b.jpg", 8), ("c.jpg", 1), ("d.jpg", 2), ("e.txt", 4), (".h.jpg", 4) })
		{
			File.WriteAllText(Path.Combine(Root, "Photos", name), "");
			var file = sync.UpdateFileToSync(1, folder.Id, photos, name, DateTime.Now, User).Result;
			file.Status = status;
			sync.UpdateFileToSync(file).Wait();
		}
		sync.CloseSync();
	}

	// Answers of LorvevoOK, LorvevoKO, LorvevoNoSync and LorvevoTransferring (0 = S_OK).
	[Theory]
	[InlineData("Photos\\a.jpg", 0, -1, -1, -1)]
	[InlineData("Photos\\b.jpg", -1, 0, -1, -1)]
	[InlineData("Photos\\c.jpg", -1, -1, 0, -1)]
	[InlineData("Photos\\d.jpg", -1, -1, -1, 0)]
	[InlineData("Photos\\.h.jpg", -1, -1, -1, -1)]
	[InlineData("Photos\\e.txt", -1, -1, -1, -1)]
	[InlineData("Other\\f.jpg", -1, -1, -1, -1)]
	[InlineData("Photos", 0, -1, 0, -1)]
	public void EachHandlerClaimsOnlyItsOwnStatus(string path, int ok, int ko, int noSync, int transferring) =>
		Assert.Equal(new[] { ok, ko, noSync, transferring }, Array.ConvertAll(Handlers, h => h.IsMemberOf(Root + "\\" + path, 0)));

	[Fact]
	public void GetOverlayInfoWritesTheIconFileItNames()
	{
		// 520 bytes hold 260 UTF-16 characters, the capacity passed as the second argument below.
		var buffer = Marshal.AllocHGlobal(520);
		Assert.Equal(0, new LorvevoKO().GetOverlayInfo(buffer, 260, out _, out _));
		var icon = Marshal.PtrToStringUni(buffer);
		Marshal.FreeHGlobal(buffer);
		Assert.Equal(Path.Combine(Path.GetTempPath(), "LorvevoKO.ico"), icon);
		// Loading the file as an Icon checks that a valid icon was written, not just a path named.
		using (new Icon(icon)) { }
	}

	static readonly string Dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelleTor.dll");

	[Fact]
	public void CommitRegistersTheDllWithRegasmCodebase() =>
		Assert.Equal("regasm.exe /codebase " + Dll, Stubs.Run("REGASM_LOG", () => new DllRegister().Commit(new Hashtable())));

	[Fact]
	public void CommitFailsWhenRegasmCannotStart()
	{
		var regasm = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "regasm.exe");
		File.Move(regasm, regasm + ".off");
		try { Assert.ThrowsAny<Exception>(() => new DllRegister().Commit(new Hashtable())); }
		finally { File.Move(regasm + ".off", regasm); }
	}

	[Fact]
	public void UninstallUnregistersTheDllWithRegasm() =>
		Assert.Equal("regasm.exe /unregister " + Dll, Stubs.Run("REGASM_LOG", () => new DllRegister().Uninstall(new Hashtable())));
}
