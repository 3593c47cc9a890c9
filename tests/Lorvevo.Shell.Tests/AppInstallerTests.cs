using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Threading;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Windows;
using Xunit;

namespace Lorvevo.Shell.Tests;

public class AppInstallerTests
{
	// Under Mono the desktop is XDG_DESKTOP_DIR, local app data XDG_DATA_HOME and the Startup folder "" (the working directory).
	[Fact]
	public void InstallMakesTheShortcutsAndUninstallRemovesThemAndTheSyncFoldersLorvevoFolders()
	{
		var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		var (data, desktop, startup, cwd) = (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Path.Combine(root, "Desktop"), Path.Combine(root, "Startup"), Environment.CurrentDirectory);
		Directory.CreateDirectory(desktop);
		Directory.CreateDirectory(startup);
		foreach (var file in new[] { "Photos/.lorvevo/syncDB.db3", "Photos/2024/.lorvevo/syncDB.db3", "Photos/2024/a.jpg" })
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
			File.WriteAllText(Path.Combine(root, file), "");
		}
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
		Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
		Environment.CurrentDirectory = startup;
		try
		{
			// The app and msiexec in domains of their own, as in processes of their own: the app database's connection
			// and sqlite-net's connections and table mappings are process-wide statics.
			var (app, msiexec) = (AppDomain.CreateDomain("app", null, AppDomain.CurrentDomain.SetupInformation), AppDomain.CreateDomain("msiexec", null, AppDomain.CurrentDomain.SetupInformation));
			app.SetData("Photos", Path.Combine(root, "Photos"));
			app.DoCallBack(SaveSyncFolder);
			msiexec.DoCallBack(Install);
			string Shortcut(string args) => $"TargetPath={typeof(AppInstaller).Assembly.Location}\nArguments={args}\nDescription=Launch Lorvevo Transfer\n";
			Assert.Equal(Shortcut(""), File.ReadAllText(Path.Combine(desktop, "Lorvevo Transfer.lnk")));
			Assert.Equal(Shortcut("STARTUP"), File.ReadAllText(Path.Combine(startup, "Lorvevo Transfer.lnk")));
			msiexec.DoCallBack(Uninstall);
			Assert.Equal(new[] { Path.Combine(root, "Photos", "2024", "a.jpg") }, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
			Environment.CurrentDirectory = cwd;
		}
	}

	// As the app does: once the database is initialized.
	static void SaveSyncFolder()
	{
		var (db, ready) = (new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Windows), new ManualResetEventSlim());
		db.Initialized += (s, e) => ready.Set();
		ready.Wait();
		db.SaveSyncFolder(new SyncFolder { LocalId = (string)AppDomain.CurrentDomain.GetData("Photos"), Name = "Photos", User = "user@example.com" }).Wait();
	}

	// The calls InstallerHost makes, with the parameters AppInstaller reads; the state is kept from Install to Uninstall.
	static readonly Hashtable State = new Hashtable();

	static AppInstaller Installer()
	{
		var installer = new AppInstaller { Context = new InstallContext() };
		installer.Context.Parameters["assemblypath"] = typeof(AppInstaller).Assembly.Location;
		installer.Context.Parameters["DESKTOP_SHORTCUT"] = "1";
		installer.Context.Parameters["ALLUSERS"] = "";
		return installer;
	}

	static void Install() => Installer().Install(State);

	static void Uninstall() => Installer().Uninstall(State);
}
