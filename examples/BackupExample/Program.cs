using System.ComponentModel;
using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Microsoft.Maui.Storage;

// Usage: BackupExample <folder> [email] [password]   (or LORVEVO_EMAIL / LORVEVO_PASSWORD)
// Does for the folder what App.Init does for a signed-in user, against LORVEVO_API_URL (the
// stand-in server, http://127.0.0.1:5080 by default), prints what it uploaded and ends when the
// queue is empty.
if (args.Length < 1 || !Directory.Exists(args[0]))
{
	Console.Error.WriteLine("usage: BackupExample <folder> [email] [password]");
	return 2;
}
var folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
var email = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("LORVEVO_EMAIL") ?? "example@example.com";
var password = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("LORVEVO_PASSWORD") ?? "secret";
Environment.SetEnvironmentVariable(LorvevoRestClient.ApiUrlVariable, Environment.GetEnvironmentVariable(LorvevoRestClient.ApiUrlVariable) ?? "http://127.0.0.1:5080");
var started = DateTime.UtcNow;

var ready = new TaskCompletionSource();
var db = new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Desktop);
db.Initialized += (s, e) => ready.TrySetResult();
await ready.Task;
var rest = new DesktopRestClient(new Settings(), () => true, null);
await rest.RegisterUser(email, password, false, "en", default); // refused when the account exists
if (!(await rest.Login(email, password)).Result)
{
	Console.Error.WriteLine($"cannot sign in {email} at {Environment.GetEnvironmentVariable(LorvevoRestClient.ApiUrlVariable)}");
	return 1;
}
// Recorded as the login screen does, so the Explorer overlays know whose files to show.
await db.UpdateCurrentUser(email, System.Reflection.Assembly.GetExecutingAssembly().Location);

var analytics = new AnalyticsService();
var transfers = new TransfersService(db, () => true, null, rest, email, analytics);
var transfersWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
transfersWorker.DoWork += (s, e) => transfers.Start(transfersWorker).Wait();
transfersWorker.RunWorkerAsync();
var prefs = await db.GetDesktopUserPreferences(email, "<-|#|->", folder);
var backup = new BackupService(db, rest, prefs, analytics, new NoDetector());
transfers.SetBackupService(backup);
var jobs = new JobsService(db, () => true, backup, analytics, prefs);
var backupWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
backupWorker.DoWork += (s, e) => backup.Start(backupWorker).Wait();
var jobsWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
jobsWorker.DoWork += (s, e) => jobs.Start(jobsWorker).Wait();

// Sync mode on for the folder, as the settings window adds one.
var name = Path.GetFileName(folder);
if (!(await db.GetSyncFolders(email)).Any(x => x.LocalId == folder))
{
	await db.SaveSyncFolder(new SyncFolder { User = email, Name = name, Destination = prefs.DefaultDestination + "<-|#|->" + name, LocalId = folder, NewlyAdded = true, SyncOn = true });
}
prefs.SetSyncModeOn(true);
jobsWorker.RunWorkerAsync();
backupWorker.RunWorkerAsync();

// Done when the pass is over, no job waits and no file waits or runs, twice in a row.
for (var idle = 0; idle < 2; idle = Idle() ? idle + 1 : 0)
{
	await Task.Delay(1000);
}
foreach (var worker in new[] { transfersWorker, backupWorker, jobsWorker })
{
	worker.CancelAsync();
}
transfers.Cancel();
var done = (await db.GetFilesToTransfer(email) ?? new List<FileToTransfer>()).Where(x => x.CreatedDate >= started).ToList();
foreach (var file in done)
{
	var remote = string.Join("/", (file.RemoteFolderPath ?? "").Split("<-|#|->", StringSplitOptions.RemoveEmptyEntries).Append(file.RemoteAlbumName));
	Console.WriteLine(file.Status == (int)FileToTransferStatus.Done ? $"uploaded {file.FullPath} -> {remote} ({file.RemoteFileId})" : $"failed {file.FullPath}: {file.ErrorMessage}");
}
Console.WriteLine($"{done.Count(x => x.Status == (int)FileToTransferStatus.Done)} file(s) uploaded");
return 0;

bool Idle() => !backupWorker.IsBusy && db.GetNextJob(email).Result == null
	&& (db.GetFilesToTransfer(email).Result ?? new List<FileToTransfer>()).All(x => x.Status != (int)FileToTransferStatus.Waiting && x.Status != (int)FileToTransferStatus.InProgress);

/// <summary>The apps' settings store, in memory.</summary>
class Settings : IPreferences
{
	readonly Dictionary<string, object> _values = new();
	public bool ContainsKey(string key, string sharedName = null) => _values.ContainsKey(key);
	public void Remove(string key, string sharedName = null) => _values.Remove(key);
	public void Clear(string sharedName = null) => _values.Clear();
	public void Set<T>(string key, T value, string sharedName = null) => _values[key] = value;
	public T Get<T>(string key, T defaultValue, string sharedName = null) => _values.TryGetValue(key, out var v) ? (T)v : defaultValue;
}

/// <summary>The example ends after one pass, so nothing watches the folder.</summary>
class NoDetector : IFileSystemChangesDetector
{
	public event EventHandler<string> ChangesDetected { add { } remove { } }
	public object StartDetectingForFolder(string folder) => folder;
	public void StopDetectingForFolder(object watcher) { }
}
