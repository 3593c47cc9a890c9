using Lorvevo.Database;
using Xunit;

namespace Lorvevo.Tests;

/// <summary>
/// The app database in a temporary local-data folder. Its connection is process-wide, so every
/// test class that uses it joins the "Database" collection and picks its own user e-mails.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
	public string Dir { get; } = Directory.CreateTempSubdirectory("lorvevo-db").FullName;
	public LorvevoDatabase Db { get; }

	public DatabaseFixture()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
		var ready = new TaskCompletionSource();
		Db = new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Desktop);
		Db.Initialized += (s, e) => ready.SetResult();
		Assert.True(ready.Task.Wait(TimeSpan.FromSeconds(30)), "the database never signalled Initialized");
	}

	public static string NewUser() => Guid.NewGuid().ToString("N") + "@example.com";

	public void Dispose() => Directory.Delete(Dir, true);
}

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}
