/*
 * Hosts the tray application's lifetime: the constructor starts Init
 * without awaiting it and registers the link protocol, and OnStartup then reads the command line,
 * starts analytics, handles a link download or Explorer upload requests, checks for a mandatory
 * update and shows the settings window. Init opens the local SQLite database and creates the
 * transfers service and its worker for any launch, then, only when a session and email are stored,
 * loads that user's preferences and creates the backup and jobs services and workers. All
 * services, workers and the cached preferences are static and shared. Logout removes the
 * user-specific part and clears IsInitialized so that OnLoggedIn can run Init again. Other
 * processes talk to the running app by creating marker files in the local .lorvevo folder, which
 * a FileSystemWatcher picks up.
 */
using H.NotifyIcon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xamarin.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Lorvevo.Windows.ViewModels;
using Lorvevo.Database;
using Lorvevo.Windows.Services;
using IWshRuntimeLibrary;
using Microsoft.Win32;
using File = System.IO.File;
using System.Reflection;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Popups;
using System.Xml;
using Lorvevo.Models;
using System.Net;
using Xamarin.Forms.StyleSheets;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Shell;
using Microsoft.AppCenter;
using Analytics = Microsoft.AppCenter.Analytics.Analytics;
using Crashes = Microsoft.AppCenter.Crashes.Crashes;
using Lorvevo.Services;
using Plugin.Settings.Abstractions;
using Plugin.Settings;
using System.Runtime.InteropServices;
using Lorvevo.Models.Rest;
using System.Web;
using SQLite;
using Lorvevo.Windows.Properties;
using Lorvevo.Windows.Views;
using Lorvevo.Desktop.Resources;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Tray icon taken from the "NotifyIcon" XAML resource in OnStartup and disposed in OnExit.
        /// </summary>
        public static TaskbarIcon NotifyIcon { get; private set; }

        /// <summary>
        /// Created in Init only once a signed-in user exists; Logout sets it back to null so the
        /// next sign-in builds a new one.
        /// </summary>
        private static BackupService _backupService;
        /// <summary>
        /// Created together with the backup service and dropped with it on Logout.
        /// </summary>
        private static JobsService _jobsService;
        /// <summary>
        /// Created in Init even when nobody is signed in and kept across Logout; the current user
        /// is switched with SetUser instead of rebuilding it.
        /// </summary>
        private static TransfersService _transfersService;
        /// <summary>
        /// Created on first access through the Analytics property.
        /// </summary>
        private static AnalyticsService _analyticsService;

        /// <summary>
        /// Runs one backup pass per RunWorkerAsync; its completion handler schedules the next pass
        /// 30 minutes later while sync mode is on.
        /// </summary>
        private static BackgroundWorker _backupWorker;
        /// <summary>
        /// Has no completion handler, so each RunWorkerAsync runs the jobs service exactly once.
        /// </summary>
        private static BackgroundWorker _jobsWorker;
        /// <summary>
        /// Restarted by its completion handler right after each pass unless the "PAUSED" setting is
        /// true, which keeps transfers running in a loop.
        /// </summary>
        private static BackgroundWorker _transfersWorker;

        /// <summary>
        /// Built on first access by the RestClient property; its callback logs the user out.
        /// </summary>
        private static DesktopRestClient _restClient;
        private static Lazy<ISettings> _appSettings;

        private static LorvevoDatabase _database;

        /// <summary>
        /// Preferences of the signed-in user; GetCurrentUserPrefs reloads them whenever the stored
        /// email differs, and Logout clears them.
        /// </summary>
        private static UserPreferences _currentUserPrefs;

        /// <summary>
        /// Settings window currently on screen, or null after it closes.
        /// </summary>
        private SettingsWindow _settingsWindow;

        /// <summary>
        /// Each ResumeDownloadTasks call cancels and replaces this source, so a newer call stops
        /// the work of an older one.
        /// </summary>
        private static CancellationTokenSource _ctsResumeDownloadTasks;
        /// <summary>
        /// Lets one caller at a time check and reload the cached preferences, so two concurrent
        /// callers cannot load them twice.
        /// </summary>
        private static SemaphoreSlim userPrefsLocker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cancels the 30-minute wait before the backup worker restarts; RestartBackupWorker,
        /// SyncModeChanged and a newer completion cancel it.
        /// </summary>
        private static CancellationTokenSource _ctsWaitRestartBackup;

        /// <summary>
        /// Watches the local .lorvevo folder for marker files created by other processes.
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// Set at the end of Init for a signed-in user and cleared by Logout; several handlers
        /// return early while it is false.
        /// </summary>
        public static bool IsInitialized;

        /// <summary>
        /// Used both as the startup shortcut's file name and in its fallback description.
        /// </summary>
        public static string ShortcutName
        {
            get
            {
                return "Lorvevo Transfer";
            }
        }

        /// <summary>
        /// Command-line word telling SingleInstance to replace a running instance; OnStartup then
        /// reads queued Explorer upload requests from the database.
        /// </summary>
        public const string ReplaceArg = "replace";
        /// <summary>
        /// Prefix of the link-protocol argument that the registry command hands over as the first
        /// argument.
        /// </summary>
        public const string UrlArg = "lorvevo://";
        /// <summary>
        /// Argument that the startup shortcut passes, which keeps the settings window from opening.
        /// </summary>
        public const string StartupArg = "STARTUP";
        /// <summary>
        /// Prefix of an argument such as "env=dev" that picks the REST environment.
        /// </summary>
        public const string EnvironmentArg = "env=";

        public static TransfersService TransfersService
        {
            get
            {
                return _transfersService;
            }
        }

        public static BackupService BackupService
        {
            get
            {
                return _backupService;
            }
        }

        public static LorvevoDatabase Database
        {
            get
            {
                return _database;
            }
        }

        /// <summary>
        /// Returns the cached preferences when they belong to the stored "user_email", or else
        /// loads them from the database. Example: the cache holds a@x and the setting now says b@x,
        /// so b@x's preferences are loaded and cached. It returns null when email or session is
        /// empty, or when loading throws; the exception is logged first.
        /// </summary>
        public static async Task<UserPreferences> GetCurrentUserPrefs()
        {
            await userPrefsLocker.WaitAsync();
            try
            {
                var currentUserEmail = AppSettings.GetValueOrDefault("user_email", "");
                if (_currentUserPrefs == null || !_currentUserPrefs.UserEmail.Equals(currentUserEmail))
                {
                    var sessionId = AppSettings.GetValueOrDefault("session_id", "");
                    if (string.IsNullOrEmpty(currentUserEmail) || string.IsNullOrEmpty(sessionId)) { return null; }

                    // The downloads default folder is passed in as the fallback folder for a user
                    // with no saved preferences.
                    _currentUserPrefs = await Database.GetDesktopUserPreferences(currentUserEmail, "<-|#|->", GetDownloadsDefaultFolder());
                }
                return _currentUserPrefs;
            }
            catch (Exception e)
            {
                Analytics.LogException("App.GetCurrentUserPrefs", e);
                return null;
            }
            finally
            {
                // Releasing in finally also covers the early null return and the exception path,
                // so the semaphore is never left held.
                userPrefsLocker.Release();
            }
        }

        /// <summary>
        /// With PreserveSig=false a failing HRESULT is raised as an exception instead of being
        /// returned, and the returned path is marshalled straight into a string.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, int hToken = 0);

        /// <summary>
        /// Resolves the known folder named by this fixed GUID; the same GUID is also used in Init
        /// and StartDownloadRequested.
        /// </summary>
        private static string GetDownloadsDefaultFolder()
        {
            return SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0);
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static AnalyticsService Analytics
        {
            get
            {
                if (_analyticsService == null)
                {
                    _analyticsService = new AnalyticsService();
                }
                return _analyticsService;
            }
        }

        public static App Instance { get; private set; }

        /// <summary>
        /// Init is fire-and-forget so the constructor does not block. The protocol key is rewritten
        /// on every launch, so it always points at the current executable's location.
        /// </summary>
        public App()
        {
            Instance = this;
            Init().SafeFireAndForget();
            RegisterUriScheme();
        }

        /// <summary>
        /// Runs Init again after sign-in; Logout has cleared IsInitialized, so the user-specific
        /// part runs again, while the null checks keep the database and transfers service that
        /// already exist.
        /// </summary>
        public async Task OnLoggedIn()
        {
            await Init();
        }

        private async Task Init()
        {
            if (IsInitialized) { return; }

            // Database and marker files live under LocalApplicationData\.lorvevo; the marker
            // folder watched later is this folder's parent.
            string dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".lorvevo", "lorvevo_transfer");
            var folder = new DirectoryInfo(dbFolder);
            if (!folder.Exists)
            {
                folder.Create();
            }

            // When the database file is missing, all stored settings are cleared, so a session or
            // email left over from an earlier install is not used without its data.
            if (!File.Exists(Path.Combine(dbFolder, "LorvevoSQLite.db3")))
            {
                AppSettings.Clear();
            }

            if (_database == null)
            {
                // The database signals readiness through its Initialized event; awaiting the
                // completion source keeps the services below from using it before it is ready.
                TaskCompletionSource<bool> tcsDB = new TaskCompletionSource<bool>();
                _database = new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Desktop);
                _database.Initialized += (s, e) =>
                {
                    tcsDB.SetResult(true);
                };

                await tcsDB.Task;
            }

            string sessionId = AppSettings.GetValueOrDefault("session_id", "");
            string userEmail = AppSettings.GetValueOrDefault("user_email", "");

            // Without a session the email is ignored, so the transfers service runs with no user.
            if (string.IsNullOrEmpty(sessionId))
            {
                userEmail = "";
            }

            if (_transfersService == null)
            {
                // _backupService may still be null here; it is attached later through
                // SetBackupService once a user is known.
                _transfersService = new TransfersService(Database, new HasInternetConnection(Utils.IsInternetAvailable), _backupService, RestClient, userEmail ?? "", Analytics);
                _transfersWorker = new BackgroundWorker();
                _transfersWorker.DoWork += TransfersWorker_DoWork;
                _transfersWorker.RunWorkerCompleted += TransfersWorker_RunWorkerCompleted;
                _transfersWorker.WorkerSupportsCancellation = true;
                if (!AppSettings.GetValueOrDefault("PAUSED", false))
                {
                    _transfersWorker.RunWorkerAsync();
                }
            }
            else
            {
                // The service survives Logout, so on a later Init only its user is switched.
                _transfersService.SetUser(userEmail);
            }

            // Stops before the user-specific setup; IsInitialized stays false, so a later
            // OnLoggedIn repeats the whole method.
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(userEmail))
            {
                return;
            }

            // Lets other code ask for an Explorer overlay refresh of a path; Logout unsubscribes,
            // and the next Init subscribes again.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(this, (r, m) =>
            {
                RefreshIconOverlayForPath(m.Value);
            });

            string syncFolder = SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0);
            _currentUserPrefs = await Database.GetDesktopUserPreferences(userEmail, "<-|#|->", syncFolder);

            SettingsWindow settingsWindow = null;
            // SettingsWindow.Instance is read on the UI dispatcher because WPF objects must be
            // used from the thread that owns them.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                settingsWindow = SettingsWindow.Instance;
            });

            // The transfers service was created before any backup service existed, so it is linked
            // to the new one here.
            if (_backupService == null)
            {
                FileSystemChangesDetectorWin detector = new FileSystemChangesDetectorWin();
                _backupService = new BackupService(Database, RestClient, _currentUserPrefs, Analytics, detector);
                _transfersService?.SetBackupService(_backupService);
                _jobsService = new JobsService(Database, new HasInternetConnection(Utils.IsInternetAvailable), _backupService, Analytics, _currentUserPrefs);
            }

            // Workers are created once per sign-in; Logout sets them to null so the next Init
            // builds new ones.
            if (_backupWorker == null)
            {
                _backupWorker = new BackgroundWorker();
                _backupWorker.DoWork += BackupWorker_DoWork;
                _backupWorker.RunWorkerCompleted += BackupWorker_RunWorkerCompleted;
                _backupWorker.WorkerSupportsCancellation = true;
            }

            if (_jobsWorker == null)
            {
                _jobsWorker = new BackgroundWorker();
                _jobsWorker.DoWork += JobsWorker_DoWork;
                _jobsWorker.WorkerSupportsCancellation = true;
            }

            // Both workers start only with sync mode on; SyncModeChanged starts or stops them when
            // the user toggles it.
            if (_currentUserPrefs != null && _currentUserPrefs.SyncModeOn)
            {
                _jobsWorker.RunWorkerAsync();
                _backupWorker.RunWorkerAsync();
            }

            // CreateShortcut returns without change when the shortcut already exists.
            if (_currentUserPrefs != null && _currentUserPrefs.LaunchStartup)
            {
                CreateShortcut();
            }

            // Marked initialised before the watcher starts, so OnNewAppMessage can rely on
            // services that already exist.
            IsInitialized = true;
            WatchMessageFile();
        }

        /// <summary>
        /// Runs on a thread-pool thread and blocks it with Wait until the jobs service finishes, so
        /// IsBusy stays true for the whole run; the service receives the worker that CancelAsync
        /// signals.
        /// </summary>
        private void JobsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _jobsService?.Start(_jobsWorker).Wait();
        }

        /// <summary>
        /// After each backup pass it waits 30 minutes and starts the next one if sync is still on.
        /// The previous wait is cancelled first, so only one restart is pending. The empty
        /// ContinueWith absorbs the cancellation exception of Task.Delay, so a cancelled wait ends
        /// quietly and is caught by the check after it. Example: RestartBackupWorker cancels the
        /// token, the delay ends, ct is cancelled and this handler returns while
        /// RestartBackupWorker starts the worker itself.
        /// </summary>
        private async void BackupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UserPreferences userPrefs = await GetCurrentUserPrefs();
            // A logged-out user (null preferences) or an unfinished Init ends the backup loop
            // here.
            if (userPrefs == null || !IsInitialized) { return; }

            _ctsWaitRestartBackup?.Cancel();
            _ctsWaitRestartBackup = new CancellationTokenSource();
            var ct = _ctsWaitRestartBackup.Token;

            if (userPrefs.SyncModeOn)
            {
                await Task.Delay(TimeSpan.FromMinutes(30), ct).ContinueWith(tsk =>
                {
                });
            }

            // State may have changed during the 30 minutes, so sign-in and cancellation are
            // checked again.
            if (!IsInitialized || ct.IsCancellationRequested) { return; }

            // RunWorkerAsync throws InvalidOperationException on a busy worker, so another path
            // that has already started it is left alone.
            if (userPrefs.SyncModeOn && !_backupWorker.IsBusy)
            {
                _backupWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Blocks the worker thread until the backup pass finishes; the service receives the worker
        /// so it can see cancellation.
        /// </summary>
        private void BackupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _backupService?.Start(_backupWorker).Wait();
        }

        /// <summary>
        /// Restarts the transfers loop at once unless paused; once paused, TransfersPausedChanged
        /// is the only place that starts it again.
        /// </summary>
        private void TransfersWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!AppSettings.GetValueOrDefault("PAUSED", false) && !_transfersWorker.IsBusy)
            {
                _transfersWorker.RunWorkerAsync();
            }
        }

        private void TransfersWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _transfersService?.Start(_transfersWorker).Wait();
        }

        /// <summary>
        /// Builds a new watcher on the .lorvevo folder and drops any old one. Handlers are
        /// detached before Dispose so the old watcher raises no further events. Only Created events
        /// are handled; Error rebuilds the watcher. Failures are logged and leave the app without a
        /// watcher.
        /// </summary>
        private void WatchMessageFile()
        {
            try
            {
                string folderPath = String.Empty;
                folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                folderPath = Path.Combine(folderPath, ".lorvevo");
                if (_watcher != null)
                {
                    _watcher.Created -= this.OnNewAppMessage;
                    _watcher.Error -= Watcher_Error;
                    _watcher?.Dispose();
                }

                // Create a new FileSystemWatcher and set its properties.
                _watcher = new FileSystemWatcher(folderPath);
                _watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite
                   | NotifyFilters.FileName | NotifyFilters.DirectoryName
                   | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.CreationTime | NotifyFilters.Security;

                // Add event handlers.
                _watcher.Created += OnNewAppMessage;

                // Begin watching.
                _watcher.EnableRaisingEvents = true;
                // On a watcher error, such as a buffer overflow, the watcher is rebuilt from
                // scratch.
                _watcher.Error += Watcher_Error;
            }
            catch (Exception e)
            {
                Analytics.LogException("WatchMessageFile", e);
            }
        }

        private void Watcher_Error(object sender, ErrorEventArgs e)
        {
            WatchMessageFile();
        }

        /// <summary>
        /// Runs on a watcher thread for every file created in the folder. It checks both marker
        /// files by existence rather than by the event's file name, so creating any file re-checks
        /// Refresh.txt and Open.txt.
        /// </summary>
        private void OnNewAppMessage(object sender, FileSystemEventArgs e)
        {
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string refreshSyncFilePath = Path.Combine(localFolder, ".lorvevo", "Refresh.txt");
            string toOpenFilePath = Path.Combine(localFolder, ".lorvevo", "Open.txt");

            if (File.Exists(refreshSyncFilePath))
            {
                // Subscribers reload the sync folder list when Refresh.txt exists.
                WeakReferenceMessenger.Default.Send(new RefreshSyncFoldersMessage());
            }

            if (File.Exists(toOpenFilePath))
            {
                // Move to UI thread
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Reuses the open window if there is one; otherwise it builds one on the
                    // default tab and hooks Closing so the field is cleared. In both cases the
                    // window is brought to the front.
                    try
                    {
                        if (_settingsWindow == null)
                        {
                            _settingsWindow = SettingsWindow.Instance;
                            _settingsWindow.OpenSettings(SettingsWindow.SettingsTab.None);
                            _settingsWindow.Closing += this.SettingsWindow_Closing;
                            _settingsWindow.Show();
                        }
                        _settingsWindow.Activate();
                        _settingsWindow.Focus();
                    }
                    catch (Exception exception)
                    {
                        Analytics.LogException("OnNewAppMessage", exception);
                    }
                });
            }
        }

        /// <summary>
        /// Unhooks itself and clears both the field and the window singleton, so the next request
        /// builds a fresh window instead of reusing a closed one.
        /// </summary>
        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                _settingsWindow.Closing -= this.SettingsWindow_Closing;
                _settingsWindow = null;
                SettingsWindow.ClearInstance();
            }
            catch (Exception ex)
            {
                Analytics.LogException("App.SettingsWindow_Closing", ex);
            }
        }

        /// <summary>
        /// Writes a per-user protocol key under HKCU\Software\Classes, which needs no administrator
        /// rights. The empty "URL Protocol" value marks the key as a URL scheme, and ",1" selects
        /// icon index 1 of the executable. The command passes the whole link, quoted, as %1;
        /// OnStartup reads it as an argument.
        /// </summary>
        public void RegisterUriScheme()
        {
            using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Classes\\lorvevo"))
            {
                string applicationLocation = typeof(App).Assembly.Location;
                key.SetValue("", "URL:Lorvevo");
                key.SetValue("URL Protocol", "");

                using (var defaultIcon = key.CreateSubKey("DefaultIcon"))
                {
                    defaultIcon.SetValue("", applicationLocation + ",1");
                }

                using (var commandKey = key.CreateSubKey(@"shell\open\command"))
                    commandKey.SetValue("", "\"" + applicationLocation + "\" \"%1\"");
            }
        }

        /// <summary>
        /// Sends SHCNE_UPDATEDIR so Explorer redraws the directory and its icon overlays;
        /// SHCNF_PATHA means the path is an ANSI string, which matches StringToHGlobalAnsi.
        /// </summary>
        private void RefreshIconOverlayForPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {                
                IntPtr pathPtr = Marshal.StringToHGlobalAnsi(path);
                Utils.SHChangeNotify(Utils.HChangeNotifyEventID.SHCNE_UPDATEDIR, Utils.HChangeNotifyFlags.SHCNF_PATHA, pathPtr, IntPtr.Zero);
                Marshal.FreeHGlobal(pathPtr);
            }
        }

        /// <summary>
        /// Cancels the current backup pass and any pending 30-minute wait, polls every 100 ms until
        /// the worker is idle, and then starts a new pass. Because the wait is cancelled, the
        /// completion handler returns without starting the worker, so only this method starts it.
        /// Being async void, callers cannot await it.
        /// </summary>
        public static async void RestartBackupWorker()
        {
            _backupWorker?.CancelAsync();

            if (_ctsWaitRestartBackup != null) _ctsWaitRestartBackup.Cancel();

            while (_backupWorker.IsBusy)
            {
                await Task.Delay(100);
            }

            _backupWorker?.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the "PAUSED" setting: unpausing starts an idle transfers worker, and pausing
        /// cancels both the service and the worker. The completion handler then sees PAUSED and
        /// does not restart it.
        /// </summary>
        public static void TransfersPausedChanged()
        {
            if (_transfersService == null) { return; }

            var isPaused = AppSettings.GetValueOrDefault("PAUSED", false);
            if (!isPaused)
            {
                if (!_transfersWorker.IsBusy)
                {
                    _transfersWorker.RunWorkerAsync();
                }
            }
            else
            {
                _transfersService.Cancel();
                _transfersWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Reads SyncModeOn from the cached preferences, so the caller must update them first; it
        /// does nothing until Init has finished for a signed-in user. Turning sync on starts idle
        /// workers and cancels a pending wait so the completion handler does not start a second
        /// pass. Turning it off cancels the workers and the wait.
        /// </summary>
        public static void SyncModeChanged()
        {
            if (!IsInitialized) { return; }

            if (_currentUserPrefs.SyncModeOn)
            {
                if (!_jobsWorker.IsBusy)
                {
                    _jobsWorker.RunWorkerAsync();
                }
                if (!_backupWorker.IsBusy)
                {
                    _ctsWaitRestartBackup?.Cancel();
                    _backupWorker?.RunWorkerAsync();
                }
            }
            else
            {
                _jobsWorker.CancelAsync();
                _backupWorker.CancelAsync();
                _ctsWaitRestartBackup?.Cancel();
            }
        }

        /// <summary>
        /// Persists the shared cached preferences, including changes made to the object in memory.
        /// </summary>
        public static async Task SaveCurrentUserPrefs()
        {
            await Database.SaveUserPreferences(_currentUserPrefs);
        }

        /// <summary>
        /// Reads the arguments, enforces a single instance, starts analytics and the tray icon,
        /// runs any link download or reads queued Explorer uploads, checks the mandatory update and
        /// resumes downloads; only a plain launch then shows the settings window.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            LogMessage("OnStartup called");

            List<ExplorerUploadRequests> requests = null;
            bool replace = false;
            bool startup = false;
            string downloadId = null;
            
            // A replace, link or startup argument ends the loop, while env= arguments are applied
            // and the loop goes on. Example: ["env=test", "STARTUP"] selects TEST and sets
            // startup; with the order reversed the env argument is never read.
            if (e != null && e.Args != null)
            {
                foreach (string str in e.Args)
                {
                    if (str.Equals(ReplaceArg))
                    {
                        replace = true;
                        break;
                    }
                    else if (str.StartsWith(UrlArg))
                    {
                        // The link's env query value is compared case-insensitively; dev or test
                        // switches the environment, and any other value leaves it unchanged.
                        Uri uri = new Uri(str);
                        string env = HttpUtility.ParseQueryString(uri.Query).Get("env");
                        if (!string.IsNullOrEmpty(env))
                        {
                            if (env.ToLower().Equals("dev"))
                            {
                                RestClient.Env = LorvevoEnv.DEV;
                            }
                            else if (env.ToLower().Equals("test"))
                            {
                                RestClient.Env = LorvevoEnv.TEST;
                            }
                        }
                        // Any link containing "download" makes its id query value the download id;
                        // every link also sets replace.
                        if (str.Contains("download"))
                        {
                            downloadId = HttpUtility.ParseQueryString(uri.Query).Get("id");
                        }
                        replace = true;
                        break;
                    }
                    else if (str.StartsWith(StartupArg))
                    {
                        startup = true;
                        break;
                    }
                    else if (str.StartsWith(EnvironmentArg))
                    {
                        // Unlike the link parameter, the value after env= is compared
                        // case-sensitively, so "env=DEV" changes nothing.
                        var env = str.Replace(EnvironmentArg, "");
                        if (env.Equals("dev"))
                        {
                            RestClient.Env = LorvevoEnv.DEV;
                        }
                        else if (env.Equals("test"))
                        {
                            RestClient.Env = LorvevoEnv.TEST;
                        }
                    }
                }
            }

            // AlreadyRunning receives the replace flag, so a link or Explorer launch is treated
            // differently from a plain second start.
            if (SingleInstance.AlreadyRunning(replace))
            {
                LogMessage("Aborting current process to avoid multiple instances");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            

            base.OnStartup(e);

           
                // AppCenter starts on a pool thread so the UI startup is not delayed; analytics
                // and crash reporting are both enabled.
                Task.Run(() =>
                {
                    AppCenter.Start("APP_CENTER_SECRET",
                                            typeof(Analytics), typeof(Crashes));
                }).SafeFireAndForget();
            

            // FindResource throws when the resource is missing, because the tray icon is required.
            NotifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            // An icon declared in resources shows only once created; false leaves Efficiency Mode off.
            NotifyIcon.ForceCreate(false);

            // A link download takes precedence over the replace path, so Explorer upload requests
            // are not read in that case.
            if (!string.IsNullOrEmpty(downloadId))
            {
                LogMessage("Download id: " + downloadId);
                Analytics?.LogEvent("DownloadRequestFromWebsite");
                await StartDownloadRequested(downloadId);
            }
            else if (replace)
            {
                LogMessage("Replacing previous instance");
                Analytics?.LogEvent("UploadRequestFromExplorer");
                // The requests are read and deleted in the same call, so each queued Explorer
                // upload is handled once.
                requests = await Database.GetAndDeleteExplorerUploadRequests();
            }

            bool showingForceUpdate = false;

            ResponseResultGeneric<string> resp = null;
            // The version check runs off the UI thread and only with internet access; otherwise
            // resp stays null.
            await Task.Run(async () =>
            {
                if (Utils.IsInternetAvailable())
                {
                    resp = await RestClient.GetLatestVersionXml(CancellationToken.None);
                }
            });

            try
            {
                // A fresh OK response clears the stored ForceUpdate flag and lets
                // ProcessVersionXml set it again. When it is set then, showingForceUpdate becomes
                // true without ShowForceUpdate being called here.
                if (resp != null && resp.Result != null && resp.StatusCode == HttpStatusCode.OK)
                {
                    AppSettings.Remove("ForceUpdate");
                    Utils.ProcessVersionXml(resp.Result);
                    if (AppSettings.GetValueOrDefault("ForceUpdate", false))
                    {
                        showingForceUpdate = true;
                    }
                }
                // Covers a flag stored by an earlier run, for example on an offline launch, in
                // which case the popup is shown here.
                if (!showingForceUpdate && AppSettings.GetValueOrDefault("ForceUpdate", false))
                {
                    ShowForceUpdate();
                    showingForceUpdate = true;
                }
            }
            catch (Exception e2)
            {
                // On an exception the launch goes on as if no update were required.
                Analytics?.LogException("OnStartup.CheckingForceUpdate", e2);
                showingForceUpdate = false;
            }

            // Unfinished downloads resume in the background for every kind of launch, including
            // startup and link launches.
            ResumeDownloadTasks().SafeFireAndForget();

            // Startup-shortcut launches, link downloads and mandatory updates end here without the
            // settings window.
            if (startup || downloadId != null || showingForceUpdate) { return; }

            // The window is built on the UI thread and opens in manual mode when Explorer upload
            // requests were queued, or on the settings page otherwise.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _settingsWindow = SettingsWindow.Instance;
                if (requests != null && requests.Count > 0)
                {
                    _settingsWindow.OpenManualMode(requests);
                }
                else
                {
                    _settingsWindow.OpenSettings();
                }
                _settingsWindow.Closing += this.SettingsWindow_Closing;
                _settingsWindow.Show();
                _settingsWindow.Activate();
                _settingsWindow.Focus();
            });
        }

        /// <summary>
        /// Cancels an earlier run, waits one second, and then rebuilds the file lists of download
        /// tasks whose analysis had not finished. Tasks with an album id are re-read as albums and
        /// the others as folders. An empty email is used when nobody is signed in. The
        /// queue-updated message is sent once at the end.
        /// </summary>
        public async Task ResumeDownloadTasks()
        {
            _ctsResumeDownloadTasks?.Cancel();
            _ctsResumeDownloadTasks?.Dispose();
            _ctsResumeDownloadTasks = new CancellationTokenSource();

            await Task.Delay(1000);

            var userPrefs = await GetCurrentUserPrefs();

            var tasks = await Database.GetTransferTasksToResumeAnalysis(userPrefs?.UserEmail ?? "");
            if (tasks != null && tasks.Count > 0)
            {
                var ct = _ctsResumeDownloadTasks.Token;

                Action updateQueueCallback = () =>
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                };

                foreach (TransferTask tT in tasks)
                {
                    if (!string.IsNullOrEmpty(tT.RemoteAlbumId))
                    {
                        await UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, RestClient, Database, TransfersService, tT.RemoteAlbumId, tT.Id, tT.DownloadFolder, userPrefs?.UserEmail ?? "");
                    }
                    else
                    {
                        await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, AppSettings, RestClient, Database, TransfersService, tT.RemoteFolderId, tT.Id, tT.DownloadFolder, userPrefs?.UserEmail ?? "", updateQueueCallback);
                    }
                }

                updateQueueCallback?.Invoke();
            }
        }

        public static void LogMessage(string message)
        {
        }

        /// <summary>
        /// Centres the popup in the work area by hand. Closing it or switching away from it shuts
        /// the whole application down, so the app cannot be used past a mandatory update.
        /// </summary>
        public static void ShowForceUpdate()
        {
            ForceUpdatePopup forceUpdatePopup = new ForceUpdatePopup();
            forceUpdatePopup.WindowStartupLocation = WindowStartupLocation.Manual;
            forceUpdatePopup.Deactivated += new EventHandler(ForceUpdateDeactivated);
            forceUpdatePopup.Closing += new CancelEventHandler(ForceUpdateClosing);

            forceUpdatePopup.Left = (SystemParameters.WorkArea.Width - forceUpdatePopup.Width) / 2;
            forceUpdatePopup.Top = (SystemParameters.WorkArea.Height - forceUpdatePopup.Height) / 2;

            forceUpdatePopup.Show();
            forceUpdatePopup.Activate();
        }

        /// <summary>
        /// Both handlers are detached before Shutdown, since Shutdown closes windows and would
        /// otherwise raise Closing or Deactivated again and call Shutdown recursively.
        /// </summary>
        private static void ForceUpdateClosing(object sender, CancelEventArgs e)
        {
            ((Window)sender).Deactivated -= new EventHandler(ForceUpdateDeactivated);
            ((Window)sender).Closing -= new CancelEventHandler(ForceUpdateClosing);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Same teardown as ForceUpdateClosing, reached when the popup loses focus.
        /// </summary>
        private static void ForceUpdateDeactivated(object sender, EventArgs e)
        {
            ((Window)sender).Deactivated -= new EventHandler(ForceUpdateDeactivated);
            ((Window)sender).Closing -= new CancelEventHandler(ForceUpdateClosing);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Fetches the exchange data for a link's id and parses it as XML under /data. A session
        /// node with a user gives a SessionInfo that later requests use. An album node becomes an
        /// album download task, a folder node becomes a folder task, and a files node becomes one
        /// task with each file queued directly. Files go to the user's DefaultDownload folder when
        /// set, or else to the known folder. Any exception is logged and the request is dropped.
        /// </summary>
        private async Task StartDownloadRequested(string downloadId)
        {
            try
            {
                string localFolder = SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0);
                var currentUserPrefs = await GetCurrentUserPrefs();
                if (!string.IsNullOrEmpty(currentUserPrefs?.DefaultDownload))
                {
                    localFolder = currentUserPrefs?.DefaultDownload;
                }

                var cts = new CancellationTokenSource();
                var ct = cts.Token;

                var exchangeData = await RestClient.GetExchangeData(downloadId, ct);
                if (!ct.IsCancellationRequested && exchangeData != null && exchangeData.Result?.Data != null && exchangeData.StatusCode == HttpStatusCode.OK)
                {
                    var respData = exchangeData.Result.Data;
                    XmlDocument loadingXmlDoc = new XmlDocument();
                    
                    // Characters that are not allowed in XML are removed first, since LoadXml
                    // throws XmlException on them.
                    loadingXmlDoc.LoadXml(UtilsDesktop.RemoveInvalidXmlChars(respData));

                    SessionInfo sessionInfo = null;
                    XmlNode sessionNode = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/session");
                    if (sessionNode != null)
                    {
                        var sessionId = sessionNode.Attributes["id"].Value;

                        if (!string.IsNullOrEmpty(sessionId))
                        {
                            var exchSessionInfo = await RestClient.GetSessionInfo(sessionId, ct);
                            // A session is used only when its info carries a user; otherwise
                            // requests go out without a specific session.
                            if (!ct.IsCancellationRequested && exchSessionInfo?.Result?.User != null)
                            {
                                sessionInfo = exchSessionInfo.Result;
                            }
                        }
                    }

                    var albumNode = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/album");
                    if (albumNode != null)
                    {
                        var remoteAlbumId = albumNode.Attributes["id"].Value;
                        var remoteAlbumLabel = albumNode.Attributes["label"].Value;

                        if (!string.IsNullOrEmpty(remoteAlbumId) && !string.IsNullOrEmpty(remoteAlbumLabel))
                        {
                            // The label is URL-unescaped and cleaned of characters Windows
                            // forbids, then made unique. Example: "My%20Trip" becomes "My Trip",
                            // and a different name when that folder already exists.
                            string albumFolderPath = Path.Combine(localFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(remoteAlbumLabel)));
                            albumFolderPath = UtilsDesktop.GetUniqueFolderPath(albumFolderPath);

                            string name = DesktopStrings.transfer_album_album_prefix + " " + Uri.UnescapeDataString(remoteAlbumLabel);
                            // The task row is created first so its id links every file the album
                            // analysis adds.
                            int taskId = await App.Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", name, null, remoteAlbumId, albumFolderPath);

                            await UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, App.RestClient, App.Database, App.TransfersService, remoteAlbumId, taskId, albumFolderPath, "", sessionInfo);
                        }
                    }
                    else
                    {
                        var folderNode = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/folder");
                        if (folderNode != null)
                        {
                            var remoteFolderId = folderNode.Attributes["id"].Value;
                            var remoteFolderLabel = folderNode.Attributes["label"].Value;

                            if (!string.IsNullOrEmpty(remoteFolderId) && !string.IsNullOrEmpty(remoteFolderLabel))
                            {
                                //ADD TASK
                                Action updateQueueCallback = () =>
                                {
                                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                };

                                // The transfers view opens before enumeration, so the user sees
                                // the queue while the folder is being read.
                                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                                string folderPath = Path.Combine(localFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(remoteFolderLabel)));
                                folderPath = UtilsDesktop.GetUniqueFolderPath(folderPath);

                                string name = DesktopStrings.transfer_folder_folder_prefix + " " + Uri.UnescapeDataString(remoteFolderLabel);
                                int taskId = await App.Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", name, remoteFolderId, null, folderPath);

                                await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, App.AppSettings, App.RestClient, App.Database, App.TransfersService, remoteFolderId, taskId, folderPath, "", updateQueueCallback, sessionInfo);
                                updateQueueCallback = null;
                            }
                        }
                        else
                        {
                            var filesNodes = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/files");

                            if (filesNodes != null)
                            {
                                // The task has no name or folder and is marked analysis-finished
                                // at once, because its whole file list is built right here.
                                int taskId = await App.Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", null, null, null, null);
                                await Database.SetTransferTaskAnalysisFinished(taskId);

                                foreach (XmlNode fileNode in filesNodes.ChildNodes)
                                {
                                    // Each child node must carry id and albumID attributes; files
                                    // whose lookup fails or is cancelled are skipped.
                                    var remoteFileId = (fileNode.Attributes["id"].Value);
                                    if (!string.IsNullOrEmpty(remoteFileId))
                                    {
                                        var fileResp = await RestClient.GetFile(remoteFileId, ct, sessionInfo);
                                        if (!ct.IsCancellationRequested && fileResp.StatusCode == HttpStatusCode.OK && fileResp.Result != null)
                                        {
                                            var fileInfo = fileResp.Result;
                                            // Queued as not transferred with zero bytes loaded, so
                                            // the transfers service downloads it from the
                                            // beginning. The file is tied to the link's session
                                            // through SpecificSessionID and to no local user.
                                            var ftt = new FileToTransfer
                                            {
                                                TransferTaskId = taskId,
                                                RemoteAlbumId = fileNode.Attributes["albumID"].Value,
                                                RemoteFileId = fileInfo.FileId,
                                                Checksum = fileInfo.Checksum?.ChecksumStr,
                                                Status = (int)FileToTransferStatus.Waiting,
                                                FileSize = fileInfo.Size,
                                                DownloadUrl = fileInfo.Links?.Original,
                                                LocalFolderPath = localFolder,
                                                FileName = Path.Combine(localFolder, UtilsDesktop.ReplaceInvalidFileNameChars(fileInfo.Name)),
                                                DownloadThumbUrl = fileInfo.Links?.Small,
                                                User = "",
                                                SpecificSessionID = sessionInfo?.SessionId,
                                                BytesLoaded = 0,
                                                CreatedDate = DateTime.UtcNow
                                            };

                                            await Database.AddFileToTransfer(ftt);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Sent after every successful lookup, including when no album, folder or files
                    // node was found.
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                    if (NotifyIconViewModel.Instance != null)
                    {
                        NotifyIconViewModel.Instance.ShowTransfersCommand.Execute(null);
                    }
                }
            }
            catch (Exception e)
            {
                Analytics.LogException("App.StartDownloadRequested", e);
            }
        }

        /// <summary>
        /// Disposing the icon removes it from the notification area before the process exits.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            NotifyIcon.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Built on first access; the callback passed in runs Logout in the background.
        /// </summary>
        public static DesktopRestClient RestClient
        {
            get
            {
                if (_restClient == null)
                {
                    _restClient = new DesktopRestClient(AppSettings, new HasInternetConnection(Utils.IsInternetAvailable), () =>
                    {
                        Logout().SafeFireAndForget();
                    });
                }
                return _restClient;
            }
        }

        /// <summary>
        /// PublicationOnly lets concurrent first accesses run the factory more than once, but all
        /// of them get the one value that is published. The setter swaps the source for all later
        /// reads.
        /// </summary>
        public static ISettings AppSettings
        {
            get
            {
                if (_appSettings == null)
                {
                    _appSettings = new Lazy<ISettings>(() => CrossSettings.Current, System.Threading.LazyThreadSafetyMode.PublicationOnly);
                }
                return _appSettings.Value;
            }
            set
            {
                _appSettings = new Lazy<ISettings>(() => value, System.Threading.LazyThreadSafetyMode.PublicationOnly);
            }
        }

        /// <summary>
        /// Ends the session on the server and removes the stored login keys, then clears the
        /// current user in the database. It detaches and cancels the backup and jobs workers
        /// without waiting for them and drops the user-specific services. The transfers service is
        /// kept with no user and no backup service. IsInitialized becomes false so OnLoggedIn can
        /// rebuild everything.
        /// </summary>
        public static async Task Logout()
        {
            await RestClient.DeleteSessionId();

            AppSettings.Remove("session_id");
            AppSettings.Remove("login_token");
            AppSettings.Remove("login_type");
            AppSettings.Remove("space_name");
            AppSettings.Remove("guest_user");
            AppSettings.Remove("user_email");

            await Database.UpdateCurrentUser("", System.Reflection.Assembly.GetExecutingAssembly().Location);

            if (_backupWorker != null)
            {
                // Detaching the completion handler stops a cancelled pass from entering the
                // 30-minute restart logic.
                _backupWorker.DoWork -= Instance.BackupWorker_DoWork;
                _backupWorker.RunWorkerCompleted -= Instance.BackupWorker_RunWorkerCompleted;
                _backupWorker.CancelAsync();
                _backupWorker = null;
            }

            if (_jobsWorker != null)
            {
                _jobsWorker.DoWork -= Instance.JobsWorker_DoWork;
                _jobsWorker?.CancelAsync();
                _jobsWorker = null;
            }

            _backupService = null;
            _jobsService = null;
            if (_transfersService != null)
            {
                _transfersService?.SetUser("");
                _transfersService?.SetBackupService(null);
            }
            _currentUserPrefs = null;

            WeakReferenceMessenger.Default.Unregister<RefreshIconOverlayMessage>(Instance);

            IsInitialized = false;
        }

        /// <summary>
        /// Creates a shortcut in the user's Startup folder that passes STARTUP, so a launch at
        /// logon stays in the tray. An existing shortcut is left untouched, and errors are logged.
        /// </summary>
        public static void CreateShortcut()
        {
            try
            {
                string shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutName + ".lnk");
                FileInfo fileInf = new FileInfo(shortcutLocation);
                if (fileInf.Exists)
                {
                    return;
                }

                string applicationLocation = Assembly.GetExecutingAssembly().Location;

                string applicationDescription = "";
                try
                {
                    // Indexing [0] throws when the assembly has no description attribute; the
                    // empty catch keeps the fallback description.
                    applicationDescription = ((AssemblyDescriptionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description;
                }
                catch { }

                if (applicationDescription == null || applicationDescription.Trim() == string.Empty)
                {
                    applicationDescription = "Launch " + ShortcutName;
                }

                // Uses the Windows Script Host COM object; the shortcut file is written only when
                // Save runs.
                WshShell shell = new WshShell();
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);

                shortcut.TargetPath = applicationLocation;
                shortcut.Description = applicationDescription;
                shortcut.Arguments = StartupArg;

                shortcut.Save();
            }
            catch (Exception e)
            {
                Analytics?.LogException("SettingsViewModel.CreateShortcut", e);
            }
        }
    }
}
