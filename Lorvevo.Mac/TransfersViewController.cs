/*
 * Runs the macOS transfers window. It shows a list of transfer tasks, and for one expanded task it
 * shows that task's files, split into waiting and error sections. Events raised by the two
 * collection-view data sources (close, reload, expand, error-info) are turned into changes to
 * `AppDelegate.TransfersService.FilesToTransfer` and to the database. Removals may first ask for
 * confirmation in a popup, and each completed change sends `TransfersQueueUpdatedMessage` and
 * resizes the window to fit the visible rows. `_folderExpandedId`, `FolderExpanded` and the
 * inherited `IsBusy` flag are the state every handler shares. Data-source events only arrive
 * between `ViewDidAppear` and `ViewDidDisappear`, once `ViewDidLoad` has created the data sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using CoreGraphics;
using Foundation;
using AppKit;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models.Database;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.Windows;
using Lorvevo.Desktop;
using Lorvevo.Desktop.Resources;
using Lorvevo.Services;

namespace Lorvevo.Mac
{

    /// <summary>
    /// The view controller manages the view responsible for managing transfer status information
    /// </summary>
    public partial class TransfersViewController : BaseViewController
    {


        /// <summary>
        /// Tells the popup handlers which removal the open confirmation is for. Alongside it,
        /// `_popInfo` holds a task id (int) for `RemoveFolder`, a section status (int) for
        /// `RemoveSection`, or the `FileToTransfer` itself for `RemoveFile`, and the handlers cast
        /// it back to match.
        /// </summary>
        enum PopupType { RemoveFolder = 0, RemoveSection = 1, RemoveFile = 2 };

        /// <summary>
        /// Reuse identifiers registered with the collection views in `ViewDidLoad`. The header
        /// identifier is also handed to `TransfersDataSource`, so it must stay equal to the one
        /// used in `RegisterClassForSupplementaryView`.
        /// </summary>
        const string taskCellIdentifier = "task_cell";
        const string transferCellIdentifier = "transfer_cell";
        const string headerCellIdentifier = "transfer_header_cell";

        /// <summary>
        /// Row heights in points. `UpdateWindowHeight` multiplies them by row counts to size the
        /// window, and `TASK_CELL_HEIGHT` also sets the task item size in the flow layout.
        /// </summary>
        public const int TASK_CELL_HEIGHT = 75;
        public const int TRANSFER_CELL_HEIGHT = 56;
        public const int HEADER_CELL_HEIGHT = 43;
        /// <summary>
        /// Added at most once by `UpdateWindowHeight`, when at least one error row has its detail
        /// panel open, no matter how many are open.
        /// </summary>
        public const int ERROR_PANEL_HEIGHT = 103;

        UserPreferences _userPrefs;
        TasksDataSource _tasksDataSource;
        TransfersDataSource _transfersDataSource;
        TransfersLayoutDelegate _transferDelegate;
        ImageButton _btnPlay, _btnPause;
        /// <summary>
        /// At most one confirmation window is kept. `ShowConfirmPopup` closes and unhooks a
        /// previous one before opening another, and both popup handlers null this field when they
        /// finish.
        /// </summary>
        PopupWindow _popWindow;
        PopupType _popType;
        object _popInfo;
        bool _isPaused;
        /// <summary>
        /// While expanded, `_folderExpandedId` is the `TaskId` of the group whose files are listed;
        /// it is -1 when collapsed. Removal code acts on `_folderExpandedId` rather than on ids
        /// carried by the events.
        /// </summary>
        bool _folderExpanded;
        int _folderExpandedId = -1;
        /// <summary>
        /// True between `ViewDidAppear` and `ViewDidDisappear`. It lets `ViewDidLoad`, when it
        /// resumes after its await, know whether it must attach the data-source handlers itself.
        /// </summary>
        bool _appeared;

        /// <summary>
        /// The setter only updates the UI. Exactly one of the play and pause buttons stays visible,
        /// and the title and header color switch to the paused look. Persisting the value is left
        /// to `BtnPausePlay_Activated`. The setter touches the buttons, so it must not run before
        /// `ViewDidLoad` has created them.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return _isPaused;
            }
            set
            {
                _isPaused = value;
                _btnPlay.Hidden = !IsPaused;
                _btnPause.Hidden = IsPaused;
                // While paused, the title becomes the normal title, a space, and the paused text;
                // otherwise it is the normal title alone.
                lblTitle.StringValue = IsPaused ? DesktopStrings.transfer_window_title + " " + DesktopStrings.transfer_window_paused_transfers : DesktopStrings.transfer_window_title;
                lblHeaderView.BackgroundColor = IsPaused ? LorvevoColors.ErrorColor : LorvevoColors.DarkTextColor;
            }
        }

        /// <summary>
        /// Plain flag with no side effects. Every writer also sets `_folderExpandedId` (or relies
        /// on it already being -1), so the two stay consistent.
        /// </summary>
        public bool FolderExpanded
        {
            get
            {
                return _folderExpanded;
            }
            set
            {
                _folderExpanded = value;
            }
        }

        // Called when created from unmanaged code
        public TransfersViewController(nint handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public TransfersViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public TransfersViewController() : base("TransfersView", NSBundle.MainBundle)
        {
            // Loads the "TransfersView" nib from the main bundle; the other two constructors are
            // used when the runtime creates the controller.
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        // Strongly typed view accessor
        public new TransfersView View
        {
            get
            {
                // The nib's root view must be a `TransfersView`, otherwise this cast throws.
                return (TransfersView)base.View;
            }
        }

        /// <summary>
        /// Builds the header buttons and collection-view layouts synchronously, then awaits the
        /// user preferences before creating the data sources that depend on them.
        /// </summary>
        public override async void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Pause and play share the same origin and the same handler. The `IsPaused` setter
            // hides one of them, so they act as a single toggle button.
            _btnPause = new ImageButton(new CGRect(276, 10, 28, 31), 8);
            _btnPause.SetImage("pause");
            _btnPause.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            _btnPause.Activated += BtnPausePlay_Activated;
            lblHeaderView.AddSubview(_btnPause);

            _btnPlay = new ImageButton(new CGRect(276, 10, 29, 31), 8);
            _btnPlay.SetImage("play");
            _btnPlay.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            _btnPlay.Activated += BtnPausePlay_Activated;
            lblHeaderView.AddSubview(_btnPlay);

            // Settings button 
            var btnSettings = new ImageButton(new CGRect(307, 10, 31, 31), 4);
            btnSettings.SetImage("settings");
            btnSettings.Activated += BtnSettings_Activated;
            btnSettings.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            lblHeaderView.AddSubview(btnSettings);

            // Tasks CollectionView
            var tasksLayout = new NSCollectionViewFlowLayout();
            // Each task item spans the full view width at a fixed height with no spacing, so tasks
            // stack as a plain vertical list.
            tasksLayout.ItemSize = new CGSize(View.Bounds.Width, TASK_CELL_HEIGHT);
            tasksLayout.MinimumInteritemSpacing = 0;
            tasksLayout.MinimumLineSpacing = (nfloat)0.0;
            colViewTasks.CollectionViewLayout = tasksLayout;
            colViewTasks.RegisterClassForItem(typeof(SyncFolderRow), taskCellIdentifier);

            // Transfers CollectionView
            _transferDelegate = new TransfersLayoutDelegate();
            // The layout delegate gets the same waiting and error lists as the data source in
            // `SetFilesToTransfer`, so item sizes match the items shown.
            colViewTransfers.Delegate = _transferDelegate;
            colViewTransfers.RegisterClassForItem(typeof(TransferRow), transferCellIdentifier);
            colViewTransfers.RegisterClassForSupplementaryView(typeof(TransfersHeaderView), NSCollectionElementKind.SectionHeader, headerCellIdentifier);

            // The file list stays hidden until a folder is expanded; `UpdateWindowHeight` and
            // `TasksDataSource_ExpandedFolder` toggle it afterwards.
            scrollTransfers.Hidden = true;

            lblNoFiles.StringValue = DesktopStrings.transfer_window_no_transfers;

            // Open app button
            btnOpenApp.SetText(DesktopStrings.transfer_window_open_app);
            btnOpenApp.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            btnOpenApp.SetFont(NSFont.FromFontName("BeVietnam-Regular", 11));
            // Shares the settings handler, so the open-app button also opens the settings window.
            btnOpenApp.Activated += BtnSettings_Activated;

            // ViewDidLoad is async void, so ViewDidAppear can run before this await returns; code
            // after this point sees the data sources still null until then, and the handlers
            // ViewDidAppear skipped are attached below.
            _userPrefs = await AppDelegate.GetCurrentUserPrefs();

            // Restores the persisted pause state. This runs after the buttons above exist, which
            // the setter needs.
            IsPaused = AppDelegate.AppSettings.Get<bool>("PAUSED");

            // Needs the preferences loaded above. `SetTasksToTransfer` right after reads this data
            // source, so the order of these lines matters.
            _tasksDataSource = new TasksDataSource(_userPrefs);
            colViewTasks.DataSource = _tasksDataSource;

            SetTasksToTransfer();

            _transfersDataSource = new TransfersDataSource(headerCellIdentifier, _userPrefs);
            // Starts with an empty file list; it gets real data only when a folder expands and
            // `SetFilesToTransfer` runs.
            _transfersDataSource.SetData(null, null);
            colViewTransfers.DataSource = _transfersDataSource;

            // Attaches the handlers here only when `ViewDidAppear` has already run and skipped
            // them. When the view has not appeared yet, `ViewDidAppear` attaches them later
            // instead, so they are added once either way.
            if (_appeared)
                HookDataSources();

            UpdateWindowHeight();
        }

        /// <summary>
        /// Marks the view as visible, attaches data-source events if they exist yet, and always
        /// subscribes to the service's progress and state events.
        /// </summary>
        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            _appeared = true;

            // Handlers are attached on appear and detached on disappear, so events only reach the
            // controller while the window is visible and are never hooked twice. Before
            // ViewDidLoad's await returns both data sources are null, and it attaches them itself.
            if (_tasksDataSource != null)
                HookDataSources();

            // These subscriptions are added on every appearance and removed in `ViewDidDisappear`,
            // keeping each one paired.
            AppDelegate.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            AppDelegate.TransfersService.StateChanged += TransfersService_StateChanged;

            UpdateWindowHeight();
        }

        /// <summary>
        /// Expects both data sources to be non-null. They are assigned in one synchronous stretch
        /// of `ViewDidLoad` on the main thread, so callers only check `_tasksDataSource`.
        /// </summary>
        void HookDataSources()
        {
            _tasksDataSource.ClosedFolder += TasksDataSource_ClosedFolder;
            _tasksDataSource.ExpandedFolder += TasksDataSource_ExpandedFolder;

            _transfersDataSource.CollapsedExpandedHeader += TransfersDataSource_CollapsedExpandedHeader;
            _transfersDataSource.ReloadedErrorSection += TransfersDataSource_ReloadedErrorSection;
            _transfersDataSource.ClosedSection += TransfersDataSource_ClosedSection;
            _transfersDataSource.ReloadedFile += TransfersDataSource_ReloadedFile;
            _transfersDataSource.ClosedFile += TransfersDataSource_ClosedFile;
            _transfersDataSource.ErrorInfoTapped += TransfersDataSource_ErrorInfoTapped;
        }

        /// <summary>
        /// Each data-source block is null-checked because the view can disappear before
        /// `ViewDidLoad`'s await has resumed and created the sources.
        /// </summary>
        public override void ViewDidDisappear()
        {
            _appeared = false;
            if (_tasksDataSource != null)
            {
                _tasksDataSource.ClosedFolder -= TasksDataSource_ClosedFolder;
                _tasksDataSource.ExpandedFolder -= TasksDataSource_ExpandedFolder;
            }

            if (_transfersDataSource != null)
            {
                _transfersDataSource.CollapsedExpandedHeader -= TransfersDataSource_CollapsedExpandedHeader;
                _transfersDataSource.ReloadedErrorSection -= TransfersDataSource_ReloadedErrorSection;
                _transfersDataSource.ClosedSection -= TransfersDataSource_ClosedSection;
                _transfersDataSource.ReloadedFile -= TransfersDataSource_ReloadedFile;
                _transfersDataSource.ClosedFile -= TransfersDataSource_ClosedFile;
                _transfersDataSource.ErrorInfoTapped -= TransfersDataSource_ErrorInfoTapped;
            }

            AppDelegate.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
            AppDelegate.TransfersService.StateChanged -= TransfersService_StateChanged;

            base.ViewDidDisappear();
        }

        /// <summary>
        /// Opens or closes the error detail panel of one file, rebuilds the list and resizes the
        /// window. The `IsBusy` check drops this event while another handler is running, and
        /// `finally` clears the flag even on failure. The scroll is queued for later, so it runs
        /// after `IsBusy` is already cleared.
        /// </summary>
        void TransfersDataSource_ErrorInfoTapped(object sender, FileToTransfer ftt)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                ftt.ExpandedError = !ftt.ExpandedError;

                ReloadTransfers();
                UpdateWindowHeight();

                // Deferred to a later main-loop pass so the reload has produced new items first.
                // If the toggled file is among the visible items, every visible index path is
                // scrolled to the bottom position.
                BeginInvokeOnMainThread(() =>
                {
                    foreach (NSIndexPath ip in colViewTransfers.IndexPathsForVisibleItems)
                    {
                        FileToTransfer ftt2 = _transfersDataSource.GetFtt(ip);
                        if (ftt.Id == ftt2.Id)
                        {
                            colViewTransfers.ScrollToItems(colViewTransfers.IndexPathsForVisibleItems, NSCollectionViewScrollPosition.Bottom);
                            return;
                        }
                    }
                });
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersVC.ErrorInfo", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Hands the currently visible items to the data source and removes their event hookups,
        /// then reloads. The first two calls must come before `ReloadData`, while the old items are
        /// still the visible ones.
        /// </summary>
        void ReloadTransfers()
        {
            // First cache the items
            NSCollectionViewItem[] cv = colViewTransfers.VisibleItems;
            _transfersDataSource.CacheItems(cv);
            _transfersDataSource.UnHookEvents();
            colViewTransfers.ReloadData();
        }

        /// <summary>
        /// Closes a whole section of the expanded folder. For the waiting section it first checks
        /// for pending files, meaning files neither Done nor Error. If there are none, it removes
        /// without asking. Example: every waiting file is Done, the count is 0, `hasPendingFiles`
        /// becomes false, and `RemoveSection` runs at once without updating sync databases.
        /// </summary>
        async void TransfersDataSource_ClosedSection(object sender, int iStatus)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                bool hasPendingFiles = true;
                if (iStatus == (int)FileToTransferStatus.Waiting)
                {
                    // If the service or its list is null, the count is null and `null == 0` is
                    // false, so `hasPendingFiles` stays true and the popup path is taken.
                    if (AppDelegate.TransfersService?.FilesToTransfer?.Count(x =>
                        x.TransferTaskId == _folderExpandedId && x.Status != (int)FileToTransferStatus.Done && x.Status != FileToTransfer.Error) == 0)
                        hasPendingFiles = false;
                }

                // Removes immediately when the user turned confirmations off or nothing is
                // pending. Otherwise the status is stored as `_popInfo`, and an accepted popup
                // later calls `RemoveSection` with `hasPendingFiles` true.
                if (AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_SECTION") || !hasPendingFiles)
                {
                    await RemoveSection(iStatus, hasPendingFiles);
                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                    ShowConfirmPopup(PopupType.RemoveSection, iStatus, DesktopStrings.transfer_window_confirm_remove_section, null);
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.OnRemoveSection", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes either the error files of the expanded folder (when `iStatus` is the error
        /// status) or all of its other files. It removes them from memory and from the database,
        /// then re-evaluates the task status. Afterwards it may delete the task itself, and for
        /// auto tasks with pending files it marks the removed files as no longer synced.
        /// </summary>
        async Task RemoveSection(int iStatus, bool hasPendingFiles)
        {
            try
            {
                List<FileToTransfer> fttList = new List<FileToTransfer>();
                // Any `iStatus` other than the error status selects every non-error file of the
                // folder, Done files included.
                if (iStatus == FileToTransfer.Error)
                    fttList = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error).ToList();
                else
                    fttList = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status != FileToTransfer.Error).ToList();

                // `ToList` never returns null, so this branch is taken only when the service or
                // its file list is null; it then just collapses the folder.
                if (fttList == null)
                    OnCloseFolder(_folderExpandedId);
                else
                {
                    // Uses the same selection as `fttList` above, so the in-memory list and
                    // `fttList` agree on which files were removed.
                    AppDelegate.TransfersService?.FilesToTransfer?.RemoveAll(x => x.TransferTaskId == _folderExpandedId && (iStatus == FileToTransfer.Error ? x.Status == FileToTransfer.Error : x.Status != FileToTransfer.Error));

                    // The boolean selects error files (true) or non-error files (false), matching
                    // the in-memory removal.
                    await AppDelegate.Database.RemoveFilesToTransferForTaskAndStatus(_folderExpandedId, iStatus == FileToTransfer.Error, _userPrefs?.UserEmail ?? "");

                    // Runs after the in-memory removal because `ResetTransferTaskStatus` counts
                    // `FilesToTransfer` to decide the new status.
                    await ResetTransferTaskStatus(_folderExpandedId);

                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                    TransferTask transferTask = await AppDelegate.Database.GetTransferTask(_folderExpandedId, _userPrefs?.UserEmail ?? "");
                    // Header rows (non-empty `HeaderText`) are ignored when counting. Example: a
                    // manual task whose remaining rows are all Done gives a count of 0, so the
                    // task record is deleted and the folder collapses. An auto task whose analysis
                    // has not finished keeps its record.
                    if (transferTask != null && (transferTask.AnalysisFinished || transferTask.TransferType == (int)TransferType.Manual) && 
                        AppDelegate.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == _folderExpandedId && string.IsNullOrEmpty(x.HeaderText) && x.Status != (int)FileToTransferStatus.Done) == 0)
                    {
                        await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);

                        WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                        OnCloseFolder(_folderExpandedId);
                    }

                    UpdateWindowHeight();
                    // Started without awaiting, so the window does not wait for each file's sync
                    // database to be updated.
                    if ((transferTask?.Auto ?? false) && hasPendingFiles)
                        SetFilesNotToSyncAnymore(fttList).SafeFireAndForget();
                }
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewModel.RemoveSection", e);
            }
        }

        /// <summary>
        /// Re-queues every error file of the expanded folder. `ReloadFile` gets `fromSection` true,
        /// so the task status reset and the queue message happen once for the batch rather than
        /// once per file. The task id is taken from the first listed file.
        /// </summary>
        async void TransfersDataSource_ReloadedErrorSection(object sender, EventArgs e)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                List<FileToTransfer> fttList = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error).ToList();

                foreach (FileToTransfer ftt in fttList)
                    await ReloadFile(ftt, true);

                await ResetTransferTaskStatus(fttList[0].TransferTaskId);

                CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            }
            catch (System.Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.ReloadErrorSection", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Done files are deleted from the database only. Other files are removed at once when
        /// confirmations are off, or after the popup otherwise. Then, if the file's task has no
        /// non-header rows left that are not Done, the expanded task's record is deleted and the
        /// folder collapses.
        /// </summary>
        async void TransfersDataSource_ClosedFile(object sender, FileToTransfer ftt)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                if (ftt.Status == (int)FileToTransferStatus.Done)
                {
                    await AppDelegate.Database.RemoveFileToTransfer(ftt.Id);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else if (AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_FILE"))
                {
                    await RemoveFile(ftt);
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                    ShowConfirmPopup(PopupType.RemoveFile, ftt, DesktopStrings.transfer_window_confirm_remove_file, ftt.FileName);

                // Nothing left for this folder?
                if (AppDelegate.TransfersService.FilesToTransfer.Count(x => x.TransferTaskId == ftt.TransferTaskId && string.IsNullOrEmpty(x.HeaderText) && x.Status != (int)FileToTransferStatus.Done) == 0)
                {
                    await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);

                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                    OnCloseFolder(_folderExpandedId);
                }

                UpdateWindowHeight();
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewcontroller.ClosedFile", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Centers a 454×238 popup on the main screen. For example, on a 1440×900 screen x =
        /// (1440−454)/2 = 493 and y = (900−238)/2 = 331. It marks the transfers window controller
        /// as showing a popup and records the removal type and its data for the answer handlers.
        /// `text2` is the secondary text, such as a file or folder name, or null.
        /// </summary>
        void ShowConfirmPopup(PopupType popType, object popInfo, string text1, string text2)
        {
            try
            {
                var width = 454;
                var height = 238;
                var x = ((NSScreen.MainScreen.Frame.Width - width) / 2);
                var y = ((NSScreen.MainScreen.Frame.Height - height) / 2);

                TransfersWindowController.Instance.ShowingPopup = true;

                // The old popup is closed and its handlers removed before the new one opens. That
                // way only the newest window can answer, and it matches `_popType` and `_popInfo`.
                if (_popWindow != null)
                {
                    _popWindow?.Close();
                    _popWindow.Answered -= PopWindow_Answered;
                    _popWindow.DidResignKey -= PopWindow_DidResignKey;
                    _popWindow = null;
                }

                _popWindow = new PopupWindow(new CGRect(x, y, width, height), NSWindowStyle.Closable, NSBackingStore.Buffered, false);
                _popWindow.SetText(text1, text2);
                _popWindow.MakeKeyAndOrderFront(this);
                _popWindow.Answered += PopWindow_Answered;
                _popWindow.DidResignKey += PopWindow_DidResignKey;

                _popType = popType;
                _popInfo = popInfo;

            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewModel.ShowConfirmPopup", e);
            }
        }

        /// <summary>
        /// Handles the popup's answer. On accept it performs the removal named by `_popType` using
        /// `_popInfo`, saves the "don't ask again" choice for that type, and sends one queue
        /// message. Whatever the answer, it then closes and unhooks the popup and brings the
        /// transfers window forward again.
        /// </summary>
        async void PopWindow_Answered(object sender, PopupAnsweredEventArgs e)
        {
            try
            {
                TransfersWindowController.Instance.ShowingPopup = false;
                TransfersWindowController.Instance.ShowWindow(this);

                if (e.Accepted)
                {
                    if (_popType == PopupType.RemoveFolder)
                    {
                        await RemoveFolder((int)_popInfo);
                        // Saved only on the accept path. The closing handlers read these keys to
                        // skip the popup next time.
                        AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FOLDER", e.DontAskAgain);
                    }
                    else if (_popType == PopupType.RemoveSection)
                    {
                        // Passes true because this popup is only shown when pending files existed.
                        await RemoveSection((int)_popInfo, true);

                        AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_SECTION", e.DontAskAgain);
                    }
                    else if (_popType == PopupType.RemoveFile)
                    {
                        await RemoveFile((FileToTransfer)_popInfo);
                        AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FILE", e.DontAskAgain);

                        // Repeats the check from `TransfersDataSource_ClosedFile` once the
                        // confirmed removal is done. When no non-header, non-Done rows remain for
                        // the file's task, the expanded task is deleted and the folder collapses.
                        if (AppDelegate.TransfersService?.FilesToTransfer?.Count(x => x.TransferTaskId == ((FileToTransfer)_popInfo).TransferTaskId && string.IsNullOrEmpty(x.HeaderText) && x.Status != (int)FileToTransferStatus.Done) == 0)
                        {
                            await AppDelegate.Database.RemoveTransferTask(_folderExpandedId);

                            OnCloseFolder(_folderExpandedId);
                        }
                    }

                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                // Runs for both accepted and declined answers, so the popup never outlives its
                // answer.
                if (_popWindow != null)
                {
                    _popWindow?.Close();
                    _popWindow.Answered -= PopWindow_Answered;
                    _popWindow.DidResignKey -= PopWindow_DidResignKey;
                    _popWindow = null;
                }

                TransfersWindowController.Instance.ShowWindow(this);
            }
            catch (System.Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.PopupConfirm", ex);
            }
        }

        /// <summary>
        /// Losing key status, for example when the user clicks elsewhere, dismisses the popup
        /// without removing anything. The current state of its "don't ask again" box is still saved
        /// for the pending removal type.
        /// </summary>
        void PopWindow_DidResignKey(object sender, EventArgs e)
        {
            TransfersWindowController.Instance.ShowingPopup = false;
            if (_popWindow != null)
            {
                if (_popType == PopupType.RemoveFolder)
                    AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FOLDER", _popWindow.DontAskAgain);
                else if (_popType == PopupType.RemoveSection)
                    AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_SECTION", _popWindow.DontAskAgain);
                else if (_popType == PopupType.RemoveFile)
                    AppDelegate.AppSettings.Set<bool>("DONT_ASK_REMOVE_FILE", _popWindow.DontAskAgain);

                _popWindow?.Close();
                _popWindow.Answered -= PopWindow_Answered;
                _popWindow.DidResignKey -= PopWindow_DidResignKey;
                _popWindow = null;
            }

            TransfersWindowController.Instance.ShowWindow(this);
        }

        /// <summary>
        /// Walks the list from last to first, awaiting each file, so only one sync database is open
        /// at a time.
        /// </summary>
        async Task SetFilesNotToSyncAnymore(List<FileToTransfer> files)
        {
            for (int i = files.Count - 1; i >= 0; i--)
            {
                FileToTransfer ftt = files[i];
                await SetFileNotToSyncAnymore(ftt);
            }
        }

        /// <summary>
        /// Opens the sync database whose path is stored on the transfer entry, sets the matching
        /// `FileToSync` to `NotToSync`, and refreshes the status of its folder. A missing record is
        /// skipped. The database is closed in `finally`, and exceptions go to the caller.
        /// </summary>
        async Task SetFileNotToSyncAnymore(FileToTransfer file)
        {
            SyncDatabase syncDB = new SyncDatabase(file.DatabasePath);
            try
            {
                FileToSync fts = await syncDB.GetFileToSync(file.FileToSyncId);

                if (fts != null)
                {
                    fts.Status = FileToSync.NotToSync;
                    await syncDB.UpdateFileToSync(fts);

                    await UtilsDesktop.UpdateFolderToSyncStatus(syncDB, fts.FolderToSyncId, _userPrefs?.UserEmail ?? "");
                }
            }
            finally
            {
                if (syncDB != null)
                    await syncDB.Close();
            }
        }

        /// <summary>
        /// Returns without removing anything when the task record is gone. For auto tasks the file
        /// is marked not-to-sync first. It is then removed from memory before the database, so
        /// `ResetTransferTaskStatus` already sees it gone. Exceptions are logged, not rethrown, so
        /// loops that call this keep going.
        /// </summary>
        async Task RemoveFile(FileToTransfer file)
        {
            try
            {
                TransferTask transferTask = await AppDelegate.Database.GetTransferTask(file.TransferTaskId, _userPrefs?.UserEmail ?? "");
                if (transferTask == null) return;

                if (transferTask.Auto)
                {
                    await SetFileNotToSyncAnymore(file);
                }

                AppDelegate.TransfersService.FilesToTransfer.Remove(file);
                await AppDelegate.Database.RemoveFileToTransfer(file.Id);
                await ResetTransferTaskStatus(file.TransferTaskId);

                AppDelegate.Analytics.LogEvent("TransfersRemoveFile");
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.RemoveFile", e);
            }
        }

        /// <summary>
        /// Retries a single file through `ReloadFile`, which also resets the task status and sends
        /// the queue message.
        /// </summary>
        async void TransfersDataSource_ReloadedFile(object sender, FileToTransfer ftt)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                await ReloadFile(ftt);
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersVC.ReloadedFile", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only rebuilds the list and resizes the window, since an open or closed section changes
        /// how many rows are shown.
        /// </summary>
        void TransfersDataSource_CollapsedExpandedHeader(object sender, EventArgs e)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                ReloadTransfers();
                UpdateWindowHeight();
            }
            catch (System.Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersVC.CollapsedExpandedHeader", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes a group without asking when it completed successfully or confirmations are off.
        /// Otherwise it asks, naming the folder for auto groups and using the manual-transfers
        /// message without a second text for other groups.
        /// </summary>
        async void TasksDataSource_ClosedFolder(object sender, TransferGroup group)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                if (group.Status == (int)TransferTaskStatus.CompletedSuccess || AppDelegate.AppSettings.Get<bool>("DONT_ASK_REMOVE_FOLDER"))
                {
                    await RemoveFolder(group.TaskId);

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }
                else
                    ShowConfirmPopup(PopupType.RemoveFolder, group.TaskId, group.Auto ? DesktopStrings.transfer_window_confirm_remove_folder : DesktopStrings.transfer_window_confirm_remove_manual_transfers, group.Auto ? group.FolderName : null);
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersVC.ClosedFolder", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A missing task record only collapses the folder. For an auto task not yet completed,
        /// syncing of its sync folder is turned off. Each of its error files then goes through
        /// `RemoveFile` so it is marked not-to-sync. Finally the task and all its files are deleted
        /// from the database, and the task list is rebuilt with the file list hidden.
        /// </summary>
        async Task RemoveFolder(int taskId)
        {
            try
            {
                var transferTask = await AppDelegate.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");

                if (transferTask == null)
                {
                    OnCloseFolder(taskId);
                    return;
                }

                if (transferTask.Auto)
                {
                    if (transferTask.Status != (int)TransferTaskStatus.CompletedSuccess && transferTask.Status != (int)TransferTaskStatus.CompletedError)
                    {
                        // Update SyncFolder.SyncOn = false
                        List<SyncFolder> foundSyncFolders = await AppDelegate.Database.GetSyncFolders(_userPrefs?.UserEmail ?? "");
                        SyncFolder syncFolder = foundSyncFolders?.FirstOrDefault(x => x.Id == transferTask.SyncFolderId);

                        if (syncFolder != null)
                        {
                            syncFolder.SyncOn = false;
                            await AppDelegate.Database.SaveSyncFolder(syncFolder);
                        }
                    }

                    if (AppDelegate.TransfersService.FilesToTransfer != null && AppDelegate.TransfersService.FilesToTransfer.Count > 0)
                    {
                        // Iterates backwards because `RemoveFile` removes from this same list.
                        // Example: with error files at 2 and 3, going forward would remove index
                        // 2, shift the other file into 2, and then skip it at i = 3.
                        for (int i = AppDelegate.TransfersService.FilesToTransfer.Count - 1; i >= 0; i--)
                        {
                            FileToTransfer file = AppDelegate.TransfersService.FilesToTransfer[i];
                            if (file.TransferTaskId == taskId && file.Status == FileToTransfer.Error)
                                await RemoveFile(file);
                        }
                    }
                }

                await AppDelegate.Database.RemoveTransferTask(taskId);

                await AppDelegate.Database.RemoveFilesToTransferForTask(taskId, _userPrefs?.UserEmail ?? "");

                // Only the flag is cleared. `SetTasksToTransfer` reads `FolderExpanded`, so it
                // then lists all groups.
                if (_folderExpandedId == taskId)
                    FolderExpanded = false;

                SetTasksToTransfer();
                scrollTransfers.Hidden = true;

                UpdateWindowHeight();
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.RemoveFolder", e);
            }
        }

        /// <summary>
        /// Returns a file to the waiting state with zero bytes loaded and no upload id, and saves
        /// it, so its transfer starts over. When called for a whole section, the caller does the
        /// task status reset and the queue message once at the end.
        /// </summary>
        async Task ReloadFile(FileToTransfer file, bool fromSection = false)
        {
            try
            {
                file.Status = (int)FileToTransferStatus.Waiting;
                file.BytesLoaded = 0;
                file.UploadId = null;
                await AppDelegate.Database.UpdateFileToTransfer(file);

                if (!fromSection)
                {
                    await ResetTransferTaskStatus(file.TransferTaskId);

                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                    AppDelegate.Analytics.LogEvent("TransfersReloadFile");
                }
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.ReloadFile", e);
            }
        }

        /// <summary>
        /// Acts only on tasks that ended with errors. If any of the task's files is still neither
        /// Done nor Error, the task goes back to Waiting. If no Error files remain, it becomes
        /// `CompletedSuccess`, and otherwise it is left unchanged. Example: after the last error
        /// file is removed and the rest are Done, the status becomes `CompletedSuccess`.
        /// </summary>
        async Task ResetTransferTaskStatus(int taskId)
        {
            TransferTask transferTask = await AppDelegate.Database.GetTransferTask(taskId, _userPrefs?.UserEmail ?? "");
            if (transferTask != null && transferTask.Status == (int)TransferTaskStatus.CompletedError)
            {
                if (AppDelegate.TransfersService.FilesToTransfer.Count(x =>
                        x.TransferTaskId == taskId && // Same folder
                        x.Status != (int)FileToTransferStatus.Done && // Not completed
                        x.Status != FileToTransfer.Error)
                    > 0)
                {
                    await AppDelegate.Database.SetTransferTaskState(taskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");
                }
                else if (AppDelegate.TransfersService.FilesToTransfer.Count(x =>
                        x.TransferTaskId == taskId && // Same folder
                        x.Status == FileToTransfer.Error)
                    == 0)
                {
                    await AppDelegate.Database.SetTransferTaskState(taskId, TransferTaskStatus.CompletedSuccess, _userPrefs?.UserEmail ?? "");
                }
            }
        }

        /// <summary>
        /// Collapses whichever folder is expanded, whatever `taskId` is, then resizes the window
        /// and logs the event.
        /// </summary>
        public void OnCloseFolder(int taskId)
        {
            try
            {
                _folderExpandedId = -1;
                FolderExpanded = false;
                UpdateWindowHeight();
                AppDelegate.Analytics.LogEvent("TransfersCloseFolder");
            }
            catch (System.Exception e)
            {
                AppDelegate.Analytics.LogException("TransfersViewControler.OnCloseFolder", e);
            }
        }

        /// <summary>
        /// The same event both expands and collapses. Example: while collapsed, tapping task 5 sets
        /// `FolderExpanded` true and `_folderExpandedId` to 5 and shows the file list. Tapping
        /// again sets the id back to -1, hides the list and scrolls it to the top. If the service
        /// has no file list, the state is left as it was, but the task list is still refreshed.
        /// </summary>
        void TasksDataSource_ExpandedFolder(object sender, TransferGroup e)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                if (AppDelegate.TransfersService?.FilesToTransfer != null)
                {
                    FolderExpanded = !FolderExpanded;

                    _folderExpandedId = FolderExpanded ? e.TaskId : -1;

                    scrollTransfers.Hidden = !FolderExpanded;

                    // Set scrollview position to top
                    if (!FolderExpanded)
                        colViewTransfers.ScrollPoint(CGPoint.Empty);
                }

                // Runs after the toggle, so the task list shows only the expanded group or all
                // groups to match the new state.
                SetTasksToTransfer();

                if (!FolderExpanded)
                    AppDelegate.Analytics.LogEvent("TransfersCollapsedFolder");
                else
                {
                    SetFilesToTransfer();
                    AppDelegate.Analytics.LogEvent("TransfersExpandedFolder");
                }

                UpdateWindowHeight();
            }
            catch (System.Exception exc)
            {
                AppDelegate.Analytics.LogException("TasksDataSource_ExpandedFolder", exc);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs synchronously on the main thread. It re-reads the persisted pause flag, so the
        /// header follows changes made outside this window, then fully reloads both lists.
        /// </summary>
        void TransfersService_StateChanged(object sender, EventArgs e)
        {
            InvokeOnMainThread(new Action(() =>
            {
                IsPaused = AppDelegate.AppSettings.Get<bool>("PAUSED");

                colViewTasks?.ReloadData();
                colViewTransfers?.ReloadData();
            }));
        }

        /// <summary>
        /// Picks the expanded group alone or all groups, and compares old and new task-id sequences
        /// as strings. Example: "3;5;" against "3;5;" means the same rows, so only a soft refresh
        /// happens; "3;5;" against "3;" unhooks item events and does a full reload. New data is set
        /// before either path.
        /// </summary>
        void SetTasksToTransfer()
        {
            var oldTransfers = _tasksDataSource.GetTasks();
            List<TransferGroup> newTransfers = FolderExpanded ? AppDelegate.TransfersService?.TransferGroups?.Where(x => x.TaskId == _folderExpandedId).ToList() : AppDelegate.TransfersService?.TransferGroups;

            string oldTransfersString = string.Empty;
            oldTransfers?.ForEach(x => { oldTransfersString += x.TaskId + ";"; });

            string newTransfersString = string.Empty;
            newTransfers?.ForEach(x => { newTransfersString += x.TaskId + ";"; });

            var sameRows = oldTransfersString.Equals(newTransfersString);

            _tasksDataSource.SetData(newTransfers, FolderExpanded);

            if (sameRows)
            {
                _tasksDataSource.SoftRefresh();
            }

            if (!sameRows)
            {
                _tasksDataSource?.UnHookEvents();
                colViewTasks.ReloadData();
            }
        }

        /// <summary>
        /// Collapses the folder when its group has left `TransferGroups`. This check runs on the
        /// calling thread, while rebuilding the lists is queued on the main thread. The rebuild is
        /// skipped while the tasks data source is showing the last completed task.
        /// </summary>
        void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            try
            {
                if (FolderExpanded)
                {
                    if (AppDelegate.TransfersService?.TransferGroups?.FirstOrDefault(x => x.TaskId == _folderExpandedId) == null)
                    {
                        _folderExpandedId = -1;
                        FolderExpanded = false;
                    }
                }

                BeginInvokeOnMainThread(new Action(() =>
                {
                    if (_tasksDataSource != null)
                        if (!_tasksDataSource.ShowingLastCompletedTask())
                        {
                            SetTasksToTransfer();
                            SetFilesToTransfer();
                            UpdateWindowHeight();
                        }
                }));
            }
            catch (System.Exception ex)
            {
                AppDelegate.Analytics.LogException("TransfersViewController.TransfersService_ProgressChanged", ex);
            }
        }

        /// <summary>
        /// Example with a 43-point header, a folder expanded, 3 waiting files, and 1 error file
        /// with its panel open: 43+75+2×43+3×56+56+103 = 531, capped at 450. Collapsed with 2
        /// groups gives 43+2×75 = 193. With no groups the height is fixed at 375. The method also
        /// switches which views are visible.
        /// </summary>
        public void UpdateWindowHeight()
        {
            var maxHeight = (nfloat)450;
            nfloat height = lblHeaderView.Frame.Height;

            if (FolderExpanded)
            {
                height += TASK_CELL_HEIGHT;
                if (_transfersDataSource != null)
                {
                    // Counts one header per non-empty section, so an empty waiting or error list
                    // adds no header height.
                    int sections = (_transfersDataSource?.WaitingList?.Count > 0 ? 1 : 0) + (_transfersDataSource?.ErrorList?.Count > 0 ? 1 : 0);
                    height += (sections * HEADER_CELL_HEIGHT);

                    // Both visibility settings default to true when they have never been stored.
                    if (AppDelegate.AppSettings.Get<bool>("SHOW_WAITING_FILES", true))
                        height += (_transfersDataSource?.WaitingList?.Count ?? 0) * TRANSFER_CELL_HEIGHT;

                    if (AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true))
                    {
                        height += (_transfersDataSource?.ErrorList?.Count ?? 0) * TRANSFER_CELL_HEIGHT;

                        if ((_transfersDataSource?.ErrorList?.Count(x => x.ExpandedError) ?? 0) > 0)
                            height += ERROR_PANEL_HEIGHT;
                    }
                }

                viewNoTransfers.Hidden = true;
                scrollTasks.Hidden = false;
                scrollTransfers.Hidden = false;
            }
            else
            {
                if (AppDelegate.TransfersService?.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count > 0)
                {
                    height += (AppDelegate.TransfersService.TransferGroups.Count * TASK_CELL_HEIGHT);
                    viewNoTransfers.Hidden = true;
                    scrollTasks.Hidden = false;
                    scrollTransfers.Hidden = true;
                }
                else
                {
                    // Replaces the header height instead of adding to it.
                    height = 375; // No transfers, fixed height
                    viewNoTransfers.Hidden = false;
                    scrollTasks.Hidden = true;
                    scrollTransfers.Hidden = true;
                }
            }

            // Caps the window at 450 points however many rows there are.
            var h = (nfloat)Math.Min(height, maxHeight);
            TransfersWindowController.Instance.SetHeight(h);
        }

        /// <summary>
        /// Does nothing while collapsed. Otherwise it splits the expanded folder's files into
        /// non-error and error lists. The data source and the layout delegate receive the same two
        /// lists so that item counts and sizes agree.
        /// </summary>
        void SetFilesToTransfer()
        {
            if (!FolderExpanded || AppDelegate.TransfersService?.FilesToTransfer == null)
                return;

            List<FileToTransfer> transfers = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status != FileToTransfer.Error).ToList();
            List<FileToTransfer> errorList = AppDelegate.TransfersService?.FilesToTransfer?.Where(x => x.TransferTaskId == _folderExpandedId && x.Status == FileToTransfer.Error).ToList();

            _transfersDataSource.SetData(transfers, errorList);
            _transferDelegate.SetData(transfers, errorList);
            ReloadTransfers();
        }

        void BtnSettings_Activated(object sender, EventArgs e)
        {
            try
            {
                AppDelegate.OpenSettingsWindow();
            }
            catch (System.Exception exc)
            {
                AppDelegate.Analytics.LogException("TransferVC.Settings", exc);
            }
        }

        /// <summary>
        /// Flips the pause state, persists it under "PAUSED" (the key that `ViewDidLoad` and
        /// `TransfersService_StateChanged` read back), and tells the app delegate.
        /// </summary>
        void BtnPausePlay_Activated(object sender, EventArgs e)
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                IsPaused = !IsPaused;
                AppDelegate.AppSettings.Set<bool>("PAUSED", IsPaused);
                AppDelegate.TransfersPausedChanged();
            }
            catch (System.Exception exc)
            {
                AppDelegate.Analytics.LogException("TransfersViewcontroller.BtnPausePlay_Activated", exc);
            }
            finally
            {
                IsBusy = false;
            }
        }

    }
}
