/*
 * Backs the settings screen: it loads the current user preferences into bindable properties, lets
 * the user edit the destination, download folder, status-icon and launch-at-startup options, and
 * writes them back on save. Each edit handler sets HasChanges, and only a save that completes
 * clears it. Other code can call ConfirmSaveChanges with a continuation, and the popup's Yes, No
 * and close commands then decide whether to save before running it. Saving also adds or removes
 * the startup shortcut when the launch-at-startup choice differs from the stored one.
 */
using Lorvevo.Windows.Converters;
using Lorvevo.Windows.Pages;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Exception = System.Exception;

namespace Lorvevo.Windows.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        #region Fields
        /// <summary>
        /// Continuation supplied through ConfirmSaveChanges; it runs once the popup is answered
        /// either way, so it has to be set before ShowingPopupSaveChanges becomes true.
        /// </summary>
        private Action _actionConfirmSaveChanges;

        private bool _hasChanges;
        private bool _showIconStatus;
        private bool _launchStartup;
        private string _defaultDestination;
        private string _defaultDownload;
        private bool _showingPopupSaveChanges;
        #endregion Fields

        #region Properties

        #region Commands
        public Xamarin.Forms.Command CancelCommand { get; private set; }
        public Xamarin.Forms.Command SaveCommand { get; private set; }
        public Xamarin.Forms.Command EditDestinationCommand { get; private set; }
        public Xamarin.Forms.Command EditDownloadCommand { get; private set; }
        public Xamarin.Forms.Command ShowIconStatusCommand { get; private set; }
        public Xamarin.Forms.Command LaunchStartupCommand { get; private set; }
        public Xamarin.Forms.Command ClosePopupCommand { get; private set; }
        public Xamarin.Forms.Command NoPopupCommand { get; private set; }
        public Xamarin.Forms.Command YesPopupCommand { get; private set; }
        #endregion Commands

        public bool HasChanges { get => _hasChanges; set => SetProperty(ref _hasChanges, value); }

        public bool ShowIconStatus { get => _showIconStatus; set => SetProperty(ref _showIconStatus, value); }

        public bool LaunchStartup { get => _launchStartup; set => SetProperty(ref _launchStartup, value); }

        public string DefaultDestination { get => _defaultDestination; set => SetProperty(ref _defaultDestination, value); }

        public string DefaultDownload { get => _defaultDownload; set => SetProperty(ref _defaultDownload, value); }

        public bool ShowingPopupSaveChanges { get => _showingPopupSaveChanges; set => SetProperty(ref _showingPopupSaveChanges, value); }

        #endregion Properties

        public SettingsViewModel() : base()
        {
            CancelCommand = new Xamarin.Forms.Command(OnCancel);
            // Command delegates are synchronous, so the async save is started and not awaited
            // here; the IsBusy check in OnSave keeps a repeated tap from starting a second save
            // while one is running.
            SaveCommand = new Xamarin.Forms.Command(() => OnSave().SafeFireAndForget());
            ShowIconStatusCommand = new Xamarin.Forms.Command(OnShowIconStatusTapped);
            LaunchStartupCommand = new Xamarin.Forms.Command(OnLaunchStartupTapped);
            EditDestinationCommand = new Xamarin.Forms.Command(OnEditDestination);
            EditDownloadCommand = new Xamarin.Forms.Command(OnEditDownload);
            // Closing the popup is handled exactly like No: the pending action still runs, without
            // saving.
            ClosePopupCommand = new Xamarin.Forms.Command(OnNoPopup);
            NoPopupCommand = new Xamarin.Forms.Command(OnNoPopup);
            YesPopupCommand = new Xamarin.Forms.Command(() => OnYesPopup().SafeFireAndForget());

            // Preferences load asynchronously, so the properties keep their defaults (null paths,
            // false flags) until the load finishes.
            Init().SafeFireAndForget();
        }

        /// <summary>
        /// Shows the save-changes popup and remembers what to do once the user answers; a later
        /// call replaces the earlier action.
        /// </summary>
        public void ConfirmSaveChanges(Action action)
        {
            _actionConfirmSaveChanges = action;
            ShowingPopupSaveChanges = true;
        }

        private async Task OnYesPopup()
        {
            // The flag check means the action runs only while the popup is shown, and the popup
            // stays visible until both the save and the action finish. If a save is already
            // running, OnSave returns at once and the action runs without waiting for that save.
            if (ShowingPopupSaveChanges)
            {
                await OnSave();
                _actionConfirmSaveChanges.Invoke();
                ShowingPopupSaveChanges = false;
            }
        }

        private void OnNoPopup()
        {
            // Runs the action only if the popup was open, but always hides it.
            if (ShowingPopupSaveChanges)
            {
                _actionConfirmSaveChanges.Invoke();
            }

            ShowingPopupSaveChanges = false;
        }

        #region Methods
        private async Task Init()
        {
            // The properties are written directly without touching HasChanges, so loading never
            // marks the form as changed.
            UserPreferences pref = await App.GetCurrentUserPrefs();

            DefaultDestination = pref.DefaultDestination;
            DefaultDownload = pref.DefaultDownload;
            ShowIconStatus = pref.ShowIconStatus;
            LaunchStartup = pref.LaunchStartup;
        }
        #endregion Methods

        #region Events
        private void OnEditDestination()
        {
            try
            {
                var page = new AlbumSelectionPage();
                // The page creates its own view model, which is set up here for folder-only
                // selection with a null starting folder before navigating; SetStartingFolder is
                // not awaited, so the page may appear before it completes.
                AlbumSelectionViewModel viewModel = (AlbumSelectionViewModel)page.DataContext;
                viewModel.SetNavigation(Navigation);
                viewModel.SetOnlyFolders();
                viewModel.EnableFolderSelection();
                viewModel.SetStartingFolder(null).SafeFireAndForget();
                viewModel.SetSelectedCallback((destinationPath, selection) =>
                {
                    // When exactly one item is picked, its Label is appended to the path with no
                    // separator added, e.g. "A/" and "B" give "A/B"; with zero or several items
                    // the path is used as is.
                    if (selection.Count == 1)
                        destinationPath += selection[0].Label;
                    DefaultDestination = destinationPath;
                    HasChanges = true;
                });
                Navigation.Navigate(page);

            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnEditDestination", ex);
            }
        }

        /// <summary>
        /// async void because it serves as a command handler; nothing awaits it, so all exceptions
        /// are caught and logged here.
        /// </summary>
        private async void OnEditDownload()
        {
            try
            {
                // The database lock is held for the whole time the modal dialog is open and is
                // released in finally, including when the dialog throws.
                await App.Database.Lock();

                using FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                _ = folderBrowserDialog.ShowDialog();
                // The dialog result is discarded; on this fresh dialog a cancel leaves
                // SelectedPath empty, so nothing changes.
                if (!string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                {
                    DefaultDownload = folderBrowserDialog.SelectedPath;
                    HasChanges = true;
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnEditDownload", ex);
            }
            finally
            {
                App.Database.Unlock();
            }
        }

        private void OnShowIconStatusTapped()
        {
            try
            {
                // Each tap flips the flag and marks the form changed, even when a second tap
                // restores the stored value.
                ShowIconStatus = !ShowIconStatus;

                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnShowIconStatusTapped", ex);
            }
        }
        
        private void OnLaunchStartupTapped()
        {
            try
            {
                LaunchStartup = !LaunchStartup;

                HasChanges = true;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnLaunchStartupTapped", ex);
            }
        }

        private void OnCancel()
        {
            try
            {
                // Closes without saving, so edits held in this view model are dropped.
                CancelCancellationToken();
                SettingsWindow.Instance.Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnCancel", ex);
            }
        }

        private async Task OnSave()
        {
            // Re-entry guard: while a save is in progress, further calls return immediately
            // without saving.
            if (IsBusy)
            {
                return;
            }
                
            IsBusy = true;

            try
            {
                UserPreferences pref = await App.GetCurrentUserPrefs();
                // The shortcut is touched only when the on-screen choice differs from the stored
                // one, e.g. stored false and now true creates it; equal values skip both calls.
                if (pref.LaunchStartup != LaunchStartup)
                {
                    if (LaunchStartup)
                    {
                        App.CreateShortcut();
                    }
                    else
                    {
                        DeleteShortcuts();
                    }
                }

                // These assignments change the object returned by GetCurrentUserPrefs, and
                // SaveCurrentUserPrefs is then called with no arguments to persist the
                // preferences.
                pref.DefaultDestination = DefaultDestination;
                pref.DefaultDownload = DefaultDownload;
                pref.ShowIconStatus = ShowIconStatus;
                pref.LaunchStartup = LaunchStartup;

                await App.SaveCurrentUserPrefs();

                // Reached only if saving succeeded; after an exception HasChanges stays true and
                // the error is logged.
                HasChanges = false;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("SettingsViewModel.OnSave", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Tries the all-users startup folder first, then the current user's.
        /// </summary>
        private void DeleteShortcuts()
        {
            try
            {
                DeleteShortcut(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartup));
                DeleteShortcut(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup));
            }
            catch (Exception ex)
            {
                App.Analytics?.LogException("SettingsViewModel.DeleteShortcuts", ex);
            }
        }

        private void DeleteShortcut(string folder)
        {
            // The file name is App.ShortcutName with a .lnk extension, inside the given folder.
            FileInfo finfo = new FileInfo(Path.Combine(folder, App.ShortcutName + ".lnk"));
            if (finfo.Exists)
            {
                try
                {
                    // A failed delete is ignored, so the second folder is still tried.
                    finfo.Delete();
                }
                catch
                {
                }
            }
        }
        #endregion Events

    }
}
