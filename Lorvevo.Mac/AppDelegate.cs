/*
 * Hosts the status-bar app's lifetime, as App does on Windows. DidFinishLaunching puts up the
 * status item and its menu and runs Init, which opens the local SQLite database and creates the
 * transfers service and its worker for any launch, then, only when a session and email are stored,
 * loads that user's preferences and creates the backup and jobs services and workers. Then it
 * handles a lorvevo:// link (a download, or the Finder's upload requests), checks for a mandatory
 * update, resumes downloads and shows the settings window unless the app was started as a login
 * item, by a download link or with a mandatory update pending. All services, workers and the
 * cached preferences are static and shared. Logout removes the user-specific part and clears
 * IsInitialized so that StartBackupServices can run Init again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using CoreGraphics;
using Foundation;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.Services;
using Lorvevo.Mac.Windows;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Microsoft.Maui.Storage;
using ServiceManagement;

namespace Lorvevo.Mac
{
    [Register("AppDelegate")]
    public partial class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Scheme of the links that the website (downloads) and the Finder extension (uploads)
        /// open the app with.
        /// </summary>
        public const string UrlArg = "lorvevo://";

        /// <summary>
        /// Bundle id of the Finder Sync extension, and the distributed notification it listens to
        /// for badge refreshes.
        /// </summary>
        const string FinderExtensionId = "digitalphoto.lorvevo.mac.FinderSync";
        const string RefreshIconOverlayNotification = "digitalphoto.lorvevo.mac.RefreshIconOverlay";

        /// <summary>
        /// Apple event codes: the launch event's keyAEPropData is keyAELaunchedAsLogInItem when the
        /// system started the app at login.
        /// </summary>
        const uint KeyAEPropData = 0x70726474;
        const uint KeyAELaunchedAsLogInItem = 0x6C676974;

        private static BackupService _backupService;
        private static JobsService _jobsService;
        private static TransfersService _transfersService;
        private static AnalyticsService _analyticsService;

        private static BackgroundWorker _backupWorker;
        private static BackgroundWorker _jobsWorker;
        private static BackgroundWorker _transfersWorker;

        private static DesktopRestClient _restClient;
        private static IPreferences _appSettings;
        private static LorvevoDatabase _database;

        private static UserPreferences _currentUserPrefs;

        private static SettingsWindowController _settingsWindowController;
        private static TransfersWindowController _transfersWindowController;
        private static ForceUpdateWindow _forceUpdateWindow;
        private static NSMenuItem _pauseMenuItem;

        private static CancellationTokenSource _ctsResumeDownloadTasks;
        private static SemaphoreSlim userPrefsLocker = new SemaphoreSlim(1, 1);
        private static CancellationTokenSource _ctsWaitRestartBackup;

        /// <summary>
        /// A link that arrives before DidFinishLaunching is kept here and handled there.
        /// </summary>
        private bool _launched;
        private string _downloadId;
        private bool _replace;

        public static bool IsInitialized;

        public static AppDelegate Instance { get; private set; }

        public static NSStatusItem StatusItem { get; private set; }

        public static TransfersService TransfersService => _transfersService;

        public static BackupService BackupService => _backupService;

        public static LorvevoDatabase Database => _database;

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

        public static IPreferences AppSettings
        {
            get
            {
                if (_appSettings == null)
                {
                    _appSettings = new PreferencesMac();
                }
                return _appSettings;
            }
        }

        public AppDelegate()
        {
            Instance = this;
        }

        #region Launch

        public override async void DidFinishLaunching(NSNotification notification)
        {
            // A launch at login keeps the settings window closed, like the STARTUP argument on
            // Windows.
            var launchEvent = NSAppleEventManager.SharedAppleEventManager.CurrentAppleEvent;
            bool startup = launchEvent?.ParamDescriptorForKeyword(KeyAEPropData)?.EnumCodeValue() == KeyAELaunchedAsLogInItem;

            VersionTrackingMac.Track();

            WeakReferenceMessenger.Default.Register<TransfersAddedAutoMessage>(this, (r, m) =>
            {
                InvokeOnMainThread(() => OpenTransfersWindow());
            });

            await Init();
            CreateStatusItem();
            _launched = true;

            // A link download takes precedence, so the Finder's upload requests are not read in
            // that case.
            List<ExplorerUploadRequests> requests = null;
            if (!string.IsNullOrEmpty(_downloadId))
            {
                Analytics?.LogEvent("DownloadRequestFromWebsite");
                await StartDownloadRequested(_downloadId);
            }
            else if (_replace)
            {
                Analytics?.LogEvent("UploadRequestFromExplorer");
                requests = await Database.GetAndDeleteExplorerUploadRequests();
            }

            bool showingForceUpdate = false;

            ResponseResultGeneric<string> resp = null;
            await Task.Run(async () =>
            {
                if (Utils.IsInternetAvailable())
                {
                    resp = await RestClient.GetLatestVersionXml(CancellationToken.None, "MacAppVersion.xml");
                }
            });

            try
            {
                // A fresh answer clears the stored flag and lets ProcessVersionXml set it again
                // and show the popup.
                if (resp != null && resp.Result != null && resp.StatusCode == HttpStatusCode.OK)
                {
                    AppSettings.Remove("ForceUpdate");
                    Utils.ProcessVersionXml(resp.Result);
                    if (AppSettings.Get("ForceUpdate", false))
                    {
                        showingForceUpdate = true;
                    }
                }
                // Covers a flag stored by an earlier run, for example on an offline launch.
                if (!showingForceUpdate && AppSettings.Get("ForceUpdate", false))
                {
                    ShowForceUpdate();
                    showingForceUpdate = true;
                }
            }
            catch (Exception e)
            {
                Analytics?.LogException("AppDelegate.CheckingForceUpdate", e);
                showingForceUpdate = false;
            }

            ResumeDownloadTasks().SafeFireAndForget();

            if (startup || _downloadId != null || showingForceUpdate) { return; }

            OpenSettingsWindow();
            OpenUploadRequests(requests);
        }

        /// <summary>
        /// lorvevo:// links: an env value of dev or test switches the environment, a link about a
        /// download carries the exchange id of what to download, and any other link tells the app
        /// to read the upload requests the Finder extension queued in the database.
        /// </summary>
        public override async void OpenUrls(NSApplication application, NSUrl[] urls)
        {
            var str = urls?.FirstOrDefault(x => x.AbsoluteString.StartsWith(UrlArg))?.AbsoluteString;
            if (str == null) { return; }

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
            string downloadId = str.Contains("download") ? HttpUtility.ParseQueryString(uri.Query).Get("id") : null;

            if (!_launched)
            {
                _downloadId = downloadId;
                _replace = true;
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(downloadId))
                {
                    Analytics?.LogEvent("DownloadRequestFromWebsite");
                    await StartDownloadRequested(downloadId);
                }
                else
                {
                    Analytics?.LogEvent("UploadRequestFromExplorer");
                    var requests = await Database.GetAndDeleteExplorerUploadRequests();
                    OpenSettingsWindow();
                    OpenUploadRequests(requests);
                }
            }
            catch (Exception e)
            {
                Analytics.LogException("AppDelegate.OpenUrls", e);
            }
        }

        /// <summary>
        /// Runs again after sign-in; Logout has cleared IsInitialized, so the user-specific part
        /// runs again, while the null checks keep the database and transfers service that already
        /// exist.
        /// </summary>
        public static async Task StartBackupServices()
        {
            await Instance.Init();
        }

        private async Task Init()
        {
            if (IsInitialized) { return; }

            // When the database file is missing, all stored settings are cleared, so a session or
            // email left over from an earlier install is not used without its data. LorvevoDatabase
            // also looks for the file under .local/share.
            string dbFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".lorvevo", "lorvevo_transfer", "LorvevoSQLite.db3");
            if (_database == null && !File.Exists(dbFile) && !File.Exists(dbFile.Replace("Library/Application Support", ".local/share")))
            {
                AppSettings.Clear();
            }

            if (_database == null)
            {
                // The database signals readiness through its Initialized event; awaiting it keeps
                // the services below from using it before its tables exist.
                TaskCompletionSource<bool> tcsDB = new TaskCompletionSource<bool>();
                _database = new LorvevoDatabase(LorvevoDatabase.DatabaseDeviceType.Mac, VersionTrackingMac.IsFirstLaunchEver);
                _database.Initialized += (s, e) =>
                {
                    tcsDB.SetResult(true);
                };

                await tcsDB.Task;
            }

            string sessionId = AppSettings.Get("session_id", "");
            string userEmail = AppSettings.Get("user_email", "");

            // Without a session the email is ignored, so the transfers service runs with no user.
            if (string.IsNullOrEmpty(sessionId))
            {
                userEmail = "";
            }

            if (_transfersService == null)
            {
                _transfersService = new TransfersService(Database, new HasInternetConnection(Utils.IsInternetAvailable), _backupService, RestClient, userEmail ?? "", Analytics);
                _transfersWorker = new BackgroundWorker();
                _transfersWorker.DoWork += TransfersWorker_DoWork;
                _transfersWorker.RunWorkerCompleted += TransfersWorker_RunWorkerCompleted;
                _transfersWorker.WorkerSupportsCancellation = true;
                if (!AppSettings.Get("PAUSED", false))
                {
                    _transfersWorker.RunWorkerAsync();
                }
            }
            else
            {
                _transfersService.SetUser(userEmail);
            }

            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(userEmail))
            {
                return;
            }

            // Other code asks for a Finder badge refresh of a path; Logout unregisters.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(this, (r, m) =>
            {
                RefreshIconOverlayForPath(m.Value);
            });

            _currentUserPrefs = await Database.GetDesktopUserPreferences(userEmail, "<-|#|->", GetDownloadsDefaultFolder());

            if (_backupService == null)
            {
                var detector = new FileSystemChangesDetectorMac(BackupService.HIDDEN_FOLDER);
                _backupService = new BackupService(Database, RestClient, _currentUserPrefs, Analytics, detector);
                _transfersService?.SetBackupService(_backupService);
                _jobsService = new JobsService(Database, new HasInternetConnection(Utils.IsInternetAvailable), _backupService, Analytics, _currentUserPrefs);
            }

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

            if (_currentUserPrefs != null && _currentUserPrefs.SyncModeOn)
            {
                _jobsWorker.RunWorkerAsync();
                _backupWorker.RunWorkerAsync();
            }

            // Registering an app that is already a login item changes nothing.
            if (_currentUserPrefs != null && _currentUserPrefs.LaunchStartup)
            {
                SMAppService.MainApp.Register();
            }

            IsInitialized = true;
        }

        #endregion

        #region Preferences

        /// <summary>
        /// Returns the cached preferences when they belong to the stored "user_email", or else
        /// loads them from the database. It returns null when email or session is empty, or when
        /// loading throws; the exception is logged first.
        /// </summary>
        public static async Task<UserPreferences> GetCurrentUserPrefs()
        {
            await userPrefsLocker.WaitAsync();
            try
            {
                var currentUserEmail = AppSettings.Get("user_email", "");
                if (_currentUserPrefs == null || !_currentUserPrefs.UserEmail.Equals(currentUserEmail))
                {
                    var sessionId = AppSettings.Get("session_id", "");
                    if (string.IsNullOrEmpty(currentUserEmail) || string.IsNullOrEmpty(sessionId)) { return null; }

                    _currentUserPrefs = await Database.GetDesktopUserPreferences(currentUserEmail, "<-|#|->", GetDownloadsDefaultFolder());
                }
                return _currentUserPrefs;
            }
            catch (Exception e)
            {
                Analytics.LogException("AppDelegate.GetCurrentUserPrefs", e);
                return null;
            }
            finally
            {
                userPrefsLocker.Release();
            }
        }

        /// <summary>
        /// Persists the shared cached preferences, including changes made to the object in memory.
        /// </summary>
        public static async Task SaveCurrentUserPrefs()
        {
            await Database.SaveUserPreferences(_currentUserPrefs);
        }

        private static string GetDownloadsDefaultFolder()
        {
            return NSFileManager.DefaultManager.GetUrls(NSSearchPathDirectory.DownloadsDirectory, NSSearchPathDomain.User)[0].Path;
        }

        /// <summary>
        /// Makes the app a login item, or stops it being one, as the LaunchStartup preference says.
        /// </summary>
        public static async Task UpdateAppStartup()
        {
            var prefs = await GetCurrentUserPrefs();
            if (prefs == null) { return; }

            if (prefs.LaunchStartup)
            {
                SMAppService.MainApp.Register();
            }
            else
            {
                SMAppService.MainApp.Unregister();
            }
        }

        /// <summary>
        /// Only French, Spanish, Italian and German are used as they are; the first preferred
        /// language is taken, or English when it is not a known culture.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            var language = NSLocale.PreferredLanguages.FirstOrDefault() ?? "en";
            try
            {
                return new CultureInfo(language.Replace("_", "-"));
            }
            catch (CultureNotFoundException)
            {
                return new CultureInfo("en");
            }
        }

        #endregion

        #region Workers

        /// <summary>
        /// Blocks the worker thread until the jobs service finishes; the service receives the
        /// worker that CancelAsync signals.
        /// </summary>
        private void JobsWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _jobsService?.Start(_jobsWorker).Wait();
        }

        /// <summary>
        /// After each backup pass it waits 30 minutes and starts the next one if sync is still on.
        /// The previous wait is cancelled first, so only one restart is pending.
        /// </summary>
        private async void BackupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UserPreferences userPrefs = await GetCurrentUserPrefs();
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

            if (!IsInitialized || ct.IsCancellationRequested) { return; }

            if (userPrefs.SyncModeOn && !_backupWorker.IsBusy)
            {
                _backupWorker.RunWorkerAsync();
            }
        }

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
            if (!AppSettings.Get("PAUSED", false) && !_transfersWorker.IsBusy)
            {
                _transfersWorker.RunWorkerAsync();
            }
        }

        private void TransfersWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _transfersService?.Start(_transfersWorker).Wait();
        }

        /// <summary>
        /// Cancels the current backup pass and any pending 30-minute wait, polls every 100 ms until
        /// the worker is idle, and then starts a new pass.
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
        /// cancels both the service and the worker. The status menu's Pause/Resume item follows.
        /// </summary>
        public static void TransfersPausedChanged()
        {
            if (_transfersService == null) { return; }

            var isPaused = AppSettings.Get("PAUSED", false);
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
            UpdateContextMenu();
        }

        /// <summary>
        /// Reads SyncModeOn from the cached preferences, so the caller must update them first; it
        /// does nothing until Init has finished for a signed-in user.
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
        /// Cancels an earlier run, waits one second, and then rebuilds the file lists of download
        /// tasks whose analysis had not finished. Tasks with an album id are re-read as albums and
        /// the others as folders.
        /// </summary>
        public async Task ResumeDownloadTasks()
        {
            _ctsResumeDownloadTasks?.Cancel();
            _ctsResumeDownloadTasks?.Dispose();
            _ctsResumeDownloadTasks = new CancellationTokenSource();

            await Task.Delay(1000);

            var userPrefs = await GetCurrentUserPrefs();
            var userEmail = userPrefs?.UserEmail ?? "";

            var tasks = await Database.GetTransferTasksToResumeAnalysis(userEmail);
            if (tasks != null && tasks.Count > 0)
            {
                var ct = _ctsResumeDownloadTasks.Token;

                Action updateQueueCallback = () =>
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                };

                foreach (TransferTask transferTask in tasks)
                {
                    if (!string.IsNullOrEmpty(transferTask.RemoteAlbumId))
                    {
                        await UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, RestClient, Database, TransfersService, transferTask.RemoteAlbumId, transferTask.Id, transferTask.DownloadFolder, userEmail);
                    }
                    else
                    {
                        await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, AppSettings, RestClient, Database, TransfersService, transferTask.RemoteFolderId, transferTask.Id, transferTask.DownloadFolder, userEmail, updateQueueCallback);
                    }
                }

                updateQueueCallback?.Invoke();
            }
        }

        #endregion

        #region Session

        /// <summary>
        /// Ends the session on the server and removes the stored login keys, then clears the
        /// current user in the database. It detaches and cancels the backup and jobs workers
        /// without waiting for them and drops the user-specific services. The transfers service is
        /// kept with no user and no backup service.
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

        #endregion

        #region Windows

        /// <summary>
        /// Shows the settings window, which routes itself to the login or the main tabs when first
        /// built; it is kept for the app's life, as its navigation stack is static, so a closed
        /// window shows again as it was left.
        /// </summary>
        public static void OpenSettingsWindow()
        {
            if (_settingsWindowController == null)
            {
                _settingsWindowController = (SettingsWindowController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("SettingsWindowController");
            }
            _settingsWindowController.ShowWindow(Instance);
        }

        public static void CloseSettingsWindow()
        {
            _settingsWindowController?.Close();
        }

        /// <summary>
        /// Shows the transfers window under the status item; it closes itself when it loses focus.
        /// </summary>
        public static void OpenTransfersWindow()
        {
            if (_transfersWindowController == null)
            {
                _transfersWindowController = (TransfersWindowController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("TransfersWindowController");
                _transfersWindowController.WindowWillClose += TransfersWindowController_WindowWillClose;
            }
            _transfersWindowController.ShowWindow(Instance);
        }

        private static void TransfersWindowController_WindowWillClose(object sender, EventArgs e)
        {
            _transfersWindowController.WindowWillClose -= TransfersWindowController_WindowWillClose;
            _transfersWindowController = null;
        }

        /// <summary>
        /// Centres the popup on the screen. Closing it or switching away from it quits the whole
        /// app, so the app cannot be used past a mandatory update.
        /// </summary>
        public static void ShowForceUpdate()
        {
            nfloat width = 500;
            nfloat height = 260;
            var frame = new CGRect((NSScreen.MainScreen.Frame.Width - width) / 2, (NSScreen.MainScreen.Frame.Height - height) / 2, width, height);
            _forceUpdateWindow = new ForceUpdateWindow(frame, NSWindowStyle.Closable, NSBackingStore.Buffered, false);
            _forceUpdateWindow.WillClose += ForceUpdateWindow_Closed;
            _forceUpdateWindow.DidResignKey += ForceUpdateWindow_Closed;

            NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
            _forceUpdateWindow.MakeKeyAndOrderFront(Instance);
        }

        /// <summary>
        /// Both handlers are detached before Terminate, which would otherwise raise them again.
        /// </summary>
        private static void ForceUpdateWindow_Closed(object sender, EventArgs e)
        {
            _forceUpdateWindow.WillClose -= ForceUpdateWindow_Closed;
            _forceUpdateWindow.DidResignKey -= ForceUpdateWindow_Closed;
            NSApplication.SharedApplication.Terminate(Instance);
        }

        /// <summary>
        /// Goes from the main tabs to the manual transfers tab, when asked to and the settings
        /// window shows the main tabs of a signed-in user; returns that tab, or null.
        /// </summary>
        private static ManualModeViewController OpenManualMode(bool navigate)
        {
            if (navigate && SettingsWindowController.CurrentViewController is MainTabViewController mainTab)
            {
                mainTab.SelectTab(1);
                return mainTab.CurrentTabController as ManualModeViewController;
            }
            return null;
        }

        /// <summary>
        /// Files go to the upload screen as files; when only folders were sent, every file under
        /// them is uploaded keeping its folders. Each path is taken once.
        /// </summary>
        private static void OpenUploadRequests(List<ExplorerUploadRequests> requests)
        {
            if (requests == null || requests.Count == 0 || OpenManualMode(true) == null) { return; }

            SettingsWindowController.PushViewController("ManualUploadVC");
            var uploadVC = (ManualUploadViewController)SettingsWindowController.CurrentViewController;

            var fileUploads = requests.Where(w => w.IsFolder == false).GroupBy(g => g.Path).Select(grp => grp.First().Path).ToList();
            if (fileUploads.Count > 0)
            {
                uploadVC.ChooseDestination(fileUploads);
            }
            else
            {
                var transfers = new List<FileToTransfer>();
                foreach (var folderUpload in requests.Where(w => w.IsFolder == true).GroupBy(g => g.Path).Select(grp => grp.First().Path))
                {
                    DirectoryInfo di = new DirectoryInfo(folderUpload);
                    Utils.CreateTransfersForFolder(di, di.Name, transfers);
                }
                uploadVC.ChooseDestination(transfers);
            }
        }

        #endregion

        #region Status item

        /// <summary>
        /// The status item's menu: transfers, upload, download, my space, pause or resume,
        /// settings and exit, as the tray menu on Windows.
        /// </summary>
        private void CreateStatusItem()
        {
            StatusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Square);
            StatusItem.Button.Image = NSImage.ImageNamed("status_icon");
            StatusItem.Button.ToolTip = DesktopStrings.context_tooltip;

            var menu = new NSMenu();
            menu.AddItem(new NSMenuItem(DesktopStrings.transfer_window_title, (s, e) => OpenTransfersWindow()));
            menu.AddItem(new NSMenuItem(DesktopStrings.context_item_upload, (s, e) =>
            {
                var wasClosed = _settingsWindowController?.Window.IsVisible != true;
                OpenSettingsWindow();
                if (OpenManualMode(wasClosed) != null)
                {
                    SettingsWindowController.PushViewController("ManualUploadVC");
                }
            }));
            menu.AddItem(new NSMenuItem(DesktopStrings.context_item_download, (s, e) =>
            {
                var wasClosed = _settingsWindowController?.Window.IsVisible != true;
                OpenSettingsWindow();
                OpenManualMode(wasClosed)?.RequestDownload();
            }));
            menu.AddItem(new NSMenuItem(DesktopStrings.context_item_my_space, (s, e) =>
            {
                try
                {
                    OpenMySpace();
                }
                catch (Exception ex)
                {
                    Analytics.LogException("AppDelegate.MySpace", ex);
                }
            }));
            _pauseMenuItem = new NSMenuItem(string.Empty, (s, e) =>
            {
                AppSettings.Set("PAUSED", !AppSettings.Get("PAUSED", false));
                TransfersPausedChanged();
            });
            menu.AddItem(_pauseMenuItem);
            menu.AddItem(new NSMenuItem(DesktopStrings.context_item_settings, (s, e) => OpenSettingsWindow()));
            menu.AddItem(NSMenuItem.SeparatorItem);
            menu.AddItem(new NSMenuItem(DesktopStrings.context_item_exit, (s, e) => NSApplication.SharedApplication.Terminate(this)));
            StatusItem.Menu = menu;

            UpdateContextMenu();
        }

        private static void UpdateContextMenu()
        {
            if (_pauseMenuItem != null)
            {
                _pauseMenuItem.Title = AppSettings.Get("PAUSED", false) ? DesktopStrings.context_item_start : DesktopStrings.context_item_pause;
            }
        }

        public void OpenMySpace()
        {
            var sessionId = AppSettings.Get("session_id", "");
            var spaceName = AppSettings.Get("space_name", "");
            NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://private." + RestClient.EnvPrefix + "photospace.example/users/" + spaceName + "/folders" + "?sessionid=" + sessionId));
        }

        #endregion

        #region Finder

        /// <summary>
        /// Tells the Finder extension to redraw the badges of a path, or of every folder for an
        /// empty path.
        /// </summary>
        private void RefreshIconOverlayForPath(string path)
        {
            NSDistributedNotificationCenter.DefaultCenter.PostNotificationName(RefreshIconOverlayNotification, path ?? string.Empty);
        }

        /// <summary>
        /// Turning the extension off and on again makes Finder load it anew, so it reads the
        /// BADGES_OFF setting again.
        /// </summary>
        public async Task RestartFinderExtension()
        {
            foreach (var election in new[] { "ignore", "use" })
            {
                using (var process = Process.Start("/usr/bin/pluginkit", "-e " + election + " -i " + FinderExtensionId))
                {
                    await process.WaitForExitAsync();
                }
            }
        }

        #endregion

        #region Link downloads

        /// <summary>
        /// Fetches the exchange data for a link's id and parses it as XML under /data. A session
        /// node with a user gives a SessionInfo that later requests use. An album node becomes an
        /// album download task, a folder node becomes a folder task, and a files node becomes one
        /// task with each file queued directly. Files go to the user's DefaultDownload folder when
        /// set, or else to Downloads. Any exception is logged and the request is dropped.
        /// </summary>
        private async Task StartDownloadRequested(string downloadId)
        {
            try
            {
                string localFolder = GetDownloadsDefaultFolder();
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
                    loadingXmlDoc.LoadXml(UtilsDesktop.RemoveInvalidXmlChars(respData));

                    SessionInfo sessionInfo = null;
                    XmlNode sessionNode = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/session");
                    if (sessionNode != null)
                    {
                        var sessionId = sessionNode.Attributes["id"].Value;

                        if (!string.IsNullOrEmpty(sessionId))
                        {
                            var exchSessionInfo = await RestClient.GetSessionInfo(sessionId, ct);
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
                            string albumFolderPath = Path.Combine(localFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(remoteAlbumLabel)));
                            albumFolderPath = UtilsDesktop.GetUniqueFolderPath(albumFolderPath);

                            string name = DesktopStrings.transfer_album_album_prefix + " " + Uri.UnescapeDataString(remoteAlbumLabel);
                            int taskId = await Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", name, null, remoteAlbumId, albumFolderPath);

                            await UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, RestClient, Database, TransfersService, remoteAlbumId, taskId, albumFolderPath, "", sessionInfo);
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
                                Action updateQueueCallback = () =>
                                {
                                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                                };

                                // The transfers window opens before enumeration, so the user sees
                                // the queue while the folder is being read.
                                OpenTransfersWindow();

                                string folderPath = Path.Combine(localFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(remoteFolderLabel)));
                                folderPath = UtilsDesktop.GetUniqueFolderPath(folderPath);

                                string name = DesktopStrings.transfer_folder_folder_prefix + " " + Uri.UnescapeDataString(remoteFolderLabel);
                                int taskId = await Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", name, remoteFolderId, null, folderPath);

                                await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, AppSettings, RestClient, Database, TransfersService, remoteFolderId, taskId, folderPath, "", updateQueueCallback, sessionInfo);
                            }
                        }
                        else
                        {
                            var filesNodes = loadingXmlDoc.DocumentElement.SelectSingleNode("/data/files");

                            if (filesNodes != null)
                            {
                                // The task is marked analysis-finished at once, because its whole
                                // file list is built right here.
                                int taskId = await Database.AddTransferTask("", TransferType.DownloadFilesAlbum, false, -1, "", null, null, null, null);
                                await Database.SetTransferTaskAnalysisFinished(taskId);

                                foreach (XmlNode fileNode in filesNodes.ChildNodes)
                                {
                                    var remoteFileId = (fileNode.Attributes["id"].Value);
                                    if (!string.IsNullOrEmpty(remoteFileId))
                                    {
                                        var fileResp = await RestClient.GetFile(remoteFileId, ct, sessionInfo);
                                        if (!ct.IsCancellationRequested && fileResp.StatusCode == HttpStatusCode.OK && fileResp.Result != null)
                                        {
                                            var fileInfo = fileResp.Result;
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

                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    OpenTransfersWindow();
                }
            }
            catch (Exception e)
            {
                Analytics.LogException("AppDelegate.StartDownloadRequested", e);
            }
        }

        #endregion
    }
}
