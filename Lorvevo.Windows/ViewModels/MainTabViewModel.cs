/*
 * Drives a main window with four tabs (backup preferences, manual transfers, settings, account)
 * and a button that opens the user's online space in the browser. The last chosen page name is
 * kept in a static field, so a newly created instance restores that tab when SetNavigation is
 * called. Each select method updates the four selection flags and builds a fresh page. When the
 * outgoing view model has unsaved changes, navigation is deferred into the callback given to
 * ConfirmSaveChanges. The constructor also starts loading the user's display name, avatar and
 * space name, and then resumes downloads.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Navigation;
using Lorvevo.App.Services;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Lorvevo.Windows.Pages;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    internal class MainTabViewModel : BaseViewModel
    {
        private bool _backupPreferencesSelected;
        private bool _manualTransfersSelected;
        private bool _settingsSelected;
        private bool _accountSelected;
        /// <summary>
        /// Static, so the chosen page outlives any single instance; it starts empty, and
        /// SetNavigation treats empty as the backup preferences tab.
        /// </summary>
        private static string _selectedPage = string.Empty;
        private BaseViewModel _selectedViewModel;
        private string _avatarSource;
        private string _userName;
        private string _spaceName;

        /// <summary>
        /// Holds the most recently constructed instance and overwrites any earlier one.
        /// </summary>
        public static MainTabViewModel Instance { get; private set; }

        public Command BackupPreferencesCommand { get; private set; }

        public Command SettingsCommand { get; private set; }

        public Command AccountCommand { get; private set; }

        public Command ManualTransfersCommand { get; private set; }

        public Command MySpaceCommand { get; private set; }

        public bool BackupPreferencesSelected
        {
            get { return _backupPreferencesSelected; }
            set { SetProperty(ref _backupPreferencesSelected, value); }
        }

        public bool ManualTransfersSelected
        {
            get { return _manualTransfersSelected; }
            set { SetProperty(ref _manualTransfersSelected, value); }
        }

        public bool SettingsSelected
        {
            get { return _settingsSelected; }
            set { SetProperty(ref _settingsSelected, value); }
        }

        public bool AccountSelected
        {
            get { return _accountSelected; }
            set { SetProperty(ref _accountSelected, value); }
        }

        public string AvatarSource
        {
            get { return _avatarSource; }
            set { SetProperty(ref _avatarSource, value); }
        }

        public string UserName
        {
            get { return _userName; }
            set { SetProperty(ref _userName, value); }
        }

        public string SpaceName
        {
            get { return _spaceName; }
            set { SetProperty(ref _spaceName, value); }
        }

        public MainTabViewModel()
        {
            // The buttons pass reload false, so clicking the tab that is already shown does
            // nothing.
            BackupPreferencesCommand = new Command(() => OnSelectBackupPreferences(false));
            SettingsCommand = new Command(() => OnSelectSettings(false));
            AccountCommand = new Command(() => OnSelectAccount(false));
            ManualTransfersCommand = new Command(() => OnSelectManualTransfers(false));
            MySpaceCommand = new Command(() => OnMySpace());
            Instance = this;

            // Init is async void and is not awaited, so the constructor returns before the user
            // info arrives; downloads resume only after GetUserInfo finishes, and GetUserInfo
            // swallows its own errors.
            Init();
        }

        private async void Init()
        {
            await GetUserInfo();

            await App.Instance.ResumeDownloadTasks();
        }

        #region Methods

        /// <summary>
        /// Restores the tab named in _selectedPage with reload true, so the page is rebuilt against
        /// the new navigation service even though the name already matches; an unrecognised name
        /// navigates nowhere.
        /// </summary>
        public override void SetNavigation(NavigationService nav)
        {
            base.SetNavigation(nav);

            if (string.IsNullOrEmpty(_selectedPage) || _selectedPage.Equals("BackupPreferencesPage.xaml"))
            {
                OnSelectBackupPreferences(true);
            }
            else if (_selectedPage.Equals("SettingsPage.xaml"))
            {
                OnSelectSettings(true);
            }
            else if (_selectedPage.Equals("AccountPage.xaml"))
            {
                OnSelectAccount(true);
            }
            else if (_selectedPage.Equals("ManualTransfersPage.xaml"))
            {
                OnSelectManualTransfers(true);
            }
        }

        private async Task GetUserInfo()
        {
            try
            {
                // The space name comes from local settings, not from the server response, and it
                // is set before the request, so it is available even if the request fails.
                SpaceName = App.AppSettings.GetValueOrDefault("space_name", "", null);
                var ct = GetCancellationToken(false);
                var userInfoResponse = await App.RestClient.GetUserInfo(ct);
                // If cancellation happens, the returned result is dropped and UserName and
                // AvatarSource keep their previous values.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                // A non-OK status or a missing body also leaves UserName and AvatarSource
                // unchanged.
                if (userInfoResponse?.Result != null &&
                    userInfoResponse.StatusCode == HttpStatusCode.OK )
                {
                    UserInfoResponse userInfo = userInfoResponse.Result;
                    string userName = string.Empty;
                    // Example: FirstName " First " and LastName "Last" give "First Last"; with
                    // FirstName alone, the final Trim removes the added space and leaves "First".
                    if (!string.IsNullOrEmpty(userInfo.FirstName))
                    {
                        userName = userInfo.FirstName.Trim() +" ";
                    }
                    if (!string.IsNullOrEmpty(userInfo.LastName))
                    {
                        userName += userInfo.LastName.Trim();
                    }
                    UserName = userName.Trim();
                    /* Get avatar */
                    if (!string.IsNullOrEmpty(userInfo.Avatars?.Default))
                    {
                        // A fixed query suffix is appended to the default avatar URL; when there
                        // is no default avatar, AvatarSource is cleared to null.
                        AvatarSource = userInfo.Avatars.Default +"?default=2";
                    } else
                    {
                        AvatarSource = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a network error, is only logged, and the tab stays
                // usable with whatever user info it already had.
                App.Analytics.LogException("MainTabViewModel.GetUserInfo", ex);
            }
        }

        public void OnSelectBackupPreferences(bool reload)
        {
            try
            {
                // reload true skips this early return, so SetNavigation can rebuild the current
                // tab.
                if (!reload && _selectedPage.Equals("BackupPreferencesPage.xaml"))
                {
                    return;
                }
                _selectedPage = "BackupPreferencesPage.xaml";
                // Exactly one of the four selection flags ends up true.
                BackupPreferencesSelected = true;
                SettingsSelected = false;
                AccountSelected = false;
                ManualTransfersSelected = false;

                // A new page and view model are created on every switch, so no earlier state of
                // this tab is reused.
                var page = new BackupPreferencesPage();
                (page.DataContext as BaseViewModel).SetNavigation(Navigation);
                
                // Only pending settings changes are checked here; in that case navigation happens
                // inside the callback given to ConfirmSaveChanges, not immediately.
                if (_selectedViewModel is SettingsViewModel settingsVM && settingsVM.HasChanges)
                {
                    settingsVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                // _selectedViewModel is updated at once, even while navigation still waits on the
                // save confirmation, so the next switch checks the new page's view model.
                _selectedViewModel = page.DataContext as BaseViewModel;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectBackupPreferences", ex);
            }
        }

        public void OnMySpace()
        {
            try
            {
                // An empty session id is used when none is stored.
                var sessionId = App.AppSettings.GetValueOrDefault("session_id", "", null);

                // Opens the space's folder listing in the default browser; the address is built
                // from the environment prefix, the current SpaceName and the session id.
                System.Diagnostics.Process.Start("https://private." + App.RestClient.EnvPrefix + "photospace.example/users/"+SpaceName+"/folders" + "?sessionid=" + sessionId);

            } catch (Exception ex)
            {
                App.Analytics.LogException("MainTabViewModel.OnMySpace", ex);
            }
        }

        public void OnSelectManualTransfers(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("ManualTransfersPage.xaml"))
                {
                    return;
                }
                _selectedPage = "ManualTransfersPage.xaml";
                ManualTransfersSelected = true;
                SettingsSelected = false;
                AccountSelected = false;
                BackupPreferencesSelected = false;

                var page = new ManualTransfersPage();
                (page.DataContext as BaseViewModel).SetNavigation(Navigation);
                // Both backup preferences and settings can hold unsaved changes;
                // _selectedViewModel holds only one view model, so at most one confirmation is
                // shown.
                if (_selectedViewModel is BackupPreferencesViewModel prefVM && prefVM.HasChanges)
                {
                    prefVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else if (_selectedViewModel is SettingsViewModel settingsVM && settingsVM.HasChanges)
                {
                    settingsVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                _selectedViewModel = page.DataContext as BaseViewModel;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectManualTransfers", ex);
            }
        }

        private void OnSelectSettings(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("SettingsPage.xaml"))
                {
                    return;
                }
                _selectedPage = "SettingsPage.xaml";
                BackupPreferencesSelected = false;
                SettingsSelected = true;
                AccountSelected = false;
                ManualTransfersSelected = false;

                var page = new SettingsPage();
                (page.DataContext as BaseViewModel).SetNavigation(Navigation);
                // Only a backup preferences view model with changes triggers the confirmation
                // here.
                if (_selectedViewModel is BackupPreferencesViewModel prefVM && prefVM.HasChanges)
                {
                    prefVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                _selectedViewModel = page.DataContext as BaseViewModel;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectSettings", ex);
            }
        }

        private void OnSelectAccount(bool reload)
        {
            try
            {
                if (!reload && _selectedPage.Equals("AccountPage.xaml"))
                {
                    return;
                }
                _selectedPage = "AccountPage.xaml";
                BackupPreferencesSelected = false;
                SettingsSelected = false;
                AccountSelected = true;
                ManualTransfersSelected = false;

                // Unlike the other tabs, SetNavigation is not called on this page's view model
                // before navigating.
                var page = new AccountPage();
                if (_selectedViewModel is BackupPreferencesViewModel prefVM && prefVM.HasChanges)
                {
                    prefVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else if (_selectedViewModel is SettingsViewModel settingsVM && settingsVM.HasChanges)
                {
                    settingsVM.ConfirmSaveChanges(() => { Navigation?.Navigate(page); });
                }
                else
                {
                    Navigation?.Navigate(page);
                }
                // If the account page's DataContext is not a BaseViewModel, _selectedViewModel
                // becomes null and the next switch navigates without any save prompt.
                _selectedViewModel = page.DataContext as BaseViewModel;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("MainTabViewModel.OnSelectAccount", ex);
            }
        }
        #endregion
    }
}
