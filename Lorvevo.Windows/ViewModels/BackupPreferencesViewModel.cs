/*
 * Backs the backup preferences screen. It loads the user's sync folders from the database, lets
 * the user toggle, add, remove or retarget them in memory, and writes the edits back only in
 * OnSave. Init is started by the constructor: it fills _userPrefs and SyncFolders, registers for
 * refresh messages and subscribes to transfer and backup service events, and OnCancel undoes those
 * registrations before closing the settings window. Service events recompute IsTransferring and
 * IsSynching and re-raise the three computed transfer properties. Popups are plain boolean flags,
 * except that the remove-folders popup pauses OnSave on a TaskCompletionSource until one of the RF
 * commands completes it.
 */
using Lorvevo.Windows.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lorvevo.Database;
using Lorvevo.Desktop.Models;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using Xamarin.Forms;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    internal class BackupPreferencesViewModel : BaseViewModel
    {
        /// <summary>
        /// Set by ConfirmSaveChanges and run once the save-changes popup is answered: after saving
        /// on Yes, or without saving on No or close.
        /// </summary>
        private Action _actionConfirmSaveChanges;
        /// <summary>
        /// Created by OnSave when a removed folder still has queued transfers; OnSave awaits its
        /// Task, and YesPopupRFCommand or NoPopupRFCommand completes it with true (clear those
        /// transfers) or false.
        /// </summary>
        private TaskCompletionSource<bool> _popupTask;

        public Command CancelCommand { get; private set; }
        public Command SaveCommand { get; private set; }

        public Command AddFolderCommand { get; private set; }
        public Command<SyncFolder> FolderSelectionChangedCommand { get; private set; }
        public Command<SyncFolder> RemoveFolderCommand { get; private set; }
        public Command<SyncFolder> OpenFolderCommand { get; private set; }
        public Command<SyncFolder> EditFolderCommand { get; private set; }

        public Command ClosePopupCommand { get; private set; }
        public Command NoPopupCommand { get; private set; }
        public Command YesPopupCommand { get; private set; }

        public Command NoPopupRFCommand { get; private set; }
        public Command YesPopupRFCommand { get; private set; }

        public Command ViewTransfersCommand { get; private set; }

        /// <summary>
        /// Filled by Init and passed to ApplySyncOn so the setters avoid a reload; while it is
        /// still null, ApplySyncOn fetches the preferences itself.
        /// </summary>
        private UserPreferences _userPrefs;

        private bool _syncOn;

        /// <summary>
        /// Besides raising the change, every set starts ApplySyncOn, which writes to the
        /// preferences only when the new value differs from the stored SyncModeOn.
        /// </summary>
        public bool SyncOn
        {
            get => _syncOn;
            set
            {
                SetProperty(ref _syncOn, value);
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }

        private bool _isSynching;

        /// <summary>
        /// Stores the value without raising a change notification; the service event handlers raise
        /// the derived titles afterwards. A true value also forces IsTransferring on, so the
        /// progress panel stays visible while a folder is being synced.
        /// </summary>
        public bool IsSynching
        {
            get => _isSynching;
            set
            {
                _isSynching = value;
                if (value)
                {
                    IsTransferring = true;
                }
            }
        }

        private bool _isTransferring;

        /// <summary>
        /// Like SyncOn, each set also starts ApplySyncOn; that call writes nothing unless SyncOn
        /// differs from the stored mode.
        /// </summary>
        public bool IsTransferring
        {
            get => _isTransferring;
            set
            {
                SetProperty(ref _isTransferring, value);
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }

        /// <summary>
        /// Overall progress over the queued files that belong to a known transfer group: uploaded
        /// files plus the fraction reported for the file in flight, divided by the file count.
        /// Example: 4 files, 1 uploaded, CurrentTransferProgress 0.5 gives (1 + 0.5) / 4 = 0.375,
        /// shown as "37%". It is blank while a folder sync is shown, and any exception is swallowed
        /// so the getter never throws into the binding.
        /// </summary>
        public string TransfersPercentage
        {
            get
            {
                var percent = 0.0;
                try
                {
                    if (IsSynching ||
                        App.TransfersService?.FilesToTransfer == null)
                    {
                        return "";
                    }

                    // Only files whose TransferTaskId matches the TaskId of an entry in
                    // TransferGroups count; files from tasks without a group are ignored in both
                    // the numerator and the denominator.
                    var filesInTask = App.TransfersService.FilesToTransfer
                        .Where(x => App.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);

                    percent = (filesInTask.Count(x => x.Status == (int)FileToTransferStatus.Uploaded) +
                               App.TransfersService.CurrentTransferProgress) /
                              filesInTask.Count();

                    // A negative result is shown as blank instead of as a negative percentage.
                    if (Math.Sign(percent) < 0)
                    {
                        return "";
                    }

                    percent *= 100;
                }
                catch (Exception)
                {
                }

                // The int cast truncates, so 37.5 becomes 37.
                return ((int) percent) + "%";
            }
        }

        public string TransfersTitle
        {
            get
            {
                // The heading follows IsSynching, which the event handlers only set when no
                // transfer is active.
                if (IsSynching)
                {
                    return DesktopStrings.backup_preferences_syncing_folder;
                }

                return DesktopStrings.backup_preferences_transfer_progress;
            }
        }

        /// <summary>
        /// While syncing this is the name of the folder being synced; otherwise it is "n of m",
        /// using the same file filter as TransfersPercentage.
        /// </summary>
        public string TransfersProgress
        {
            get
            {
                if (IsSynching)
                {
                    return App.BackupService?.CurrentSyncingFolder?.Name ?? string.Empty;
                }

                if (App.TransfersService?.FilesToTransfer == null)
                {
                    return "";
                }

                var filesInTask = App.TransfersService.FilesToTransfer
                    .Where(x => App.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);

                var done = filesInTask.Count(x => x.Status == (int)FileToTransferStatus.Uploaded);

                var all = filesInTask.Count();

                // n is the one-based position of the file in flight: with 10 files and 3 uploaded
                // it shows "4 of 10", and once all 10 are uploaded it stays "10 of 10" instead of
                // reaching 11.
                done = done < all ? done + 1 : done;

                return $"{done} {DesktopStrings.account_of} {all}";
            }
        }

        private bool _showingPopupRemoveTransfers;
        /// <summary>
        /// Raised by ApplySyncOn when sync is switched off while transfer groups are queued; Yes
        /// clears the queues through OnClearTransfersQueue.
        /// </summary>
        public bool ShowingPopupRemoveTransfers
        {
            get => _showingPopupRemoveTransfers;
            set => SetProperty(ref _showingPopupRemoveTransfers, value);
        }
        private bool _showingPopupRemoveFolders;
        /// <summary>
        /// True only while OnSave waits on _popupTask for the user's answer.
        /// </summary>
        public bool ShowingPopupRemoveFolders
        {
            get => _showingPopupRemoveFolders;
            set => SetProperty(ref _showingPopupRemoveFolders, value);
        }

        private bool _showingPopupSaveChanges;
        /// <summary>
        /// Raised by ConfirmSaveChanges; OnYesPopup and OnNoPopup both check this flag first and
        /// clear it.
        /// </summary>
        public bool ShowingPopupSaveChanges
        {
            get => _showingPopupSaveChanges;
            set => SetProperty(ref _showingPopupSaveChanges, value);
        }

        private bool _hasChanges;

        /// <summary>
        /// Set by every in-memory edit and cleared after the initial load and after a successful
        /// save. While it is true, refresh messages are ignored so unsaved edits are not
        /// overwritten, and OnSave does nothing while it is false.
        /// </summary>
        public bool HasChanges
        {
            get => _hasChanges;
            set => SetProperty(ref _hasChanges, value);
        }

        private ObservableCollection<SyncFolder> _syncFolders;

        /// <summary>
        /// Replacing the whole collection recomputes the status icons; adding or removing items in
        /// place does not.
        /// </summary>
        public ObservableCollection<SyncFolder> SyncFolders
        {
            get => _syncFolders;
            set
            {
                SetProperty(ref _syncFolders, value);
                UpdateFoldersStatus().SafeFireAndForget();
            }
        }

        /// <summary>
        /// Async commands are wrapped in SafeFireAndForget so their exceptions are not thrown on
        /// the UI thread. Init is started without being awaited, so SyncFolders and _userPrefs can
        /// still be null when the view first binds.
        /// </summary>
        public BackupPreferencesViewModel()
        {
            CancelCommand = new Command(OnCancel);
            SaveCommand = new Command(() => OnSave().SafeFireAndForget());

            AddFolderCommand = new Command(() => OnAddFolder().SafeFireAndForget());
            FolderSelectionChangedCommand = new Command<SyncFolder>(OnFolderSelectionChanged);
            RemoveFolderCommand = new Command<SyncFolder>(OnRemoveFolder);
            OpenFolderCommand = new Command<SyncFolder>(OnOpenFolder);
            EditFolderCommand = new Command<SyncFolder>(OnEditFolder);

            // Closing the popup shares the No handler, so a pending save-changes action still
            // runs, without saving.
            ClosePopupCommand = new Command(OnNoPopup);
            NoPopupCommand = new Command(OnNoPopup);
            YesPopupCommand = new Command(() => OnYesPopup().SafeFireAndForget());

            // The null-conditional makes these commands do nothing when no save is waiting on the
            // remove-folders answer.
            NoPopupRFCommand = new Command(() => _popupTask?.SetResult(false));
            YesPopupRFCommand = new Command(() => _popupTask?.SetResult(true));

            ViewTransfersCommand = new Command(ShowTransfers);

            Init().SafeFireAndForget();
        }

        /// <summary>
        /// Delegates to the tray icon's view model and does nothing while that instance is null.
        /// </summary>
        private static void ShowTransfers()
        {
            NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
        }

        public bool IsSaving
        {
            get => _isSaving;
            set => SetProperty(ref _isSaving, value);
        }

        /// <summary>
        /// The action is run by OnYesPopup after OnSave or by OnNoPopup without saving, so the
        /// caller's follow-up happens either way.
        /// </summary>
        public void ConfirmSaveChanges(Action action)
        {
            _actionConfirmSaveChanges = action;
            ShowingPopupSaveChanges = true;
        }

        private async Task Init()
        {
            // OnCancel cancels this token, and the checks after each await stop loading once the
            // window has been cancelled.
            var ct = GetCancellationToken(false);

            _userPrefs = await App.GetCurrentUserPrefs();

            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Assigning SyncOn triggers ApplySyncOn, but the value equals the stored mode, so
            // nothing is written here.
            SyncOn = _userPrefs.SyncModeOn;

            await SetSyncFolders(_userPrefs.UserEmail, ct);

            // Loading sets SyncFolders but is not a user edit, so the flag is cleared before the
            // refresh handler starts checking it.
            HasChanges = false;
            // Refresh requests reload the list from the database only when there are no unsaved
            // edits; the handler reuses Init's token, so it stops updating after cancel.
            WeakReferenceMessenger.Default.Register<RefreshSyncFoldersMessage>(this, async (r, m) =>
            {
                if (HasChanges)
                {
                    return;
                }
                var uPrefs = await App.GetCurrentUserPrefs();
                await SetSyncFolders(uPrefs.UserEmail, ct);
            });

            // The overlay message carries a path, and UpdateFoldersStatus recomputes only the
            // folders whose LocalId is a prefix of it.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(this,
                (r, m) => { UpdateFoldersStatus(m.Value).SafeFireAndForget(); });

            // The subscriptions below need the transfers service, so this polls every 300 ms until
            // it exists; there is no timeout.
            while (App.TransfersService == null)
            {
                await Task.Delay(300);
            }

            // A transfer counts as active only when the service is Sending and has at least one
            // group and at least one file queued; the event handlers below repeat this same test.
            IsTransferring = App.TransfersService is {State: TransfersService.TransfersState.Sending} &&
                             App.TransfersService.TransferGroups?.Count > 0 &&
                             App.TransfersService.FilesToTransfer?.Count > 0;

            // Syncing is reported only when nothing is transferring, so the transfer view takes
            // precedence.
            if (!IsTransferring)
            {
                IsSynching = App.BackupService?.CurrentSyncingFolder != null;
            }

            App.TransfersService.StateChanged += TransfersService_StateChanged;
            App.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            App.TransfersService.CurrentTransferProgressChanged += TransfersService_CurrentTransferProgressChanged;

            // Without a backup service, a change of syncing folder reaches the view only through
            // the transfer events.
            if (App.BackupService != null)
            {
                App.BackupService.SyncingFolderChanged += BackupService_SyncingFolderChanged;
            }
        }

        /// <summary>
        /// Makes sure the default folder is registered, loads the user's folders, reconciles each
        /// folder with the disk, then publishes the collection sorted by AlbumType and then by
        /// name, and refreshes the icons.
        /// </summary>
        private async Task SetSyncFolders(string userEmail, CancellationToken ct)
        {
            await CheckLorvevoFolder();
            App.LogMessage("Setting Sync folders!");
            var syncFolders = await App.Database.GetSyncFolders(userEmail);

            App.LogMessage($"{syncFolders.Count} Sync folders found!");

            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (syncFolders != null)
            {
                for (var i = syncFolders.Count - 1; i >= 0; i--)
                {
                    var folder = syncFolders[i];

                    // A folder whose directory disappeared is switched off, with its previous
                    // SyncOn kept in WasOnBeforeMissing; when the directory reappears that value
                    // is restored. Example: SyncOn true, directory deleted gives SyncOn false,
                    // WasOnBeforeMissing true and SourceNotFound true; later the directory returns
                    // and SyncOn is true again. Each change is saved at once, without waiting for
                    // the user to save.
                    if (!folder.SourceNotFound && !Directory.Exists(folder.LocalId))
                    {
                        folder.WasOnBeforeMissing = folder.SyncOn;
                        folder.SyncOn = false;
                        folder.SourceNotFound = true;
                        await App.Database.SaveSyncFolder(folder);
                    }
                    else if (folder.SourceNotFound && Directory.Exists(folder.LocalId))
                    {
                        folder.SyncOn = folder.WasOnBeforeMissing;
                        folder.SourceNotFound = false;
                        await App.Database.SaveSyncFolder(folder);
                    }
                }

                SyncFolders = new ObservableCollection<SyncFolder>(syncFolders.OrderBy(x => x.AlbumType).ThenBy(n => n.Name));
                await UpdateFoldersStatus();
            }
        }

        /// <summary>
        /// Unless the user earlier removed the default folder (OnSave sets RemovedLorvevoFolder),
        /// this creates a Lorvevo directory under the Personal special folder and registers it as a
        /// synced system album aimed at the default destination. The lookup uses exact string
        /// equality on LocalId, so an existing row counts only if its stored path is written
        /// identically.
        /// </summary>
        private async Task CheckLorvevoFolder()
        {
            try
            {
                var userPrefs = await App.GetCurrentUserPrefs();
                if (userPrefs.RemovedLorvevoFolder)
                {
                    return;
                }

                var lorvevoFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Lorvevo";

                if (!Directory.Exists(lorvevoFolderPath))
                {
                    Directory.CreateDirectory(lorvevoFolderPath);
                }

                var sf = (await App.Database.GetSyncFolders(userPrefs.UserEmail))
                    .FirstOrDefault(x => x.LocalId.Equals(lorvevoFolderPath));
                if (sf == null)
                {
                    var syncFolder = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = "Lorvevo",
                        AlbumType = (int) AlbumTypeEnum.SystemAlbum,
                        Destination = userPrefs.DefaultDestination,
                        LocalId = lorvevoFolderPath,
                        Count = 0,
                        SyncOn = true
                    };

                    await App.Database.SaveSyncFolder(syncFolder);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so SetSyncFolders goes on loading the list.
                App.Analytics.LogException("SettingsWindow.CheckLorvevoFolder", e);
            }
        }

        private bool _isSaving;

        /// <summary>
        /// Each handler recomputes both flags from live service state and then raises the three
        /// computed properties, because those have no backing field and would otherwise never
        /// refresh.
        /// </summary>
        private void BackupService_SyncingFolderChanged(object sender, SyncFolder sf)
        {
            IsTransferring = App.TransfersService is {State: TransfersService.TransfersState.Sending} &&
                             App.TransfersService.TransferGroups?.Count > 0 &&
                             App.TransfersService.FilesToTransfer?.Count > 0;

            // sf is the folder now syncing; null means folder syncing stopped.
            IsSynching = !IsTransferring && sf != null;

            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_CurrentTransferProgressChanged(object sender, EventArgs e)
        {
            IsTransferring = App.TransfersService is {State: TransfersService.TransfersState.Sending} &&
                             App.TransfersService.TransferGroups?.Count > 0 &&
                             App.TransfersService.FilesToTransfer?.Count > 0;

            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;

            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            IsTransferring = App.TransfersService is {State: TransfersService.TransfersState.Sending} &&
                             App.TransfersService.TransferGroups?.Count > 0 &&
                             App.TransfersService.FilesToTransfer?.Count > 0;

            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;

            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            IsTransferring = App.TransfersService is {State: TransfersService.TransfersState.Sending} &&
                             App.TransfersService.TransferGroups?.Count > 0 &&
                             App.TransfersService.FilesToTransfer?.Count > 0;

            IsSynching = !IsTransferring && App.BackupService?.CurrentSyncingFolder != null;

            OnPropertyChanged(nameof(TransfersTitle));
            OnPropertyChanged(nameof(TransfersProgress));
            OnPropertyChanged(nameof(TransfersPercentage));
        }

        /// <summary>
        /// Chooses a status icon for each folder from its sync database. With a null or empty path
        /// every folder is checked; otherwise only folders whose LocalId is a prefix of path, so
        /// path C:\Photos\2020\a.jpg refreshes the folder C:\Photos.
        /// </summary>
        public async Task UpdateFoldersStatus(string path = null)
        {
            try
            {
                if (SyncFolders == null || SyncFolders.Count == 0)
                {
                    return;
                }

                foreach (var syncFolder in SyncFolders)
                {
                    if (string.IsNullOrEmpty(path) || path.StartsWith(syncFolder.LocalId))
                    {
                        var di = new DirectoryInfo(syncFolder.LocalId);

                        // A folder missing on disk keeps whatever icon it already had.
                        if (di == null || !di.Exists)
                        {
                            continue;
                        }

                        // A read-only folder, or one whose file listing throws, gets the error
                        // icon without opening a database.
                        if (di.Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            syncFolder.StatusImageSource = "../Images/folder_status_error.png";
                            continue;
                        }

                        try
                        {
                            di.GetFiles();
                        }
                        catch (Exception)
                        {
                            syncFolder.StatusImageSource = "../Images/folder_status_error.png";
                            continue;
                        }

                        // The database may belong to this folder or to any ancestor (see
                        // GetSyncDatabasePath); when none is found, the icon is left unchanged.
                        var dbPath = GetSyncDatabasePath(di);

                        if (string.IsNullOrEmpty(dbPath)) continue;

                        // One database is opened per folder and closed in the finally, including
                        // when the hidden-folder branch continues.
                        var db = new SyncDatabase(dbPath);
                        FolderToSync fts = null;

                        try
                        {
                            var currentFolderToSync = new DirectoryInfo(syncFolder.LocalId);

                            if (!currentFolderToSync.Attributes.HasFlag(FileAttributes.Hidden))
                            {
                                var userPrefs = await App.GetCurrentUserPrefs();
                                if (userPrefs?.UserEmail != null)
                                {
                                    // The lookup needs the user's email; without it fts stays null
                                    // and the icon is unchanged.
                                    fts = await db
                                        .GetFolderToSyncFromPath(syncFolder.LocalId, syncFolder.Name,
                                            userPrefs.UserEmail);
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        finally
                        {
                            await db.Close();
                        }

                        if (fts != null)
                        {
                            // TRANSFER and LISTED share the transfer icon, and any status not
                            // listed here shows the error icon.
                            switch (fts.Status)
                            {
                                case (int)FileToSyncStatus.NOT_SYNC:
                                    syncFolder.StatusImageSource = "../Images/folder_status_not_sync.png";
                                    break;

                                case (int)FileToSyncStatus.OK:
                                    syncFolder.StatusImageSource = "../Images/folder_status_ok.png";
                                    break;
                                case (int)FileToSyncStatus.TRANSFER:
                                case (int)FileToSyncStatus.LISTED:
                                    syncFolder.StatusImageSource = "../Images/folder_status_transfer.png";
                                    break;
                                default:
                                    syncFolder.StatusImageSource = "../Images/folder_status_error.png";
                                    break;
                            }

                            fts = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception here abandons the remaining folders for this pass and is only
                // logged.
                App.Analytics.LogException("BackupPrefsVM.UpdateFoldersStatus", e);
            }
        }


        /// <summary>
        /// Walks up from dir to the root, looking for .lorvevo\lorvevo_transfer\syncDB.db3 at each
        /// level. Example: for C:\A\B it checks C:\A\B, then C:\A, then C:\; the root's Parent is
        /// null, so it returns null there.
        /// </summary>
        private string GetSyncDatabasePath(DirectoryInfo dir)
        {
            var path = Path.Combine(dir.FullName, ".lorvevo", "lorvevo_transfer", "syncDB.db3");
            if (File.Exists(path))
            {
                return path;
            }

            if (dir.Parent != null)
            {
                return GetSyncDatabasePath(dir.Parent);
            }

            return null;
        }

        /// <summary>
        /// The save-changes popup takes priority. OnSave returns early when busy or when there are
        /// no changes, and the pending action runs after it either way. Both flags are cleared at
        /// the end, whichever popup was shown.
        /// </summary>
        private async Task OnYesPopup()
        {
            if (ShowingPopupSaveChanges)
            {
                await OnSave();
                _actionConfirmSaveChanges.Invoke();
            }
            else if (ShowingPopupRemoveTransfers)
            {
                await OnClearTransfersQueue();
            }

            ShowingPopupRemoveTransfers = false;
            ShowingPopupSaveChanges = false;
        }

        /// <summary>
        /// Answering No discards the unsaved edits in effect: the pending action runs without
        /// OnSave.
        /// </summary>
        private void OnNoPopup()
        {
            if (ShowingPopupSaveChanges)
            {
                _actionConfirmSaveChanges.Invoke();
            }
            ShowingPopupRemoveTransfers = false;
            ShowingPopupSaveChanges = false;
        }

        /// <summary>
        /// Reached through Yes on the remove-transfers popup; it clears every queue for the current
        /// user.
        /// </summary>
        private async Task OnClearTransfersQueue()
        {
            ShowingPopupRemoveTransfers = false;
            var userPrefs = await App.GetCurrentUserPrefs();

            await App.TransfersService.ClearQueues(userPrefs.UserEmail);
        }

        /// <summary>
        /// Writes only when SyncOn differs from the stored mode, so the repeated calls from the
        /// property setters cost nothing once the two match. After saving and notifying App,
        /// switching sync off while groups are queued asks whether to clear them.
        /// </summary>
        private async Task ApplySyncOn(UserPreferences userPrefs = null)
        {
            userPrefs ??= await App.GetCurrentUserPrefs();

            if (userPrefs != null && userPrefs.SyncModeOn != SyncOn)
            {
                userPrefs.SetSyncModeOn(SyncOn);

                await App.SaveCurrentUserPrefs();

                App.SyncModeChanged();

                if (!SyncOn)
                {
                    if (App.TransfersService?.TransferGroups != null && App.TransfersService.TransferGroups.Count > 0)
                    {
                        ShowingPopupRemoveTransfers = true;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the folder in memory only; OnSave persists it.
        /// </summary>
        private void OnFolderSelectionChanged(SyncFolder folder)
        {
            try
            {
                folder.SyncOn = !folder.SyncOn;

                HasChanges = true;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnFolderSelectionChanged", e);
            }
        }

        /// <summary>
        /// Removal is in memory only; OnSave deletes the database row of any folder no longer in
        /// the collection.
        /// </summary>
        private void OnRemoveFolder(SyncFolder folder)
        {
            try
            {
                SyncFolders.Remove(folder);
                OnPropertyChanged(nameof(SyncFolders));

                HasChanges = true;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnRemoveFolder", e);
            }
        }

        /// <summary>
        /// Hands the folder path to Process.Start; failures are logged, not shown.
        /// </summary>
        private void OnOpenFolder(SyncFolder folder)
        {
            try
            {
                Process.Start(folder.LocalId);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnOpenFolder", e);
            }
        }

        /// <summary>
        /// Opens a folder-only album picker that starts at the folder's current destination, with a
        /// callback that applies the choice. IsBusy is reset as soon as navigation starts, and the
        /// callback runs later, when the user selects.
        /// </summary>
        private void OnEditFolder(SyncFolder folder)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                var page = new AlbumSelectionPage();

                var pageCtx = (AlbumSelectionViewModel) page.DataContext;
                pageCtx.SetOnlyFolders();

                pageCtx.EnableFolderSelection();

                pageCtx.SetNavigation(Navigation);
                pageCtx.SetStartingFolder(folder.Destination).SafeFireAndForget();

                pageCtx.SetSelectedCallback((destinationPath, selection) =>
                {
                    // With exactly one selected item, its label is appended to the path; otherwise
                    // the path is used as given.
                    if (selection.Count == 1)
                    {
                        destinationPath += selection[0].Label;
                    }

                    if (folder.Destination != destinationPath)
                    {
                        folder.Destination = destinationPath;
                        folder.ChangedDestination = true;
                        // Removing the folder and reinserting it at the same index makes the
                        // ObservableCollection raise a change, so the list redraws the new
                        // destination. ChangedDestination tells OnSave to delete the folder's
                        // .lorvevo data.
                        var index = SyncFolders.IndexOf(folder);
                        SyncFolders.Remove(folder);
                        SyncFolders.Insert(index, folder);
                        HasChanges = true;
                    }
                });
                Navigation.Navigate(page);
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnOpenFolder", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Tears down what Init set up. Cancelling the token stops an in-flight Init or OnSave at
        /// its next check, and unregistering messages and service events stops the closed view
        /// model from receiving updates. Unsaved edits are dropped.
        /// </summary>
        private void OnCancel()
        {
            try
            {
                CancelCancellationToken();

                WeakReferenceMessenger.Default.UnregisterAll(this);
                if (App.TransfersService != null)
                {
                    App.TransfersService.StateChanged -= TransfersService_StateChanged;
                    App.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
                    App.TransfersService.CurrentTransferProgressChanged -= TransfersService_CurrentTransferProgressChanged;
                }

                if (App.BackupService != null)
                {
                    App.BackupService.SyncingFolderChanged -= BackupService_SyncingFolderChanged;
                }

                SettingsWindow.Instance.Close();
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnCancel", e);
            }
        }

        private async Task OnAddFolder()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                var userPrefs = await App.GetCurrentUserPrefs();

                if (string.IsNullOrEmpty(userPrefs?.UserEmail))
                {
                    return;
                }

                // The database stays locked while the modal folder dialog is open, and the finally
                // unlocks it.
                await App.Database.Lock();

                var folderBrowserDialog = new FolderBrowserDialog();
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK &&
                    !string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                {
                    var localPath = folderBrowserDialog.SelectedPath;
                    // The name is the last segment after splitting on backslash, so
                    // C:\Users\me\Pictures gives Pictures.
                    var folderName = localPath.Split('\\')?.Last();

                    var syncFolder = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = folderName,
                        AlbumType = (int) AlbumTypeEnum.UserAlbum,
                        Destination = userPrefs.DefaultDestination + "<-|#|->" + folderName,
                        LocalId = localPath,
                        Count = 0,
                        NewlyAdded = true,
                        SyncOn = true
                    };

                    // Added only to the collection, with NewlyAdded set so that OnSave logs the
                    // add event once the folder is persisted.
                    SyncFolders.Add(syncFolder);

                    OnPropertyChanged(nameof(SyncFolders));

                    HasChanges = true;
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnAddFolder", e);
            }
            finally
            {
                App.Database.Unlock();

                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs two passes. First, every stored folder whose Id is missing from SyncFolders is
        /// deleted, along with its .lorvevo data. Second, every folder left in the collection is
        /// saved. After both passes the backup worker is restarted and HasChanges is cleared.
        /// </summary>
        private async Task OnSave()
        {
            if (IsBusy || !HasChanges)
            {
                return;
            }

            IsBusy = true;
            IsSaving = true;

            try
            {
                var ct = GetCancellationToken(false);

                var userPrefs = await App.GetCurrentUserPrefs();

                var allSyncFolders = await App.Database.GetSyncFolders(userPrefs.UserEmail);

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // null means the user has not been asked yet. It stays null while the removed
                // folders have no queued transfers, so the next removed folder is checked again;
                // after the first answer nobody is asked again. Example: removing A (nothing
                // queued) and then B (queued) shows the popup only for B, and a Yes clears B's
                // transfers.
                bool? hasTransfers = null;

                foreach (var syncFolder in allSyncFolders)
                {
                    if (SyncFolders.FirstOrDefault(x => x.Id.Equals(syncFolder.Id)) == null)
                    {
                        if (hasTransfers == null)
                        {
                            var task = await App.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);

                            if (task != null && App.TransfersService.TransferGroups?.Count(x=>x.TaskId == task.Id) > 0)
                            {
                                _popupTask = new TaskCompletionSource<bool>();
                                ShowingPopupRemoveFolders = true;
                                hasTransfers = await _popupTask.Task;
                                ShowingPopupRemoveFolders = false;
                            }
                        }

                        // Transfers are cleared only after a Yes; No or no question leaves them
                        // queued.
                        if (hasTransfers ?? false)
                        {
                            var task = await App.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);

                            if (task != null && App.TransfersService.TransferGroups?.Count(x=>x.TaskId == task.Id) > 0)
                            {
                                await App.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                            }
                        }

                        RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);

                        // The row is deleted without awaiting, so the loop continues at once.
                        App.Database.DeleteSyncFolder(syncFolder).SafeFireAndForget();

                        App.Analytics?.LogEvent("RemovedSyncfolder");

                        // Removing the system Lorvevo folder sets RemovedLorvevoFolder so that
                        // CheckLorvevoFolder does not recreate it on the next load.
                        if (syncFolder.AlbumType != (int) AlbumTypeEnum.SystemAlbum ||
                            !syncFolder.Name.ToLower().Equals("lorvevo"))
                        {
                            continue;
                        }

                        userPrefs.RemovedLorvevoFolder = true;

                        await App.SaveCurrentUserPrefs();
                    }
                }

                foreach (var syncFolder in SyncFolders)
                {
                    if (syncFolder == null)
                    {
                        continue;
                    }

                    // Every remaining folder is saved, whether edited or not.
                    await App.Database.SaveSyncFolder(syncFolder);

                    if (syncFolder.NewlyAdded)
                    {
                        App.Analytics?.LogEvent("AddedSyncfolder");
                    }

                    syncFolder.NewlyAdded = false;

                    // After a destination change, the folder's .lorvevo data is deleted before the
                    // worker restarts.
                    if (syncFolder.ChangedDestination)
                    {
                        RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                        syncFolder.ChangedDestination = false;
                    }

                    // Cancellation is checked after each save; returning here skips the worker
                    // restart and leaves HasChanges true.
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }
                }

                // The restart lets the worker pick up the list that was just saved.
                App.RestartBackupWorker();

                HasChanges = false;
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferencesViewModel.OnSave", e);
            }
            finally
            {
                IsBusy = false;
                IsSaving = false;
            }
        }

        /// <summary>
        /// Deletes the .lorvevo folder in folderPath and in every subfolder below it. It is deleted
        /// before the subfolders are listed, so the walk does not descend into it. Each recursive
        /// call has its own try, so a failure in one branch is logged and its siblings are still
        /// processed.
        /// </summary>
        private void RemoveAllLorvevoHiddenFolders(string folderPath)
        {
            try
            {
                var folderDi = new DirectoryInfo(folderPath);

                if (!folderDi.Exists)
                {
                    return;
                }

                var lorvevoHiddenFolderDi = new DirectoryInfo(Path.Combine(folderPath, ".lorvevo"));

                if (lorvevoHiddenFolderDi.Exists)
                {
                    lorvevoHiddenFolderDi.Delete(true);
                }

                var subFolders = folderDi.GetDirectories();

                if (subFolders.Length == 0)
                {
                    return;
                }

                foreach (var directoryInfo in subFolders)
                {
                    RemoveAllLorvevoHiddenFolders(directoryInfo.FullName);
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("BackupPreferences.RemoveAllLorvevoHiddenFolders", e);
            }
        }
    }
}
