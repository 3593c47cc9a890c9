/*
 * Drives the account page: it shows subscription storage usage, checks for and installs
 * application updates, opens account web pages and the EULA, logs out, and queues a download of
 * the whole space. The constructor binds each command and starts Init. Init loads the subscription
 * and then the storage figures from App.RestClient, retrying each until it succeeds, then marks
 * the page initialized and runs a silent update check. Derived display properties are refreshed by
 * explicit OnPropertyChanged calls in the setters they depend on. Two static fields let a newly
 * created instance learn that a download-all started by an earlier instance is still running.
 */
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Lorvevo.Windows.Pages;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    class AccountViewModel : BaseViewModel
    {

        #region Public View Property

        public Command LogoutCommand { get; private set; }
        public Command SubscriptionsCommand { get; private set; }
        public Command SearchUpdateCommand { get; private set; }
        public Command UpdateCommand { get; private set; }
        public Command CloseCommand { get; private set; }
        public Command EulaCommand { get; private set; }
        public Command TermsCommand { get; private set; }
        public Command PrivacyCommand { get; private set; }
        public Command EditCommand { get; private set; }
        public Command ContactUsCommand { get; private set; }
        public Command DownloadAllCommand { get; private set; }
        public Command ClosePopupCommand { get; private set; }
        public MainTabViewModel MainTabVM => MainTabViewModel.Instance;
        public string AppVersion
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1} (build {2})", version.Major, version.Minor, version.Build);
            }
        }
        /// <summary>
        /// This flag is static so it outlives the page instance: Init copies it into
        /// IsProcessingDownloadAll, and the finally block of OnDownloadAll clears it.
        /// </summary>
        private static bool _staticProcessingDownloadAll = false;
        /// <summary>
        /// Each Init replaces this with a callback bound to its own instance, so when a
        /// download-all finishes only the most recently initialized instance has
        /// IsProcessingDownloadAll cleared.
        /// </summary>
        private static Action _finishedProcessingDownloadAll = null;

        #endregion Public View Property

        #region Public View Properties

        bool? _unlimitedAccount;
        /// <summary>
        /// This stays null until SetSubscription finishes, and SpaceUsedText shows unlimited
        /// storage only when it is true.
        /// </summary>
        public bool? UnlimitedAccount
        {
            get { return _unlimitedAccount; }
            set { SetProperty(ref _unlimitedAccount, value); }
        }

        bool _searchingUpdate;
        public bool SearchingUpdate
        {
            get { return _searchingUpdate; }
            set
            {
                SetProperty(ref _searchingUpdate, value);
                // ShowNewAvailable has no field and is computed from this and UpToDate, so both
                // setters raise its change notice.
                OnPropertyChanged(nameof(ShowNewAvailable));
            }
        }

        bool _showingAlreadyDownloadingAllPopup;
        public bool ShowingAlreadyDownloadingAllPopup
        {
            get
            {
                return _showingAlreadyDownloadingAllPopup;
            }
            set
            {
                SetProperty(ref _showingAlreadyDownloadingAllPopup, value);
            }
        }


        public bool ShowNewAvailable
        {
            get { return !UpToDate && !SearchingUpdate; }
        }

        bool _downloading;
        public bool Downloading
        {
            get { return _downloading; }
            set
            {
                SetProperty(ref _downloading, value);
            }
        }

        bool _isProcessingDownloadAll;
        public bool IsProcessingDownloadAll
        {
            get
            {
                return _isProcessingDownloadAll;
            }
            set
            {
                SetProperty(ref _isProcessingDownloadAll, value);
            }
        }

        bool _upToDate;
        public bool UpToDate
        {
            get { return _upToDate; }
            set
            {
                SetProperty(ref _upToDate, value);
                OnPropertyChanged(nameof(ShowNewAvailable));
            }
        }

        bool _initialized;
        public bool Initialized
        {
            get { return _initialized; }
            set
            { 
                SetProperty(ref _initialized, value);
            }
        }

        /// <summary>
        /// Only SetSubscription sets this, on a thread-pool thread and without a change notice; the
        /// percentage and text properties read it when SpaceUsed changes or PercentageText is
        /// raised.
        /// </summary>
        double _totalSpace;
        double _spaceUsed;
        public double SpaceUsed
        {
            get { return _spaceUsed; }
            set
            {
                SetProperty(ref _spaceUsed, value);
                // The three dependent properties are computed from SpaceUsed and must be raised
                // here for bindings to update.
                OnPropertyChanged(nameof(SpaceUsedText));
                OnPropertyChanged(nameof(PercentageUsed));
                OnPropertyChanged(nameof(PercentageText));
            }
        }

        public string SpaceUsedText
        {
            get {
                double spaceUsed = this.SpaceUsed;
                string suffix = DesktopStrings.account_gigabytes;
                // Values carry the gigabyte suffix and switch to terabytes above 1024, so 1536
                // shows as "1.5" with the terabyte suffix, and 2 shows as "2" because "0.#" drops
                // a zero decimal.
                if (spaceUsed > 1024)
                {
                    spaceUsed /= 1024;
                    suffix = DesktopStrings.account_terabytes;
                }
                string rtn = DesktopStrings.account_you_used + " " + spaceUsed.ToString("0.#") + suffix + " " + DesktopStrings.account_of;
                // With an unlimited account the total is never shown, even when _totalSpace is
                // non-zero.
                if (UnlimitedAccount == true)
                    rtn += " " + DesktopStrings.account_unlimited_storage;
                else
                {
                    double spaceTotal = _totalSpace;
                    suffix = DesktopStrings.account_gigabytes;
                    if (spaceTotal > 1024)
                    {
                        spaceTotal /= 1024;
                        suffix = DesktopStrings.account_terabytes;
                    }
                    rtn += " " + spaceTotal.ToString("0.#") + suffix;
                }
                return rtn;
            }
        }

        public int PercentageUsed
        {
            get
            {
                // This is the same ratio as PercentageText scaled by 1000 and rounded; for
                // example, 25 used of 100 gives 250.
                return (int)Math.Round(SpaceUsed / _totalSpace * 1000, 0);
            }
        }

        public string PercentageText
        {
            get
            {
                // Example: 25 used of 100 gives "25%", and 1 of 3 gives 33.33, shown as "33%".
                return string.Format("{0}%", (int)Math.Round(SpaceUsed / _totalSpace * 100, 0));
            }
        }
        #endregion Public View Properties

        public AccountViewModel()
        {
            // Command takes a synchronous action, so each async handler is started and handed to
            // SafeFireAndForget instead of being awaited.
            LogoutCommand = new Command(() => OnLogout().SafeFireAndForget());
            SubscriptionsCommand = new Command(OnSubscriptions);
            SearchUpdateCommand = new Command(() => OnSearchUpdate().SafeFireAndForget());
            UpdateCommand = new Command(() => OnUpdate().SafeFireAndForget());
            CloseCommand = new Command(OnClose);
            EulaCommand = new Command(OnEula);
            TermsCommand = new Command(OnTerms);
            PrivacyCommand = new Command(OnPrivacy);
            EditCommand = new Command(OnEdit);
            ContactUsCommand = new Command(OnContactUs);
            DownloadAllCommand = new Command(() => OnDownloadAll().SafeFireAndForget());
            ClosePopupCommand = new Command(OnClosePopup);

            // Init is not awaited, so the constructor returns before any data has loaded.
            Init().SafeFireAndForget();
        }

        async Task Init()
        {
            try
            {
                var ct = GetCancellationToken();

                _finishedProcessingDownloadAll = () =>
                {
                    IsProcessingDownloadAll = false;
                };

                // This picks up a download-all that another instance already has in progress.
                IsProcessingDownloadAll = _staticProcessingDownloadAll;
                CheckUpToDate();
                // The subscription loads before the storage figures; if cancellation arrives after
                // either step, Initialized stays false and no update check runs.
                await SetSubscription(ct);
                if (ct.IsCancellationRequested)
                    return;
                await SetStorage(ct);
                if (ct.IsCancellationRequested)
                    return;

                Initialized = true;
                // The silent search passes the Initialized guard in OnSearchUpdate and does not
                // raise SearchingUpdate.
                OnSearchUpdate(true).SafeFireAndForget();

            } catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.Init", ex);
            }
        }

        private void OnClosePopup()
        {
            ShowingAlreadyDownloadingAllPopup = false;
        }
        
        private void CheckUpToDate()
        {
            int versionAvailable = App.AppSettings.GetValueOrDefault("VersionAvailable", 0);
            // Example: running build 120 with a stored 125 gives false; a stored 0, which is the
            // default when nothing has been saved, counts as up to date.
            this.UpToDate = versionAvailable == 0 || System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build >= versionAvailable;

        }

        private async Task SetSubscription(CancellationToken ct)
        {
            bool unlimited = false;

            // The REST calls and the retry loop run on a thread-pool thread, which writes only the
            // local result and _totalSpace; UnlimitedAccount is set after the await.
            await Task.Run(async () =>
            {
                var subscription = await App.RestClient.GetSubscription(ct);
                if (ct.IsCancellationRequested)
                    return;

                // The loop retries once a second until a response arrives with a result and HTTP
                // 200. While offline it keeps waiting without calling the server, and cancellation
                // returns early with unlimited still false.
                while ((subscription?.Result == null || subscription.StatusCode != System.Net.HttpStatusCode.OK))
                {
                    await Task.Delay(1000);
                    if (ct.IsCancellationRequested)
                        return;

                    if (Utils.IsInternetAvailable())
                    {
                        subscription = await App.RestClient.GetSubscription(ct);
                        if (ct.IsCancellationRequested)
                            return;
                        continue;
                    }
                }

                // The account counts as unlimited when the storage type is UNLIMITED or when the
                // total after this division is zero.
                _totalSpace = subscription.Result.DiskSpace / 1024d;
                unlimited = subscription.Result.StorageType == StorageType.UNLIMITED
                          || _totalSpace == 0;
            });

            UnlimitedAccount = unlimited;
            // PercentageText depends on _totalSpace, which has no notifying setter, so it is
            // raised here by hand.
            OnPropertyChanged(nameof(PercentageText));
        }

        private async Task SetStorage(CancellationToken ct)
        {
            double spaceUsed = 0;

            await Task.Run(async () =>
            {
                var storage = await App.RestClient.GetStorage(ct);
                if (ct.IsCancellationRequested)
                    return;

                // This uses the same retry pattern as SetSubscription: it retries every second,
                // calls the server only when online, and stops on a non-null result with status
                // OK; on cancellation SpaceUsed is set to 0.
                while ((storage?.Result == null || storage.StatusCode != System.Net.HttpStatusCode.OK))
                {
                    await Task.Delay(1000);
                    if (ct.IsCancellationRequested)
                        return;

                    if (Utils.IsInternetAvailable())
                    {
                        storage = await App.RestClient.GetStorage(ct);
                        if (ct.IsCancellationRequested)
                            return;
                    }
                }

                // Dividing by 1024 three times matches the gigabyte suffix used by SpaceUsedText;
                // for example, 5368709120 becomes 5.
                spaceUsed = storage.Result.TotalSpaceUsed / 1024d / 1024 / 1024;
            });

            SpaceUsed = spaceUsed;
        }

        private async Task OnDownloadAll(bool silent = false)
        {
            // IsBusy is shared with the update and web-page commands, so a click while any of them
            // runs is ignored.
            if (IsBusy)
                return;
            IsBusy = true;

            // These are set before the work so a page opened in the meantime shows the processing
            // state; the finally block resets them on every exit, including the early return
            // below.
            _staticProcessingDownloadAll = true;
            IsProcessingDownloadAll = true;

            try
            {
                CancellationToken ct = new CancellationTokenSource().Token;
                
                var userPrefs = await App.GetCurrentUserPrefs();

                var allTransfers = await App.Database.GetTransferGroups(userPrefs.UserEmail);
                // If a whole-tree download is already waiting, paused or in process, the popup is
                // shown and no duplicate task is queued.
                if (allTransfers != null && allTransfers.FirstOrDefault(x => x.TransferType == (short)TransferType.TO_GENERATE_AND_DOWNLOAD_TREE && (x.Status == (short)TransferTaskStatus.Waiting || x.Status == (short)TransferTaskStatus.Paused || x.Status == (short)TransferTaskStatus.InProcess)) != null)
                {
                    ShowingAlreadyDownloadingAllPopup = true;
                    return;
                }

                // This callback goes to the task creator, which can then announce queue changes to
                // listeners through the messenger.
                Action lUpdateQueueCallback = () => WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                // If there is no notify-icon view model, the transfers view is not opened and the
                // download still proceeds.
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                // The target folder is the user's default download folder plus the stored space
                // name, which is then passed through UtilsDesktop.GetUniqueFolderPath.
                string mainfolderpath = Path.Combine(userPrefs.DefaultDownload, App.AppSettings.GetValueOrDefault("space_name", ""));
                mainfolderpath = UtilsDesktop.GetUniqueFolderPath(mainfolderpath);

                // The task row is stored first so that its id can be passed to
                // CreateTaskToDownloadAllFilesFromFolder along with the same folder and user.
                var taskId = await App.Database.AddTransferTask("", TransferType.TO_GENERATE_AND_DOWNLOAD_TREE, false, -1, userPrefs.UserEmail, null, null, null, mainfolderpath);
                await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, App.AppSettings, App.RestClient, App.Database, App.TransfersService, null,
                    taskId, mainfolderpath, userPrefs.UserEmail, lUpdateQueueCallback);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnDownloadAll", ex);
            }
            finally
            {
                IsBusy = false;
                _staticProcessingDownloadAll = false;
                _finishedProcessingDownloadAll?.Invoke();
            }
        }

        private async Task OnSearchUpdate(bool silent = false)
        {
            // A user-triggered search is ignored until Init finishes or while another visible
            // search runs; the silent call from Init skips the Initialized check.
            if (SearchingUpdate || (!silent && !Initialized))
                return;
            
            // A silent search leaves SearchingUpdate false, so ShowNewAvailable is not hidden
            // while it runs.
            SearchingUpdate = !silent;

            try
            {
                var ct = GetCancellationToken();
                var result = await App.RestClient.GetLatestVersionXml(ct);

                if (!ct.IsCancellationRequested && result.StatusCode == System.Net.HttpStatusCode.OK && result.Result != null)
                {
                    // Only a successful, non-cancelled response updates the stored version data;
                    // otherwise the previously stored values remain.
                    Utils.ProcessVersionXml(result.Result);
                }

                // This runs even when the fetch failed, and recomputes UpToDate from whatever
                // build number is stored.
                CheckUpToDate();
            } catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnSearchUpdate", ex);
            }
            finally
            {
                SearchingUpdate = false;
            }
        }

        private async Task OnUpdate()
        {
            if (IsBusy)
                return;
            // Downloading and IsBusy stay set until the finally block, which also runs when the
            // download throws.
            Downloading = true;
            IsBusy = true;
            try
            {
                var tempPath = System.IO.Path.GetTempPath();
                // The installer is always saved under one fixed name in the temp folder, so a new
                // download replaces any earlier one there.
                var exePath = System.IO.Path.Combine(tempPath, "Lorvevo.Win.exe");
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, exePath);
                    FileInfo fileInfo = new FileInfo(exePath);

                    // The installer is launched only if the file exists, and the WPF application
                    // shuts down right after starting it.
                    if (fileInfo.Exists)
                    {
                        System.Diagnostics.Process.Start(exePath);
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnUpdate", ex);
            }
            finally
            {
                Downloading = false;
                IsBusy = false;
            }
        }

        private void OnSubscriptions()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var sessionId = App.AppSettings.GetValueOrDefault("session_id", "");
                // The session id stored in settings is passed as a query value, and EnvPrefix is
                // inserted in front of the host name.
                System.Diagnostics.Process.Start($"https://www.{App.RestClient.EnvPrefix}lorvevo.example/user-subscription.php?sessionid={sessionId}");
            } catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnSubscriptions", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnTerms()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // The link from Links opens through the shell, and any failure is logged instead
                // of thrown.
                System.Diagnostics.Process.Start(Lorvevo.Core.Resources.Links.terms);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnTerms", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnContactUs()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                System.Diagnostics.Process.Start(Lorvevo.Core.Resources.Links.contact_us);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnContactUs", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnEdit()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var sessionId = App.AppSettings.GetValueOrDefault("session_id", "");
                System.Diagnostics.Process.Start($"https://account.{App.RestClient.EnvPrefix}lorvevo.example/v2/profile?sessionid={sessionId}");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnEdit", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnPrivacy()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                System.Diagnostics.Process.Start(Lorvevo.Core.Resources.Links.privacy);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnPrivacy", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnEula()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                EulaPage eulaPage = new EulaPage();
        
                // The EULA page's view model receives the settings frame's navigation service
                // before the page is shown; if its DataContext is not a BaseViewModel, the cast
                // throws and the error is logged.
                var navigation = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)eulaPage.DataContext).SetNavigation(navigation);

                navigation.Navigate(eulaPage);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnEula", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnClose()
        {
            try
            {
                // This runs before the window closes; the retry loops in SetSubscription and
                // SetStorage end only when their token reports cancellation.
                CancelCancellationToken();
                SettingsWindow.Instance.Close();
            }  catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnClose", ex);
            }
        }

        private async Task OnLogout()
        {
            try
            {
                // Logout is awaited first, so the window switches to the logged-out state only
                // after it completes; if it fails, the switch is skipped and the error is logged.
                await App.Logout();

                SettingsWindow.Instance.OnLoggedOut();
            }  catch (Exception ex)
            {
                App.Analytics.LogException("AccountViewModel.OnLogout", ex);
            }
        }
    }
}
