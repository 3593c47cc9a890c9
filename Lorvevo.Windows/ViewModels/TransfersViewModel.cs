/*
 * Drives the transfers window. It mirrors the transfer service's task groups and file queue into
 * bindable lists, and lets the user expand one task to see its pending and failed files. From
 * there the user can pause, resume, reload or remove tasks, sections and single files. Init waits
 * for App.TransfersService, then subscribes to its ProgressChanged and StateChanged events, which
 * refresh TransferGroups, FilesToTransfer and the window height. Removals go either straight to
 * App.Database or through a confirmation popup, whose kind and payload wait in popupType and
 * popupInfo until OnPopupConfirm runs. Queue changes are announced with
 * TransfersQueueUpdatedMessage through WeakReferenceMessenger, and window resizing only takes
 * effect once SetWindow has supplied the window.
 */
using Lorvevo.Database;
using Lorvevo.Desktop;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Popups;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Xamarin.Forms;
using static Lorvevo.Desktop.Resources.DesktopStrings;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    /// <summary>
    /// One instance serves both the transfers window and the ConfirmRemovePopup, because
    /// ShowConfirmPopup sets the popup's DataContext to this view model.
    /// </summary>
    class TransfersViewModel : BaseViewModel
    {
        /// <summary>
        /// Non-null only while a settings window opened from here is showing;
        /// SettingsWindow_Closing resets it to null, so OnSettings creates and shows the window
        /// once and otherwise just brings it forward.
        /// </summary>
        private SettingsWindow settingsWindow;
        /// <summary>
        /// _window, _originalTop and _windowOnTop are captured in SetWindow; UpdateWindowHeight
        /// resizes _window and, when not anchored on top, moves Top so the bottom edge stays where
        /// a 470-high window would end.
        /// </summary>
        private TransfersWindow _window;
        private double _originalTop;
        private bool _windowOnTop;
        private UserPreferences _userPrefs;
        /// <summary>
        /// At most one popup exists at a time: ShowConfirmPopup does nothing while this is set, and
        /// PopupWindow_Closing clears it.
        /// </summary>
        private Window popupWindow;
        private enum PopupType { RemoveFolder, RemoveSection, RemoveFile }
        /// <summary>
        /// popupInfo carries the pending action's payload: a task id (int) for RemoveFolder, a
        /// section status (int) for RemoveSection and a FileToTransfer for RemoveFile;
        /// OnPopupConfirm casts it by popupType.
        /// </summary>
        private PopupType popupType;
        private object popupInfo;

        public Command SettingsCommand { get; private set; }
        public Command<int> ExpandFolderCommand { get; private set; }
        public Command<int> CloseFolderCommand { get; private set; }
        public Command<TransferGroup> RemoveFolderCommand { get; private set; }
        public Command<FileToTransfer> ToggleExpandedCommand { get; private set; }
        public Command<TransferGroup> PlayCommand { get; private set; }
        public Command<TransferGroup> PauseCommand { get; private set; }

        public Command ConfirmPopupCommand { get; private set; }
        public Command CancelPopupCommand { get; private set; }
        public Command<FileToTransfer> ShowInFolderCommand { get; private set; }
        public Command<FileToTransfer> ReloadFileCommand{ get; private set; }
        public Command<FileToTransfer> RemoveFileCommand{ get; private set; }
        public Command<int> RemoveSectionCommand { get; private set; }
        public Command<int> ReloadSectionCommand { get; private set; }

        public Command SwitchDontAskCommand { get; private set; }
        public Command SwitchPauseCommand { get; private set; }
        public Command<FileToTransfer> ErrorInfoCommand { get; private set; }
        public Command<TransferGroup> OpenFolderCommand { get; private set; }

        /// <summary>
        /// These three auto-properties raise no change notification; ShowConfirmPopup sets them
        /// before assigning the popup's DataContext, so the new popup reads the current values when
        /// it binds.
        /// </summary>
        public bool ShowingPopup { get; private set; }
        public string PopupText { get; private set; }
        public string PopupText2 { get; private set; }

        /// <summary>
        /// Remembers the single remaining group so ShowingLastCompletedTask can tell, once the list
        /// becomes empty, whether that last task ended as Done.
        /// </summary>
        TransferGroup _lastTask;
        private bool _isPaused;
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                SetProperty(ref _isPaused, value);
                // ShowPausedMessage has no backing field and is derived from IsPaused, so its
                // change is raised here by hand.
                OnPropertyChanged(nameof(ShowPausedMessage));
            }
        }

        public bool ShowPausedMessage { get { return IsPaused; } }

        List<TransferGroup> _transferGroups;
        /// <summary>
        /// Replaced as a whole when the set of task ids changes; otherwise
        /// TransfersService_ProgressChanged updates the existing items in place so the bound rows
        /// stay the same objects.
        /// </summary>
        public List<TransferGroup> TransferGroups
        {
            get
            {
                return _transferGroups;
            }
            set
            {
                SetProperty(ref _transferGroups, value);
            }
        }

        List<FileToTransfer> _filesToTransfer;
        /// <summary>
        /// Flat list for the expanded task: header items, which are FileToTransfer objects with a
        /// non-empty HeaderText, mixed with real files. Other methods tell the two apart by
        /// HeaderText.
        /// </summary>
        public List<FileToTransfer> FilesToTransfer
        {
            get
            {
                return _filesToTransfer;
            }
            set
            {
                SetProperty(ref _filesToTransfer, value);
            }
        }

        /// <summary>
        /// Rebuilds FilesToTransfer for the expanded task as an "in progress" header plus non-error
        /// files, then an "in error" header plus error files. Each file group is included only when
        /// its SHOW_* setting is on. For example, 3 pending and 2 failed files with both sections
        /// shown give 7 items; with the pending section collapsed they give 4 (header, header, 2
        /// errors). When no folder is expanded the previous list is left untouched.
        /// </summary>
        private async void SetFilesToTransfer()
        {
            if (FolderExpanded && App.TransfersService?.FilesToTransfer != null)
            {
                List<FileToTransfer> waitingList = new List<FileToTransfer>();
                // The "current" set is everything not in error, so finished files of the task are
                // listed in the in-progress section too.
                List<FileToTransfer> currentTaskFiles = App.TransfersService?.FilesToTransfer?
                                                                        .Where(x => x.TransferTaskId == _folderExpandedId && x.Status != FileToTransfer.Error)
                                                                        .ToList();
                List<FileToTransfer> errorTaskFiles = App.TransfersService?.FilesToTransfer?
                                                                        .Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error)
                                                                        .ToList();

                // A section's header appears only when it has files; its count is taken before the
                // visibility setting is applied, so a collapsed header still shows the full total.
                if (currentTaskFiles.Count > 0)
                {
                    bool showWaitingFiles = App.AppSettings.GetValueOrDefault("SHOW_WAITING_FILES", true);
                    FileToTransfer waiting = new FileToTransfer();
                    waiting.HeaderText = String.Format("{0} [{1}]", transfer_window_files_in_progress, currentTaskFiles?.Count ?? 0);
                    waiting.Status = FileToTransfer.Waiting;
                    waiting.Expanded = showWaitingFiles;
                    waiting.HeaderBackColor = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["PrimaryColorBrush"];
                    waitingList.Add(waiting);

                    if (showWaitingFiles)
                    {
                        waitingList.AddRange(currentTaskFiles);
                    }
                }

                if (errorTaskFiles.Count > 0)
                {
                    bool showErrorFiles = App.AppSettings.GetValueOrDefault("SHOW_ERROR_FILES", true);
                    FileToTransfer error = new FileToTransfer();
                    error.HeaderText = String.Format("{0} [{1}]", transfer_window_files_in_error, errorTaskFiles?.Count ?? 0);
                    error.Status = FileToTransfer.Error;
                    error.Expanded = showErrorFiles;
                    error.HeaderBackColor = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["ErrorColorBrush"];
                    waitingList.Add(error);

                    if (showErrorFiles)
                    {
                        waitingList.AddRange(errorTaskFiles);
                    }
                }

                // The header objects are new on every call, so their Expanded state comes only
                // from the saved settings and not from the previous list.
                FilesToTransfer = waitingList;
            }
        }

        /// <summary>
        /// Not self-notifying: callers raise FoldersMaxHeight after changing FolderExpanded, as
        /// OnExpandFolder, OnCloseFolder and Init do.
        /// </summary>
        public int FoldersMaxHeight
        {
            get
            {
                if (FolderExpanded)
                {
                    return 77;
                }
                else
                {
                    return 385;
                }
            }
        }

        /// <summary>
        /// Scrolling of the group list is turned off while one folder is expanded, because then the
        /// list holds only that group.
        /// </summary>
        public bool FoldersScrollEnabled
        {
            get
            {
                return !FolderExpanded;
            }
        }

        /// <summary>
        /// The service's state enum is exposed as an int for binding; TransfersService_StateChanged
        /// raises its change.
        /// </summary>
        public int TransfersState { get { return (int)App.TransfersService.State; } }

        bool _folderExpanded;
        public bool FolderExpanded
        {
            get
            {
                return _folderExpanded;
            }
            set
            {
                SetProperty(ref _folderExpanded, value);
            }
        }

        /// <summary>
        /// -1 means no task is expanded. OnCloseFolder resets it together with FolderExpanded, but
        /// TransfersService_ProgressChanged can set it to -1 while FolderExpanded stays true when
        /// the last completed task is still shown.
        /// </summary>
        int _folderExpandedId = -1;

        bool _dontAskAgain;
        /// <summary>
        /// Bound to the popup's "don't ask again" switch; ShowConfirmPopup resets it to false, and
        /// only OnPopupConfirm saves it into the DONT_ASK_* setting matching the popup type.
        /// </summary>
        public bool DontAskAgain
        {
            get
            {
                return _dontAskAgain;
            }
            set
            {
                SetProperty(ref _dontAskAgain, value);
            }
        }

        /// <summary>
        /// Holds the fresh group objects from the latest GetTransferGroups call, whose
        /// PropertyChanged this view model may be subscribed to; CleanUpdatedGroups unsubscribes
        /// and empties it before it is refilled, so handlers do not pile up.
        /// </summary>
        List<TransferGroup> _transferGroupsUpdated = new List<TransferGroup>();

        /// <summary>
        /// Async handlers are wrapped with SafeFireAndForget because Command takes synchronous
        /// delegates; Init is started last and not awaited, so TransferGroups stays null until the
        /// transfer service exists.
        /// </summary>
        public TransfersViewModel()
        {
            SettingsCommand = new Command(OnSettings);

            ExpandFolderCommand = new Command<int>(OnExpandFolder);
            CloseFolderCommand = new Command<int>(OnCloseFolder);
            ToggleExpandedCommand = new Command<FileToTransfer>(ToggleExpand);

            PlayCommand = new Command<TransferGroup>((TransferGroup f) => { OnPlay(f).SafeFireAndForget(); });
            PauseCommand = new Command<TransferGroup>((TransferGroup f) => { OnPause(f).SafeFireAndForget(); });
            RemoveFolderCommand = new Command<TransferGroup>((TransferGroup ft) => { OnRemoveFolder(ft).SafeFireAndForget(); });

            ConfirmPopupCommand = new Command(() => { OnPopupConfirm().SafeFireAndForget(); });
            CancelPopupCommand = new Command(OnPopupCancel);

            SwitchDontAskCommand = new Command(OnSwitchDontAskAgain);

            ShowInFolderCommand = new Command<FileToTransfer>(ShowInFolder);
            ReloadFileCommand = new Command<FileToTransfer>((FileToTransfer f) => { ReloadFile(f, false).SafeFireAndForget(); });
            RemoveFileCommand = new Command<FileToTransfer>((FileToTransfer f) => { OnRemoveFile(f).SafeFireAndForget(); });
            RemoveSectionCommand = new Command<int>((int i) => { OnRemoveSection(i).SafeFireAndForget(); });
            ReloadSectionCommand = new Command<int>((int i) => { ReloadSection(i).SafeFireAndForget(); });
            SwitchPauseCommand = new Command(OnSwitchPause);
            ErrorInfoCommand = new Command<FileToTransfer>(ToggleErrorDetail);
            OpenFolderCommand = new Command<TransferGroup>(OpenFolder);

            Init().SafeFireAndForget();
        }

        public void CleanUpdatedGroups()
        {
            _transferGroupsUpdated?.ForEach(x => x.PropertyChanged -= NewTransferGroup_PropertyChanged);
            _transferGroupsUpdated?.Clear();
        }

        /// <summary>
        /// Toggles the clicked file's error detail and collapses every other one, so at most one
        /// detail is open; the height is recomputed because an open detail adds 113 in
        /// UpdateWindowHeight.
        /// </summary>
        private void ToggleErrorDetail(FileToTransfer ftt)
        {
            if (ftt != null)
            {
                ftt.ExpandedError = !ftt.ExpandedError;
                foreach (FileToTransfer f in FilesToTransfer)
                {
                    if (f.Id != ftt.Id)
                    {
                        f.ExpandedError = false;
                    }
                }
                UpdateWindowHeight();
            }
        }

        private void OnSwitchDontAskAgain()
        {
            DontAskAgain = !DontAskAgain;
        }

        /// <summary>
        /// Global pause: the flag is persisted under PAUSED before App.TransfersPausedChanged runs,
        /// and UpdateContextMenuMessage lets its listeners redraw their pause state.
        /// </summary>
        private void OnSwitchPause()
        {
            IsPaused = !IsPaused;
            App.AppSettings.AddOrUpdateValue("PAUSED", IsPaused);

            App.TransfersPausedChanged();

            if (IsPaused)
            {
                App.Analytics.LogEvent("TransfersPausedAll");
            }
            else
            {
                App.Analytics.LogEvent("TransfersResumedAll");
            }
            
            WeakReferenceMessenger.Default.Send(new UpdateContextMenuMessage());
        }
    
        /// <summary>
        /// Walks up the parent chain until an existing directory is found, so a removed subfolder
        /// opens its nearest existing ancestor; for C:\a\b\c where only C:\a exists, C:\a is
        /// opened. If no ancestor exists nothing starts, and any exception such as a null or
        /// malformed path is only logged.
        /// </summary>
        private void ShowInFolder(FileToTransfer file)
        {
            try
            {
                var dir = new System.IO.DirectoryInfo(file.LocalFolderPath);

                while (!dir.Exists && dir.Parent != null)
                {
                    dir = dir.Parent;
                }

                if (dir.Exists)
                {
                    Process.Start(dir.FullName);
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.ShowInFolder", ex);
            }
        }

        /// <summary>
        /// Tree-download tasks open the user's default download folder. Other tasks open the local
        /// folder of the task's first file, searching the service's list or, when that is null, the
        /// view's FilesToTransfer.
        /// </summary>
        private void OpenFolder(TransferGroup group)
        {
            try
            {
                if (group.TransferType == (int)TransferType.TO_GENERATE_AND_DOWNLOAD_TREE)
                {
                    Process.Start(_userPrefs.DefaultDownload);
                }
                else
                {
                    var fileTransfer = (App.TransfersService.FilesToTransfer ?? FilesToTransfer)?.FirstOrDefault(x => x.TransferTaskId == group.TaskId);

                    if (fileTransfer != null)
                    {
                        Process.Start(fileTransfer.LocalFolderPath);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OpenFolder", ex);
            }
        }

        /// <summary>
        /// Resets a file so it transfers again from the start: Waiting status, zero bytes and no
        /// UploadId. With fromSection true the task status reset, queue message and analytics are
        /// skipped, so ReloadSection can do them once for the whole section.
        /// </summary>
        private async Task ReloadFile(FileToTransfer file, bool fromSection)
        {
            try
            {
                file.Status = FileToTransfer.Waiting;
                file.BytesLoaded = 0;
                file.UploadId = null;
                await App.Database.UpdateFileToTransfer(file);

                if (!fromSection)
                {
                    await ResetTransferTaskStatus(file.TransferTaskId);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
					App.Analytics.LogEvent("TransfersReloadFile");
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.ReloadFile", ex);
            }
        }

        /// <summary>
        /// Finished files are removed at once from the database; unfinished ones are removed
        /// directly only when DONT_ASK_REMOVE_FILE is set, otherwise the popup is shown.
        /// Afterwards, if the expanded task has no non-header unfinished item left in
        /// FilesToTransfer, the task itself is deleted and the folder closed.
        /// </summary>
        private async Task OnRemoveFile(FileToTransfer file)
        {
            try
            {
                if (file.Status == FileToTransfer.Finished)
                {
                    await App.Database.RemoveFileToTransfer(file.Id);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else if (App.AppSettings.GetValueOrDefault("DONT_ASK_REMOVE_FILE", false))
                {
                    await RemoveFile(file);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                {
                    ShowConfirmPopup(PopupType.RemoveFile, file, transfer_window_confirm_remove_file, file.FileName);
                }

                // Headers are excluded by their HeaderText. For example, [header, file A waiting]
                // after RemoveFile drops A becomes [header], the count is 0 and the task is
                // removed.
                int waitingFilesCount = FilesToTransfer.Where(x => String.IsNullOrEmpty(x.HeaderText) && x.Status != FileToTransfer.Finished).Count();
                if (waitingFilesCount == 0)
                {
                    // In this case, the files have all been transferred, so we remove the transfer from the list
                    await App.Database.RemoveTransferTask(_folderExpandedId);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    OnCloseFolder(_folderExpandedId);
                }

                UpdateWindowHeight();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnRemoveFile", ex);
            }
        }
        /// <summary>
        /// The popup is placed manually at the centre of the work area. Losing focus closes it
        /// through PopupWindow_Deactivated, and PopupWindow_Closing detaches the handlers and
        /// clears popupWindow, so the next call can open a new one.
        /// </summary>
        private void ShowConfirmPopup(PopupType popType, object popInfo, string text1, string text2)
        {
            try
            {
                if (popupWindow == null)
                {
                    DontAskAgain = false;
                    ShowingPopup = true;
                    popupType = popType;
                    popupInfo = popInfo;
                    PopupText = text1;
                    PopupText2 = text2;
                    popupWindow = new ConfirmRemovePopup();
                    popupWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    popupWindow.Deactivated += PopupWindow_Deactivated;
                    popupWindow.Closing += PopupWindow_Closing;
                    popupWindow.DataContext = this;
                    // For a 1920-wide work area and a 400-wide popup, Left = (1920 - 400) / 2 =
                    // 760; Top is computed the same way from the heights.
                    popupWindow.Left = (SystemParameters.WorkArea.Width - popupWindow.Width) / 2;
                    popupWindow.Top = (SystemParameters.WorkArea.Height - popupWindow.Height) / 2;
                    popupWindow.Show();
                    popupWindow.Activate();
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.ShowConfirmPopup", ex);
            }
        }

        /// <summary>
        /// For the pending section, checks whether the expanded task still has files that are
        /// neither finished nor in error. If none remain, the section is removed without asking.
        /// The error section always counts as having pending files. hasPendingFiles is passed on so
        /// RemoveSection marks files not-to-sync only when something was still pending.
        /// </summary>
        private async Task OnRemoveSection(int iStatus)
        {
            try
            {
                bool hasPendingFiles = true;
                if (iStatus == FileToTransfer.Waiting && FilesToTransfer.Where(x => x.TransferTaskId == _folderExpandedId && x.Status != FileToTransfer.Finished && !(x.Status == FileToTransfer.Error)).Count() == 0)
                {
                    hasPendingFiles = false;
                }

                if (App.AppSettings.GetValueOrDefault("DONT_ASK_REMOVE_SECTION", false) || !hasPendingFiles)
                {
                    await RemoveSection(iStatus, hasPendingFiles);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                {
                    ShowConfirmPopup(PopupType.RemoveSection, iStatus, transfer_window_confirm_remove_section, null);
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnRemoveSection", ex);
            }
        }

        /// <summary>
        /// Only the error section is reloaded: each error file is reset with fromSection true, then
        /// the task status is reset once using the first file's task id. The queue message is sent
        /// whatever the status.
        /// </summary>
        private async Task ReloadSection(int iStatus)
        {
            try
            {
                List<FileToTransfer> errorFiles;
                if (iStatus == FileToTransfer.Error)
                {
                    errorFiles = App.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error).ToList();

                    foreach (FileToTransfer f in errorFiles)
                    {
                        await ReloadFile(f, true); 
                    }

                    await ResetTransferTaskStatus(errorFiles[0].TransferTaskId); // Change the status of the transfer task
                }

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage()); // Only need to send this message once per segment 
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.ReloadSection", ex);
            }
        }

        /// <summary>
        /// Changes nothing unless the task is in Error. It then becomes Waiting if FilesToTransfer
        /// still holds an unfinished file of the task, otherwise Done. The user email falls back to
        /// an empty string while preferences are not loaded.
        /// </summary>
        private async Task ResetTransferTaskStatus(int taskId)
        {
            var group = await App.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");
            if (group != null && group.Status == (int)TransferTaskStatus.Error)
            {
                if (FilesToTransfer.Count(x => x.TransferTaskId == taskId && x.Status != FileToTransfer.Finished) > 0)
                {
                    await App.Database.SetTransferTaskState(taskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");
                }
                else
                {
                    await App.Database.SetTransferTaskState(taskId, TransferTaskStatus.Done, _userPrefs?.UserEmail ?? "");
                }
            }
        }

        /// <summary>
        /// Runs the action saved by ShowConfirmPopup, then stores DontAskAgain under the matching
        /// DONT_ASK_* key. Sections are removed with hasPendingFiles true because that popup is
        /// only shown when files are pending. Closing the popup at the end triggers
        /// PopupWindow_Closing, which resets the popup state.
        /// </summary>
        public async Task OnPopupConfirm()
        {
            try
            {
                if (popupType == PopupType.RemoveFolder)
                {
                    await RemoveFolder((int)popupInfo);
                    App.AppSettings.AddOrUpdateValue("DONT_ASK_REMOVE_FOLDER", DontAskAgain);
                }
                else if (popupType == PopupType.RemoveSection)
                {
                    await RemoveSection((int)popupInfo, true);
                    App.AppSettings.AddOrUpdateValue("DONT_ASK_REMOVE_SECTION", DontAskAgain);
                }
                else if (popupType == PopupType.RemoveFile)
                {
                    await RemoveFile((FileToTransfer)popupInfo);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    App.AppSettings.AddOrUpdateValue("DONT_ASK_REMOVE_FILE", DontAskAgain);

                    // Same cleanup as in OnRemoveFile: once the expanded task has no non-header
                    // unfinished item left, its task row is deleted and the folder view closes.
                    int waitingFilesCount = FilesToTransfer.Where(x => String.IsNullOrEmpty(x.HeaderText) && x.Status != FileToTransfer.Finished).Count();
                    if (waitingFilesCount == 0)
                    {
                        await App.Database.RemoveTransferTask(_folderExpandedId);
                        WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                        OnCloseFolder(_folderExpandedId);
                    }
                }

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                popupWindow?.Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnPopupConfirm", ex);
            }
        }

        /// <summary>
        /// Removes one section of the expanded task. For the Error status it takes the files in
        /// error; for any other status it takes every non-error file, finished ones included. The
        /// files are removed from the service's in-memory list and from the database, then the task
        /// status is reset. The task is deleted when nothing unfinished remains and analysis has
        /// finished or it is an upload. For auto tasks the removed files are finally marked
        /// NotToSync.
        /// </summary>
        private async Task RemoveSection(int iStatus, bool hasPendingFiles)
        {
            try
            {
                List<FileToTransfer> files = null;
                if (iStatus == FileToTransfer.Error)
                {
                    files = App.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error).ToList();
                }
                else
                {
                    files = App.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status != FileToTransfer.Error).ToList();
                }

                // The selection is null only when the service or its file list is null; the view
                // then just collapses.
                if (files == null)
                {
                    OnCloseFolder(_folderExpandedId);
                    return;
                }
                else
                {
                    // The RemoveAll predicate matches the selection above, and the database call
                    // receives the same choice as a flag telling it whether to remove error files.
                    App.TransfersService?.FilesToTransfer?.RemoveAll(x => x.TransferTaskId == _folderExpandedId && (iStatus == FileToTransfer.Error ? x.Status == FileToTransfer.Error : !(x.Status == FileToTransfer.Error)));
                    await App.Database.RemoveFilesToTransferForTaskAndStatus(_folderExpandedId, iStatus == FileToTransfer.Error, _userPrefs?.UserEmail ?? "");
                }

                await ResetTransferTaskStatus(_folderExpandedId); // Change the status of the transfer task

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage()); // Only need to send this message once

                var currentTask = await App.Database.GetTransferTask(_folderExpandedId, _userPrefs?.UserEmail ?? "");
                // The count is nullable: when the service list is null it is null, and null == 0
                // is false, so the task is kept.
                int? waitingFilesCount = App.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == _folderExpandedId && String.IsNullOrEmpty(x.HeaderText) && x.Status != FileToTransfer.Finished);
                if (waitingFilesCount == 0 && (currentTask.AnalysisFinished || currentTask.TransferType == (int)TransferType.Upload))
                {
                    // In this case, the files have all been transferred, so we remove the transfer from the list
                    await App.Database.RemoveTransferTask(_folderExpandedId);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    OnCloseFolder(_folderExpandedId);
                }

                UpdateWindowHeight();

                // files still holds the removed objects captured before RemoveAll, so their sync
                // entries can be updated after the UI has moved on; this runs without being
                // awaited.
                if ((currentTask?.Auto ?? false) && hasPendingFiles)
                {
                    SetFilesNotToSyncAnymore(files).SafeFireAndForget();
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.RemoveSection", ex);
            }
        }

        /// <summary>
        /// Updates the files one after another from the end of the list, awaiting each, so only one
        /// sync database is open at a time.
        /// </summary>
        private async Task SetFilesNotToSyncAnymore(List<FileToTransfer> files)
        {
            for (int i = files.Count - 1; i >= 0; i--)
            {
                var file = files[i];
                await SetFileNotToSyncAnymore(file);
            }
        }

        /// <summary>
        /// Opens the file's own sync database, sets its entry to NotToSync and has UtilsDesktop
        /// recompute the containing sync folder's status. The finally block closes the database
        /// even when the lookup or update throws; the exception itself reaches the caller.
        /// </summary>
        private async Task SetFileNotToSyncAnymore(FileToTransfer file)
        {
            SyncDatabase syncDB = new SyncDatabase(file.DatabasePath);
            try
            {
                var fileToSync = await syncDB.GetFileToSync(file.FileToSyncId);
                if (fileToSync != null)
                {
                    fileToSync.Status = FileToSync.NotToSync;
                    await syncDB.UpdateFileToSync(fileToSync);

                    await UtilsDesktop.UpdateFolderToSyncStatus(syncDB, fileToSync.FolderToSyncId, _userPrefs?.UserEmail ?? "");
                }
            }
            finally
            {
                if (syncDB != null) 
                {
                    await syncDB.Close();
                }
            }
        }

        /// <summary>
        /// Looks the task up with the file's own User value; if the task is gone nothing is
        /// removed. For auto tasks the sync entry is set to NotToSync first. The file then leaves
        /// FilesToTransfer before the task status is reset, so a task whose last unfinished file is
        /// removed can become Done.
        /// </summary>
        private async Task RemoveFile(FileToTransfer file)
        {
            try
            {
                var tt = await App.Database.GetTransferTask(file.TransferTaskId, file.User);
                if (tt == null)
                {
                    return;
                }

                if (tt.Auto)
                {
                    await SetFileNotToSyncAnymore(file);
                }

                FilesToTransfer.Remove(file);
                await App.Database.RemoveFileToTransfer(file.Id);

                await ResetTransferTaskStatus(file.TransferTaskId);

                App.Analytics.LogEvent("TransfersRemoveFile");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.RemoveFile", ex);
            }
        }

        /// <summary>
        /// Deletes a task and all its file rows. For an auto task still running (neither Done nor
        /// Error), its sync folder has SyncOn turned off. Its error files go through RemoveFile one
        /// by one, which marks them NotToSync. A missing task only collapses the view.
        /// </summary>
        private async Task RemoveFolder(int taskId)
        {
            try
            {
                var tt = await App.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");
                if (tt == null)
                {
                    OnCloseFolder(taskId);
                    return;
                }

                if (tt.Auto)
                {
                    if (tt.Status != (int)TransferTaskStatus.Done && tt.Status != (int)TransferTaskStatus.Error) // Remove folder to sync as we cancelled the upload
                    {
                        var fts = (await App.Database.GetSyncFolders(_userPrefs?.UserEmail ?? ""))?.FirstOrDefault(x => x.Id == tt.SyncFolderId);
                        if (fts != null)
                        {
                            fts.SyncOn = false;
                            await App.Database.SaveSyncFolder(fts);
                        }
                    }

                    if (FilesToTransfer != null && FilesToTransfer.Count > 0)
                    {
                        // Set all the files in error to not sync anymore
                        for (var i = FilesToTransfer.Count - 1; i >= 0; i--)
                        {
                            var file = FilesToTransfer[i];
                            if (file.TransferTaskId == taskId && file.Status == FileToTransfer.Error)
                            {
                                await RemoveFile(file);
                            }
                        }
                    }
                }

                await App.Database.RemoveFilesToTransferForTask(taskId, _userPrefs?.UserEmail ?? "");
                await App.Database.RemoveTransferTask(taskId);

                // Only FolderExpanded is cleared here; _folderExpandedId keeps the removed id.
                if (_folderExpandedId == taskId) 
                {
                    FolderExpanded = false;
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.RemoveFolder", ex);
            }
        }

        /// <summary>
        /// Cancelling saves no setting, so a ticked DontAskAgain is discarded.
        /// </summary>
        public void OnPopupCancel()
        {
            try
            {
                popupWindow?.Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnPopupCancel", ex);
            }
        }

        /// <summary>
        /// OnPlay and OnPause only write the new task state to the database and send the queue
        /// message; the message's listeners act on the new state.
        /// </summary>
        private async Task OnPlay(TransferGroup folder)
        {
            try
            {
                await App.Database.SetTransferTaskState(folder.TaskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                App.Analytics.LogEvent("TransfersResumedFolder");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnPlay", ex);
            }
        }

        private async Task OnPause(TransferGroup folder)
        {
            try
            {
                await App.Database.SetTransferTaskState(folder.TaskId, TransferTaskStatus.Paused, _userPrefs?.UserEmail ?? "");
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                App.Analytics.LogEvent("TransfersPausedFolder");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnPause", ex);
            }
        }

        /// <summary>
        /// Raised by the service on state changes; PAUSED is reread so a pause toggled elsewhere is
        /// reflected here as well.
        /// </summary>
        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("TransfersState");
            OnPropertyChanged("FilesToTransfer");
            IsPaused = App.AppSettings.GetValueOrDefault("PAUSED", false);
        }

        /// <summary>
        /// Preferences are loaded first so later database calls have the user email; then it polls
        /// every 10 ms for as long as App.TransfersService is null before subscribing to its events
        /// and loading the first group list.
        /// </summary>
        private async Task Init()
        {
            _userPrefs = await App.GetCurrentUserPrefs();

            while (App.TransfersService == null)
            {
                await Task.Delay(10);
            }

            App.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            App.TransfersService.StateChanged += TransfersService_StateChanged;
            IsPaused = App.AppSettings.GetValueOrDefault("PAUSED", false);

            TransferGroups = GetTransferGroups();
            OnPropertyChanged("FoldersMaxHeight");
            OnPropertyChanged("FoldersScrollEnabled");
        }

        /// <summary>
        /// When a folder is expanded, returns a new list with only that task's group (zero or one
        /// item). Otherwise it returns the service's own list instance, which TransferGroups may
        /// then share.
        /// </summary>
        private List<TransferGroup> GetTransferGroups()
        {
            if (FolderExpanded)
            {
                return App.TransfersService?.TransferGroups?.Where(x => x.TaskId == _folderExpandedId).ToList();
            }
            else 
            {
                return App.TransfersService?.TransferGroups;
            }
        }

        /// <summary>
        /// Toggles a section header and saves its state under SHOW_WAITING_FILES or
        /// SHOW_ERROR_FILES by the header's status, then rebuilds the list and height so the
        /// section's files appear or disappear.
        /// </summary>
        private void ToggleExpand(FileToTransfer fht)
        {
            try
            {
                if (App.TransfersService.FilesToTransfer == null)
                {
                    OnCloseFolder(fht.TransferTaskId);
                }

                fht.Expanded = !fht.Expanded;

                if (fht.Status == FileToTransfer.Waiting)
                {
                    App.AppSettings.AddOrUpdateValue("SHOW_WAITING_FILES", fht.Expanded);
                }
                else if (fht.Status == FileToTransfer.Error) 
                {
                    App.AppSettings.AddOrUpdateValue("SHOW_ERROR_FILES", fht.Expanded);
                }

                SetFilesToTransfer();
                UpdateWindowHeight();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.ToggleExpand", ex);
            }
        }

        /// <summary>
        /// Collapsed with 3 groups: 50 + 3 * 76 - 1 = 277; with 7 groups the count is capped at 5,
        /// giving 429; with none the fixed 375 is used. Expanded with 2 headers, 5 files and an
        /// open error detail: 50 + 77 + 86 + 280 + 113 = 606, capped at 470. When not anchored on
        /// top, a 277-high window moves down by 470 - 277 = 193.
        /// </summary>
        private void UpdateWindowHeight()
        {
            try
            {
                int height = 50;
                var ftList = FilesToTransfer;
                if (FolderExpanded)
                {
                    height += 77;
                    if (ftList != null)
                    {
                        int headers = ftList.Where(x => !String.IsNullOrEmpty(x.HeaderText)).Count();
                        height += headers * 43; 
                        height += (ftList.Count - headers) * 56;

                        int errorFileOpen = ftList.Where(x => x.ExpandedError).Count();
                        height += errorFileOpen > 0 ? 113 : 0;
                    }
                }
                else
                {
                    if (App.TransfersService?.TransferGroups != null && App.TransfersService.TransferGroups.Count > 0)
                    {
                        height += (Math.Min(App.TransfersService.TransferGroups.Count, 5) * 76); // Max 5 transfers
                        height--;
                    }
                    else
                    {
                        height = 375; // Height for default transfer panel
                    }
                }

                _window.Height = Math.Min(height, 470);
                _window.Top = _windowOnTop ? _originalTop : _originalTop + (470 - _window.Height);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.UpdateWindowHeight", ex);
            }
        }

        /// <summary>
        /// Before anything else, decides whether the last group just finished; if so the view stays
        /// as it is and only FilesToTransfer is raised. If the expanded task is gone, its id is
        /// cleared, and the view collapses unless the last completed task is shown. The list work
        /// then runs on the UI dispatcher because bound objects and properties change.
        /// </summary>
        private async void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            try
            {
                // ShowingLastCompletedTask also updates _lastTask, so it is called exactly once
                // per event.
                bool showingLastTask = ShowingLastCompletedTask();

                if (FolderExpanded)
                {
                    var expandedGroup = App.TransfersService?.TransferGroups?.FirstOrDefault(x => x.TaskId == _folderExpandedId);
                    if (expandedGroup == null)
                    {
                        _folderExpandedId = -1;
                        if (!showingLastTask)
                        {
                            FolderExpanded = false;
                        }
                    }
                }

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (!showingLastTask)
                    {
                        string oldTransfersString = String.Empty;
                        // The task ids are joined as "id;" strings to compare the old and new
                        // lists, e.g. "4;7;" against "4;7;" means same tasks in the same order.
                        TransferGroups?.ForEach(x => oldTransfersString += x.TaskId + ";");

                        List<TransferGroup> newTasks = GetTransferGroups();

                        // Handlers on the previous fresh objects are removed before the new
                        // objects are recorded; they are subscribed again only in the in-place
                        // branch below.
                        CleanUpdatedGroups();
                        _transferGroupsUpdated?.AddRange(newTasks);

                        string newTransfersString = String.Empty;
                        newTasks?.ForEach(x => newTransfersString += x.TaskId + ";");

                        if (!oldTransfersString.Equals(newTransfersString)) // Need to reload the whole list
                        {
                            TransferGroups = newTasks;
                        }
                        else // Update the existing objects of the binded list
                        {
                            // Equal id strings mean both lists have the same count and order, so
                            // TransferGroups[i] is the bound object for newTasks[i].
                            for (var i = 0; i < newTasks.Count; i++)
                            {
                                var ttUpdated = newTasks[i];
                                var tt = TransferGroups[i];

                                tt.Status = ttUpdated.Status;
                                tt.FilesDone = ttUpdated.FilesDone;
                                tt.TotalFiles = ttUpdated.TotalFiles;
                                tt.CurrentTransferFileProgress = ttUpdated.CurrentTransferFileProgress;
                                tt.AnalysisFinished = ttUpdated.AnalysisFinished;

                                tt.OnPropertyChanged("Status");
                                tt.OnPropertyChanged("Progress");
                                tt.OnPropertyChanged("CurrentFileTransferring");
                                tt.OnPropertyChanged("TotalFiles");
                                tt.OnPropertyChanged("Percentage");
                                tt.OnPropertyChanged("IsAnalysing");
                            }

                            // Manage the changes in the object just changed
                            _transferGroupsUpdated?.ForEach(x => x.PropertyChanged += NewTransferGroup_PropertyChanged);
                        }

                        SetFilesToTransfer();
                        UpdateWindowHeight();
                    }
                    else
                    {
                        OnPropertyChanged("FilesToTransfer");
                    }
                });
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.TransfersService_ProgressChanged", ex);
            }
        }

        /// <summary>
        /// Copies progress from a fresh group object onto the bound one with the same TaskId, only
        /// on Percentage changes. When both are the same instance, as when TransferGroups is the
        /// service's list, there is nothing to copy.
        /// </summary>
        private void NewTransferGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var obj = sender as TransferGroup;
            if (obj != null && e.PropertyName.Equals("Percentage"))
            {
                var tt = TransferGroups?.FirstOrDefault((x) => x.TaskId == obj.TaskId);
                if (tt != null && tt != obj)
                {
                    tt.Status = obj.Status;
                    tt.FilesDone = obj.FilesDone;
                    tt.TotalFiles = obj.TotalFiles;
                    tt.CurrentTransferFileProgress = obj.CurrentTransferFileProgress;
                    tt.AnalysisFinished = obj.AnalysisFinished;

                    tt.OnPropertyChanged("Status");
                    tt.OnPropertyChanged("Progress");
                    tt.OnPropertyChanged("CurrentFileTransferring");
                    tt.OnPropertyChanged("TotalFiles");
                    tt.OnPropertyChanged("Percentage");
                    tt.OnPropertyChanged("IsAnalysing");
                }
            }
        }

        /// <summary>
        /// With exactly one group, remembers it and returns false. With an empty list and a
        /// remembered group, forgets it and returns whether it was Done, so true is returned at
        /// most once per disappearance. With two or more groups, _lastTask is left unchanged and
        /// false is returned.
        /// </summary>
        bool ShowingLastCompletedTask()
        {
            var tg = GetTransferGroups();
            if (tg != null && tg.Count == 1) 
            {
                _lastTask = tg[0];
            }
            else if (tg == null || tg.Count == 0)
            {
                if (_lastTask != null)
                {
                    bool completed = (_lastTask.Status == (int)TransferTaskStatus.Done);
                    _lastTask = null;
                    return completed;
                }
            }

            return false;
        }

        /// <summary>
        /// The current Top becomes the anchor for later resizes; onTop decides whether the window
        /// grows downward from that top or keeps its bottom edge fixed.
        /// </summary>
        public void SetWindow(TransfersWindow window, bool onTop)
        {
            _window = window;
            _originalTop = _window.Top;
            _windowOnTop = onTop;
            UpdateWindowHeight();
        }

        //Actions------------------------------
        public void OnSettings()
        {
            try
            {
                // SettingsWindow.Instance supplies the window; it is opened and subscribed to only
                // once, then every call activates and focuses it.
                if (settingsWindow == null)
                {
                    settingsWindow = SettingsWindow.Instance;
                    settingsWindow.Closing += SettingsWindow_Closing;
                    settingsWindow.OpenSettings(SettingsWindow.SettingsTab.None);
                    settingsWindow.Show();
                }

                settingsWindow.Activate();
                settingsWindow.Focus();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnSettings", ex);
            }
        }

        /// <summary>
        /// Expands only when groups exist; otherwise it just refreshes the views. _folderExpandedId
        /// is set before GetTransferGroups so the list is filtered to that task, and old
        /// subscriptions are dropped because the group objects change.
        /// </summary>
        public void OnExpandFolder(int taskId)
        {
            try
            {
                CleanUpdatedGroups();

                if (TransferGroups != null && TransferGroups.Count > 0)
                {
                    _folderExpandedId = taskId;
                    FolderExpanded = true;
                }

                TransferGroups = GetTransferGroups();

                OnPropertyChanged("FoldersMaxHeight");
                OnPropertyChanged("FoldersScrollEnabled");
                SetFilesToTransfer();
                UpdateWindowHeight();
                App.Analytics.LogEvent("TransfersExpandFolder");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnExpandFolder", ex);
            }
        }

        /// <summary>
        /// Collapses whatever is expanded; taskId is not used. The height is computed in collapsed
        /// mode from the service's groups. The scroll message gets the first item of the still-held
        /// FilesToTransfer, usually a header, or null when the list is empty.
        /// </summary>
        public void OnCloseFolder(int taskId)
        {
            try
            {
                _folderExpandedId = -1;
                FolderExpanded = false;
                UpdateWindowHeight();
                OnPropertyChanged("FoldersMaxHeight");
                OnPropertyChanged("FoldersScrollEnabled");

                CleanUpdatedGroups();

                TransferGroups = GetTransferGroups();

                var fileSelected = (FilesToTransfer?.Count ?? 0) > 0 ? FilesToTransfer[0] : null;
                WeakReferenceMessenger.Default.Send(new ScrollTransfersToItemMessage(fileSelected));

                App.Analytics.LogEvent("TransfersCloseFolder");
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnCloseFolder", ex);
            }
        }

        /// <summary>
        /// Finished tasks, or any task when DONT_ASK_REMOVE_FOLDER is set, are removed directly;
        /// otherwise the popup is shown with the task id as payload. Auto tasks show the folder
        /// text and name, manual transfers only their own message.
        /// </summary>
        private async Task OnRemoveFolder(TransferGroup group)
        {
            try
            {
                if (group.Status == (int)TransferTaskStatus.Done || App.AppSettings.GetValueOrDefault("DONT_ASK_REMOVE_FOLDER", false))
                {
                    await RemoveFolder(group.TaskId);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                {
                    ShowConfirmPopup(PopupType.RemoveFolder, group.TaskId,
                                     group.Auto ? transfer_window_confirm_remove_folder : transfer_window_confirm_remove_manual_transfers,
                                     group.Auto ? group.FolderName : null);
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.OnRemoveFolder", ex);
            }
        }

        /// <summary>
        /// Detaches both popup handlers and clears popupWindow so the next ShowConfirmPopup can
        /// open a new popup; ShowingPopup is reset without change notification.
        /// </summary>
        private void PopupWindow_Closing(object sender, EventArgs e)
        {
            try 
            {
                ((Window)sender).Deactivated -= PopupWindow_Deactivated;
                ((Window)sender).Closing -= PopupWindow_Closing;
                ShowingPopup = false;
                popupWindow = null;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.PopupWindow_Closing", ex);
            }
        }

        /// <summary>
        /// Any loss of focus closes the popup, so clicking elsewhere acts as a cancel and saves no
        /// setting.
        /// </summary>
        private void PopupWindow_Deactivated(object sender, EventArgs e)
        {
            try
            {
                ((Window)sender).Close();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.PopupWindow_Deactivated", ex);
            }
        }

        /// <summary>
        /// Clears both the local reference and the shared SettingsWindow instance, so the next
        /// OnSettings builds and shows a fresh settings window.
        /// </summary>
        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                settingsWindow.Closing -= SettingsWindow_Closing;
                settingsWindow = null;
                SettingsWindow.ClearInstance();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransfersViewModel.SettingsWindow_Closing", ex);
            }
        }
    }
}
