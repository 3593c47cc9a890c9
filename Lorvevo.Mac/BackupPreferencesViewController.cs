/*
 * Runs the macOS backup settings panel: a collection view lists the folders to back up, and the
 * user can add, remove, toggle or retarget them, but these edits stay in an in-memory list until
 * Save writes them to the database. The on/off switch is handled separately: it saves the
 * sync-mode preference at once and may offer to clear queued transfers. While the view is visible
 * it listens to the transfer and backup services and to two messenger messages. It uses them to
 * switch between a spinning in-progress panel with file counts and an idle panel. ViewDidAppear
 * and ViewDidDisappear attach and detach these listeners, and a counter stops a delayed attach
 * once the view has gone. After a save or a switch change, the enabled folder paths are also
 * written to a shared user-defaults suite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using Lorvevo.Database;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    [Register("BackupPreferencesViewController")]
    public class BackupPreferencesViewController : BaseViewController, ISettingsChanger
    {
        /// <summary>
        /// The callback receives the chosen destination path plus the album and folder selections,
        /// and startingFolder is the folder's current destination. DataSource_EditFolder is the
        /// only caller shown, and it supplies both arguments.
        /// </summary>
        public delegate void EditDestinationDelegate(Action<string, List<AlbumColumn>, List<FolderColumn>> callback, string startingFolder);

        #region Private variables

        /// <summary>
        /// Reuse identifier under which SyncFolderRow is registered for the collection view items.
        /// </summary>
        private string cellIdentifier = "syncfolderCell";
        /// <summary>
        /// Static so the static UpdateSyncFoldersForFinderExtension can reach it. It stays null
        /// until some instance runs ViewDidLoad, and until then the writes in that method are
        /// skipped by the null-conditional calls.
        /// </summary>
        private static NSUserDefaults _userDefaults;
        /// <summary>
        /// Working copy of the folder list that the panel edits. InitFoldersFromDB replaces it with
        /// the database contents, and SaveChanges compares it against the database.
        /// </summary>
        private List<SyncFolder> _syncFolders;
        /// <summary>
        /// Filled asynchronously by Initialize, so it can still be null when the switch is first
        /// used. ApplySyncOn loads the preferences itself in that case.
        /// </summary>
        private UserPreferences _userPrefs;
        /// <summary>
        /// Appearance counter. ViewDidAppear captures a value, and ViewDidDisappear bumps it, so a
        /// polling loop started by an earlier appearance sees a mismatch and attaches nothing.
        /// </summary>
        private int _appearance;
        #endregion

        #region Outlets

        [Outlet]
        private NSButton btnAddFolder { get; set; }

        [Outlet]
        private NSButton btnCancel { get; set; }

        [Outlet]
        private BorderedButton btnOpenTransfers { get; set; }

        [Outlet]
        private NSButton btnSave { get; set; }

        [Outlet]
        private SwitchButton btnSwitch { get; set; }

        [Outlet]
        private BorderedButton btnViewFiles { get; set; }

        [Outlet]
        private NSCollectionView colViewSyncFolders { get; set; }

        [Outlet]
        private NSImageView imgInProgress { get; set; }

        [Outlet]
        private NSTextField lblDestination { get; set; }

        [Outlet]
        private NSTextField lblInProgress { get; set; }

        [Outlet]
        private NSTextField lblNoSources { get; set; }

        [Outlet]
        private NSTextField lblNoTransfers { get; set; }

        [Outlet]
        private NSTextField lblPercentage { get; set; }

        [Outlet]
        private NSTextField lblPleaseAddOne { get; set; }

        [Outlet]
        private NSTextField lblProgress { get; set; }

        [Outlet]
        private NSTextField lblSource { get; set; }

        [Outlet]
        private NSTextField lblSwitchOff { get; set; }

        [Outlet]
        private NSTextField lblSwitchOn { get; set; }

        [Outlet]
        private NSTextField lblSwitchTitle { get; set; }

        [Outlet]
        private NSTextField lblTitle { get; set; }

        [Outlet]
        private NSView viewNoSyncFolders { get; set; }

        [Outlet]
        private NSView viewNotTransferring { get; set; }

        [Outlet]
        private NSView viewTransferring { get; set; }

        /// <summary>
        /// Disposes each designer outlet and sets it to null. The null checks make a second call do
        /// nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (btnAddFolder != null)
            {
                btnAddFolder.Dispose();
                btnAddFolder = null;
            }
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }
            if (btnOpenTransfers != null)
            {
                btnOpenTransfers.Dispose();
                btnOpenTransfers = null;
            }
            if (btnSave != null)
            {
                btnSave.Dispose();
                btnSave = null;
            }
            if (btnSwitch != null)
            {
                btnSwitch.Dispose();
                btnSwitch = null;
            }
            if (btnViewFiles != null)
            {
                btnViewFiles.Dispose();
                btnViewFiles = null;
            }
            if (colViewSyncFolders != null)
            {
                colViewSyncFolders.Dispose();
                colViewSyncFolders = null;
            }
            if (imgInProgress != null)
            {
                imgInProgress.Dispose();
                imgInProgress = null;
            }
            if (lblDestination != null)
            {
                lblDestination.Dispose();
                lblDestination = null;
            }
            if (lblInProgress != null)
            {
                lblInProgress.Dispose();
                lblInProgress = null;
            }
            if (lblNoSources != null)
            {
                lblNoSources.Dispose();
                lblNoSources = null;
            }
            if (lblNoTransfers != null)
            {
                lblNoTransfers.Dispose();
                lblNoTransfers = null;
            }
            if (lblPercentage != null)
            {
                lblPercentage.Dispose();
                lblPercentage = null;
            }
            if (lblPleaseAddOne != null)
            {
                lblPleaseAddOne.Dispose();
                lblPleaseAddOne = null;
            }
            if (lblProgress != null)
            {
                lblProgress.Dispose();
                lblProgress = null;
            }
            if (lblSource != null)
            {
                lblSource.Dispose();
                lblSource = null;
            }
            if (lblSwitchOff != null)
            {
                lblSwitchOff.Dispose();
                lblSwitchOff = null;
            }
            if (lblSwitchOn != null)
            {
                lblSwitchOn.Dispose();
                lblSwitchOn = null;
            }
            if (lblSwitchTitle != null)
            {
                lblSwitchTitle.Dispose();
                lblSwitchTitle = null;
            }
            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }
            if (viewNoSyncFolders != null)
            {
                viewNoSyncFolders.Dispose();
                viewNoSyncFolders = null;
            }
            if (viewNotTransferring != null)
            {
                viewNotTransferring.Dispose();
                viewNotTransferring = null;
            }
            if (viewTransferring != null)
            {
                viewTransferring.Dispose();
                viewTransferring = null;
            }
        }
        #endregion

        #region Computed Properties

        /// <summary>
        /// Set by the owner of this panel; DataSource_EditFolder calls it without a null check.
        /// </summary>
        public EditDestinationDelegate EditDestination { get; set; }

        /// <summary>
        /// _animating records that the spinner animation is attached, so repeated ShowSyncStatus
        /// calls do not restart it mid-turn.
        /// </summary>
        private bool _animating = false, _hasChanges = false, _isSynching = false, _isTransferring = false, _syncOn = false;

        public bool HasChanges
        {
            get { return _hasChanges; }
            // Setting the value also enables or disables the Save button, so the button always
            // reflects whether there are unsaved edits.
            private set
            {
                _hasChanges = value;
                ((BackgroundButton)this.btnSave).IsDisabled = !_hasChanges;
            }
        }

        /// <summary>
        /// True while the backup service is scanning a folder and nothing is uploading. The upload
        /// display takes priority over it in ShowSyncStatus.
        /// </summary>
        public bool IsSynching
        {
            get { return _isSynching; }
            set
            {
                // The comparison runs on the calling thread, but the field assignment and the
                // redraw are queued to the main thread because the event handlers may fire on
                // other threads.
                if (_isSynching != value)
                {
                    InvokeOnMainThread(() =>
                    {
                        _isSynching = value;
                        ShowSyncStatus();
                    });
                }
            }
        }

        /// <summary>
        /// True while the transfers service is sending and has at least one transfer group. Each
        /// setter call that changes the value redraws the status area on the main thread.
        /// </summary>
        public bool IsTransferring
        {
            get { return _isTransferring; }
            set
            {
                if (_isTransferring != value)
                {
                    InvokeOnMainThread(() =>
                    {
                        _isTransferring = value;
                        ShowSyncStatus();
                    });
                }
            }
        }

        /// <summary>
        /// Backs the on/off switch. Unlike the folder edits, a change is applied at once and does
        /// not wait for Save.
        /// </summary>
        public bool SyncOn
        {
            get
            {
                return this._syncOn;
            }
            set
            {
                this._syncOn = value;
                this.btnSwitch.On = value;
                // ApplySyncOn writes to the preferences only when their stored flag differs from
                // _syncOn, so assigning the already stored value saves nothing.
                ApplySyncOn(_userPrefs).SafeFireAndForget();
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// All three construction paths end in Initialize. Initialize is async void, so the
        /// constructor returns before _userPrefs has been loaded.
        /// </summary>
        public BackupPreferencesViewController(nint handle) : base(handle)
        {
            this.Initialize();
        }

        [Export("initWithCoder:")]
        public BackupPreferencesViewController(NSCoder coder) : base(coder)
        {
            this.Initialize();
        }

        public BackupPreferencesViewController() : base("BackupPreferencesView", NSBundle.MainBundle)
        {
            this.Initialize();
        }

        /// <summary>
        /// Caches the current user preferences for ApplySyncOn; until the await completes,
        /// _userPrefs stays null.
        /// </summary>
        async void Initialize()
        {
            this._userPrefs = await AppDelegate.GetCurrentUserPrefs();
        }

        /// <summary>
        /// Redraws the status area from _isTransferring and _isSynching. It touches views, so
        /// callers reach it on the main thread, either through the property setters or from
        /// ViewDidAppear.
        /// </summary>
        private async void ShowSyncStatus()
        {
            // Exactly one of the two panels is visible: the in-progress panel when either flag is
            // set, the idle panel otherwise.
            viewTransferring.Hidden = !_isTransferring && !_isSynching;
            viewNotTransferring.Hidden = _isTransferring || _isSynching;

            // Uploading wins over scanning. During a scan the progress label shows the name of the
            // folder being scanned, or is blank when the backup service or its current folder is
            // null.
            if (_isTransferring)
            {
                lblInProgress.StringValue = DesktopStrings.backup_preferences_transfer_progress;
            }
            else if (_isSynching && !_isTransferring)
            {
                lblInProgress.StringValue = DesktopStrings.backup_preferences_syncing_folder;
                lblProgress.StringValue = AppDelegate.BackupService?.CurrentSyncingFolder?.Name ?? string.Empty;
                lblPercentage.StringValue = string.Empty;
            }
            else
            {
                lblInProgress.StringValue = "";
                lblProgress.StringValue = "";
                lblPercentage.StringValue = "";
            }

            // The animation is attached only once per busy period. While _animating is true,
            // further calls leave the running rotation alone.
            if (!_animating && (_isTransferring || _isSynching))
            {
                //set up rotation animation
                var rotation = CABasicAnimation.FromKeyPath("transform.rotation");
                rotation.From = new NSNumber(0); // Start angle (0 radians)
                rotation.To = new NSNumber(-2 * Math.PI); // End angle (2 * PI radians for a full circle)
                rotation.Duration = 1; // Duration in seconds
                rotation.RepeatCount = float.MaxValue; // Repeat count (e.g., float.MaxValue for an infinite rotation)
                                                       // Apply the animation to the layer
                imgInProgress.Layer?.RemoveAllAnimations();
                imgInProgress.Layer.AddAnimation(rotation, null);
                _animating = true;
            }

            // When both flags are clear, the spinner stops and _animating is reset, so the next
            // busy period starts a fresh rotation.
            if (!_isTransferring &&!_isSynching)
            {
                _animating = false;
                imgInProgress.Layer?.RemoveAllAnimations();
            }
            // SetProgressLabels returns at once unless a transfer is running, so this only fills
            // in the counts for the upload display.
            await SetProgressLabels(true);
        }
        #endregion

        #region Lifecycle

        /// <summary>
        /// Hides the base View with the typed view; the cast assumes the loaded view is a
        /// BackupPreferencesView.
        /// </summary>
        public new BackupPreferencesView View
        {
            get
            {
                return (BackupPreferencesView)base.View;
            }
        }

        /// <summary>
        /// Async void: base work and the switch state are applied first, and event hookups follow
        /// only after the services exist.
        /// </summary>
        public override async void ViewDidAppear()
        {
            base.ViewDidAppear();
            // This value is compared after each wait; if ViewDidDisappear has run in between, the
            // method stops.
            var appearance = ++_appearance;

            // The switch state is read fresh from the stored preferences, because the SyncOn
            // setter also updates the switch control.
            this.SyncOn = (await AppDelegate.GetCurrentUserPrefs()).SyncModeOn;
            // The services may not exist yet when the panel first appears; the loop polls every
            // 100 ms until they do, and the event hookups wait until then. If the view disappears
            // meanwhile, nothing is attached.
            while (AppDelegate.TransfersService == null)
                await Task.Delay(100);
            if (appearance != _appearance)
                return;
            // Initial state is taken directly here; after this, the events below keep it current.
            // A scan is shown only when no upload is running.
            IsTransferring = AppDelegate.TransfersService.State == TransfersService.TransfersState.Sending;
            if (!IsTransferring)
            {
                IsSynching = AppDelegate.BackupService?.CurrentSyncingFolder != null;
            }
            // These subscriptions are removed in ViewDidDisappear, so each visible period holds
            // exactly one set.
            AppDelegate.TransfersService.StateChanged += TransfersService_StateChanged;
            AppDelegate.TransfersService.ProgressChanged += TransfersService_ProgressChanged;
            AppDelegate.TransfersService.CurrentTransferProgressChanged += TransfersService_CurrentTransferProgressChanged;

            while (AppDelegate.BackupService == null)
                await Task.Delay(100);
            if (appearance != _appearance)
                return;
            // The backup service may appear later than the transfers service, so it has its own
            // wait and its own check that the view is still showing.
            AppDelegate.BackupService.SyncingFolderChanged += BackupService_SyncingFolderChanged;

            // A refresh message reloads the folder list from the database on the main thread,
            // which discards any unsaved in-memory edits.
            WeakReferenceMessenger.Default.Register<RefreshSyncFoldersMessage>(this, (r, m) =>
            {
                InvokeOnMainThread(() =>
                {
                    InitFoldersFromDB().SafeFireAndForget();
                });
            });
            // The messenger throws if the same recipient registers twice for one message type;
            // ViewDidDisappear unregisters both, so the next appearance can register again.
            WeakReferenceMessenger.Default.Register<RefreshIconOverlayMessage>(this, (r, m) =>
            {
                RefreshIconOverlayForPath(m.Value);
            });

            // Runs after the hookups, so the status area matches the state read above even if no
            // event arrives.
            ShowSyncStatus();
        }
        /// <summary>
        /// Mirrors ViewDidAppear: it detaches whichever services exist now and unregisters both
        /// message handlers.
        /// </summary>
        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            // Bumping the counter makes any ViewDidAppear still polling for a service return
            // without attaching handlers.
            _appearance++;

            if (AppDelegate.TransfersService != null)
            {
                AppDelegate.TransfersService.StateChanged -= TransfersService_StateChanged;
                AppDelegate.TransfersService.ProgressChanged -= TransfersService_ProgressChanged;
                AppDelegate.TransfersService.CurrentTransferProgressChanged -= TransfersService_CurrentTransferProgressChanged;
            }

            if (AppDelegate.BackupService != null)
            {
                AppDelegate.BackupService.SyncingFolderChanged -= BackupService_SyncingFolderChanged;
            }

            WeakReferenceMessenger.Default.Unregister<RefreshSyncFoldersMessage>(this);
            WeakReferenceMessenger.Default.Unregister<RefreshIconOverlayMessage>(this);
        }

        /// <summary>
        /// Applies localized text, prepares the spinner layer and the collection view, wires the
        /// buttons, then starts loading the folders. Save starts disabled until an edit sets
        /// HasChanges.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Opens the shared defaults suite that UpdateSyncFoldersForFinderExtension writes to.
            // Because the field is static, the latest instance to load sets it.
            _userDefaults = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);

            #region Translatable control languages variables
            this.lblSwitchTitle.StringValue = DesktopStrings.desktop_preferences_enable_backup;
            this.lblDestination.StringValue = DesktopStrings.desktop_preferences_destination;
            this.lblSource.StringValue = DesktopStrings.desktop_preferences_source;
            this.lblSwitchOff.StringValue = DesktopStrings.off;
            this.lblSwitchOn.StringValue = DesktopStrings.on;
            this.lblTitle.StringValue = DesktopStrings.desktop_preferences_select_folders;
            this.lblNoSources.StringValue = DesktopStrings.backup_preferences_no_sources;
            this.lblPleaseAddOne.StringValue = DesktopStrings.backup_preferences_please_add;

            ((BackgroundButton)this.btnCancel).SetText(DesktopStrings.cancel);
            ((BackgroundButton)this.btnSave).SetText(DesktopStrings.save);
            ((BackgroundButton)this.btnCancel).SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            ((BackgroundButton)this.btnSave).SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            ((BackgroundButton)this.btnSave).IsDisabled = true;

            // Both status panels start hidden; ShowSyncStatus reveals one of them once the view
            // appears.
            this.lblInProgress.StringValue = DesktopStrings.backup_preferences_transfer_progress;
            this.lblNoTransfers.StringValue = DesktopStrings.backup_preferences_not_transferring;
            this.View.WantsLayer = true;
            this.viewTransferring.WantsLayer = true;
            this.imgInProgress.WantsLayer = true;
            // The layer position is moved to the frame centre before the anchor is centred, so the
            // image stays in place and the rotation turns it around its own centre.
            this.imgInProgress.Layer.Position = new CGPoint(this.imgInProgress.Frame.X + (this.imgInProgress.Frame.Width / 2), this.imgInProgress.Frame.Y + (this.imgInProgress.Frame.Height / 2));
            this.imgInProgress.Layer.AnchorPoint = new CGPoint(0.5f, 0.5f);

            btnViewFiles.SetText(DesktopStrings.transfer_folder_view_files);
            // Both buttons open the same transfers window through OnShowTransfers.
            btnViewFiles.Activated += this.OnShowTransfers;
            btnOpenTransfers.SetText(DesktopStrings.backup_preferences_open_transfers);
            btnOpenTransfers.Activated += this.OnShowTransfers;

            // The button is resized to its label's fitting width plus 20 points, so longer
            // translations are not cut off.
            btnOpenTransfers.Frame = new CGRect(this.btnOpenTransfers.Frame.X, this.btnOpenTransfers.Frame.Y, this.btnOpenTransfers.FittingLabelSize.Width + 20, this.btnOpenTransfers.Frame.Height);
            btnOpenTransfers.CenterText();

            viewNotTransferring.Hidden = true;
            viewTransferring.Hidden = true;
            ((ImageTextButton)this.btnAddFolder).SetText(DesktopStrings.desktop_preferences_add_folder);
            ((ImageTextButton)this.btnAddFolder).SetImage("plus_turquoise", 18, 18);
            #endregion

            #region Collection View (list of sync folders)
            this.colViewSyncFolders.WantsLayer = true;
            this.colViewSyncFolders.Layer.BorderWidth = 0;
            // Each row spans the full width of the collection view and is 30 points tall, with no
            // spacing, giving a one-column list.
            this.colViewSyncFolders.Delegate = new FoldersDelegate();
            var layout = new NSCollectionViewFlowLayout();
            layout.ItemSize = new CGSize(this.colViewSyncFolders.Bounds.Width, (nfloat)(30));
            layout.MinimumInteritemSpacing = 0;
            layout.MinimumLineSpacing = 0;
            this.colViewSyncFolders.CollectionViewLayout = layout;
            // The data source is not set here; InitFoldersFromDB attaches it once the folders have
            // been read.
            this.colViewSyncFolders.RegisterClassForItem(typeof(SyncFolderRow), this.cellIdentifier);
            #endregion

            #region Button events
            this.btnAddFolder.Activated += this.BtnAddFolder_Activated;
            this.btnSave.Activated += this.BtnSave_Activated;
            this.btnCancel.Activated += this.BtnCancel_Activated;
            this.btnSwitch.Activated += this.BtnSwitch_Activated;
            #endregion

            // Fire-and-forget: the view finishes loading before the folder list arrives.
            this.InitFoldersFromDB().SafeFireAndForget();
        }

        #endregion

        #region Private methods
        /// <summary>
        /// A non-empty path refreshes the row status only when it lies under one of the listed
        /// folders, matched by a string prefix of LocalId. A null or empty path refreshes
        /// unconditionally.
        /// </summary>
        private void RefreshIconOverlayForPath(string pathToRefresh)
        {
            if (!string.IsNullOrEmpty(pathToRefresh))
            {
                // Matching is a plain StartsWith. For example, a LocalId of /Volumes/Photos also
                // matches /Volumes/PhotosOld/a.jpg.
                var foundFolder = _syncFolders.FirstOrDefault(x => pathToRefresh.StartsWith(x.LocalId));
                if (foundFolder != null)
                {
                    InvokeOnMainThread(() =>
                    {
                        if (this.colViewSyncFolders?.DataSource != null)
                        {
                            ((FoldersDataSource)this.colViewSyncFolders.DataSource).UpdateFolderStatus();
                        }
                    });
                }
            }
            else
            {
                InvokeOnMainThread(() =>
                {
                    if (this.colViewSyncFolders?.DataSource != null)
                    {
                        ((FoldersDataSource)this.colViewSyncFolders.DataSource).UpdateFolderStatus();
                    }
                });
            }
        }
        /// <summary>
        /// A scan change is ignored while uploading, because the upload display takes priority; a
        /// null folder means the scan has ended.
        /// </summary>
        private void BackupService_SyncingFolderChanged(object sender, SyncFolder sf)
        {
            if (!IsTransferring)
            {
                IsSynching = sf != null;
            }
        }
        /// <summary>
        /// Passes true so the fraction of the file now uploading counts toward the percentage.
        /// ProgressChanged passes false and counts only finished files.
        /// </summary>
        private async void TransfersService_CurrentTransferProgressChanged(object sender, EventArgs e)
        {
            // Uploading means the service is in the Sending state and has at least one transfer
            // group. A null service or null group list counts as not uploading.
            IsTransferring = AppDelegate.TransfersService != null && AppDelegate.TransfersService.State == TransfersService.TransfersState.Sending && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            // When uploads stop, the status falls back to the scanning display while a folder
            // scan still runs, or to idle once it has ended.
            if (!IsTransferring)
            {
                IsSynching = AppDelegate.BackupService?.CurrentSyncingFolder != null;
            }
            await SetProgressLabels(true);
        }
        private async void TransfersService_ProgressChanged(object sender, EventArgs e)
        {
            IsTransferring = AppDelegate.TransfersService != null && AppDelegate.TransfersService.State == TransfersService.TransfersState.Sending && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            if (!IsTransferring)
            {
                IsSynching = AppDelegate.BackupService?.CurrentSyncingFolder != null;
            }
            // Whole-file progress only: the percentage moves in steps of one file.
            await SetProgressLabels(false);
        }
        /// <summary>
        /// Lets only one label update run at a time, so overlapping progress events cannot
        /// interleave their writes.
        /// </summary>
        SemaphoreSlim updateLabelsLocker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Computes the file counter and percentage for the files whose task belongs to a current
        /// transfer group, and writes both labels on the main thread. It returns only after the
        /// write, plus a 100 ms pause.
        /// </summary>
        private async Task SetProgressLabels(bool useCurrentTransferProgress)
        {
            // Reads the IsTransferring getter at entry, so a caller that has just changed the
            // property may see the previous value until the setter's main-thread dispatch runs.
            if (!IsTransferring)
                return;
            // The lock is awaited before the main-thread hop and released in finally, even when
            // the label write throws.
            await updateLabelsLocker.WaitAsync();
            try
            {
                var tcs = new TaskCompletionSource<bool>();
                // The TaskCompletionSource carries the result or exception of the main-thread
                // block back to this awaiting method.
                InvokeOnMainThread(() =>
                {
                    try
                    {
                        var labelText = "";
                        var percentText = "";
                        if (AppDelegate.TransfersService?.FilesToTransfer != null)
                        {
                            // Files are kept only when their TransferTaskId matches the TaskId of
                            // some transfer group; files from tasks without a group are not
                            // counted.
                            var filesInThisTask = AppDelegate.TransfersService.FilesToTransfer.Where(x => AppDelegate.TransfersService.TransferGroups?.FirstOrDefault(y => y.TaskId == x.TransferTaskId) != null);
                            var total = filesInThisTask.Count();
                            if (total > 0)
                            {
                                var totalDone = filesInThisTask.Count(x => x.Status == FileToTransfer.Finished);
                                // The counter names the file in progress. For example, 5 files
                                // with 2 finished gives 3; when all 5 are finished it stays at 5
                                // instead of 6.
                                var currentFileIndex = totalDone + (totalDone < total ? 1 : 0);
                                labelText = $"{currentFileIndex} {DesktopStrings.account_of} {total}";
                                var doneProgress = (double)totalDone;
                                // For example, 2 finished of 5 with the current file at 0.5 gives
                                // 2.5 / 5 = 50%. The cast truncates, so 2.49 of 5 shows 49%.
                                if (useCurrentTransferProgress)
                                {
                                    doneProgress += AppDelegate.TransfersService.CurrentTransferProgress;
                                }
                                percentText = ((int)((doneProgress / total) * 100)).ToString() + "%";
                            }
                        }

                        // With no files counted, both labels are set to empty strings.
                        this.lblProgress.StringValue = labelText;
                        this.lblPercentage.StringValue = percentText;
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                });
                await tcs.Task;
                // Holding the lock 100 ms after each write limits the labels to about ten updates
                // a second; callers that arrive meanwhile wait their turn.
                await Task.Delay(100);
            }
            finally
            {
                updateLabelsLocker.Release();
            }
        }

        /// <summary>
        /// Shared by both transfer buttons. IsBusy blocks re-entry while the window is being
        /// opened, and failures are logged, not shown.
        /// </summary>
        private void OnShowTransfers(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                AppDelegate.OpenTransfersWindow();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.OnShowTransfers", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Writes the LocalId of every folder with SyncOn to the shared defaults under
        /// SYNC_FOLDERS, and the user email under SYNC_USER. The list is built only when sync mode
        /// is on.
        /// </summary>
        public static async Task UpdateSyncFoldersForFinderExtension(UserPreferences userPrefs)
        {
            StringBuilder builder = new StringBuilder();
            // With sync mode off, an empty string is stored, so the shared list is cleared rather
            // than left stale.
            if (userPrefs.SyncModeOn)
            {
                foreach (var s in await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail))
                {
                    if (s.SyncOn)
                    {
                        builder.Append(s.LocalId);
                        // A separator follows each path, including the last. For example, folders
                        // A and B produce A, separator, B, separator.
                        builder.Append("<-|#|->");
                    }
                }
            }

            _userDefaults?.SetString(builder.ToString(), "SYNC_FOLDERS");
            _userDefaults?.SetString(userPrefs.UserEmail, "SYNC_USER");
            _userDefaults?.Synchronize();
        }
        /// <summary>
        /// The switch acts immediately through the SyncOn setter, which saves the preference; it
        /// does not mark HasChanges.
        /// </summary>
        private void BtnSwitch_Activated(object sender, EventArgs e)
        {
            this.SyncOn = this.btnSwitch.On;
        }

        /// <summary>
        /// Closes the settings window without writing the in-memory folder edits; the database
        /// keeps its last saved state.
        /// </summary>
        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            try
            {
                AppDelegate.CloseSettingsWindow();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.Cancel", ex);
            }
        }

        /// <summary>
        /// Recomputes both flags the same way as the progress handlers but leaves the labels alone.
        /// The IsTransferring setter redraws the status area whenever the value changes.
        /// </summary>
        private void TransfersService_StateChanged(object sender, EventArgs e)
        {
            IsTransferring = AppDelegate.TransfersService != null && AppDelegate.TransfersService.State == TransfersService.TransfersState.Sending && (AppDelegate.TransfersService.TransferGroups?.Count ?? 0) > 0;
            if (!IsTransferring)
            {
                IsSynching = AppDelegate.BackupService?.CurrentSyncingFolder != null;
            }
        }

        /// <summary>
        /// Save is ignored while another action holds IsBusy or when nothing has changed. The
        /// button shows a loading state for the whole save.
        /// </summary>
        private async void BtnSave_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            if (!this._hasChanges)
                return;
            IsBusy = true;
            ((BackgroundButton)btnSave).IsLoading = true;
            try
            {
                // Exceptions from SaveChanges are logged here; HasChanges then stays true, so Save
                // remains enabled.
                await SaveChanges();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.BtnSave_Activated", ex);
            }
            finally
            {
                IsBusy = false;
                ((BackgroundButton)btnSave).IsLoading = false;
            }
        }

        /// <summary>
        /// Persists _syncOn into the preferences, loading them first when the cached copy is null.
        /// Nothing happens when the stored flag already matches.
        /// </summary>
        async Task ApplySyncOn(UserPreferences userPrefs)
        {
            if (userPrefs == null) userPrefs = await AppDelegate.GetCurrentUserPrefs();
            if (userPrefs.SyncModeOn != this._syncOn)
            {
                userPrefs.SetSyncModeOn(this._syncOn);
                // The preference is saved and the change announced before any prompt, so it stands
                // whether or not the user later clears the queues.
                await AppDelegate.SaveCurrentUserPrefs();
                AppDelegate.SyncModeChanged();

                // Only turning sync off with queued transfer groups asks whether to clear them.
                // Confirming runs ClearQueues for this user; the null cancel action leaves the
                // queues in place.
                if (!this._syncOn && AppDelegate.TransfersService.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count > 0)
                {
                    Action removeQueues = async () =>
                    {
                        await AppDelegate.TransfersService.ClearQueues(userPrefs.UserEmail);
                    };
                    SettingsWindowController.ShowConfirmPopup(DesktopStrings.sync_off_remove_transfers_message, removeQueues, null);
                }

                // Runs right after the popup is shown, without waiting for the answer, and
                // rewrites the shared folder list for the new mode.
                await UpdateSyncFoldersForFinderExtension(userPrefs);
            }
        }

        /// <summary>
        /// Applies the in-memory list to the database in two passes. First, stored folders missing
        /// from the list are deleted. Then every listed folder is saved. It ends by restarting the
        /// backup worker and clearing HasChanges.
        /// </summary>
        public async Task SaveChanges()
        {
            var userPrefs = await AppDelegate.GetCurrentUserPrefs();

            // The token is checked after the first read and after each saved folder; a cancelled
            // save stops early and leaves HasChanges set.
            var cancellationToken = GetCancellationToken();

            var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);
            if (cancellationToken.IsCancellationRequested)
                return;

            // Three states: null means nobody has been asked yet, true means clear transfers of
            // removed folders, and false means keep them.
            bool? removeFolders = null;

            foreach (var syncFolder in syncFolders)
            {
                // A stored folder counts as removed when no listed folder has the same LocalId,
                // compared with exact string equality.
                if (this._syncFolders.FirstOrDefault(x => x.LocalId.Equals(syncFolder.LocalId)) == null)
                {
                    // The prompt appears at most once per save: for the first removed folder whose
                    // task still has a transfer group. Removed folders before it, with no queued
                    // transfers, leave the state null.
                    if (removeFolders == null)
                    {
                        var task = await AppDelegate.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                        if (task != null && AppDelegate.TransfersService.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count(x => x.TaskId == task.Id) > 0)
                        {
                            var tcs = new TaskCompletionSource<bool>();
                            Action removeTransfers = async () =>
                            {
                                await AppDelegate.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                                tcs.SetResult(true);
                            };
                            Action cancelTransfers = () =>
                            {
                                tcs.SetResult(false);
                            };
                            SettingsWindowController.ShowConfirmPopup(DesktopStrings.sync_off_remove_folders_message, removeTransfers, cancelTransfers);
                            // The save pauses here until the user picks an answer. The confirm
                            // action clears that task's transfers before completing the task with
                            // true.
                            removeFolders = await tcs.Task;
                        }
                    }
                    // Once the user has agreed, transfers for each later removed folder are
                    // cleared without another prompt. The check runs again for the prompted folder
                    // too, and clears it again only if its group still exists.
                    if (removeFolders == true)
                    {
                        var task = await AppDelegate.Database.GetTaskSyncFolder(syncFolder.Id, userPrefs.UserEmail);
                        if (task != null && AppDelegate.TransfersService.TransferGroups != null && AppDelegate.TransfersService.TransferGroups.Count(x => x.TaskId == task.Id) > 0)
                        {
                            await AppDelegate.TransfersService.ClearTransfersForTask(task.Id, userPrefs.UserEmail);
                        }
                    }
                    // The .lorvevo folders are removed from the source folder and all its
                    // subfolders before the record is deleted.
                    RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                    // The record is deleted whatever the answer was; declining only keeps the
                    // queued transfers.
                    await AppDelegate.Database.DeleteSyncFolder(syncFolder);

                    // Removing the default album folder sets RemovedLorvevoFolder, so
                    // CheckLorvevoFolder does not create it again on the next load.
                    if (syncFolder.AlbumType == 1 && syncFolder.Name.ToLower().Equals("lorvevo"))
                    {
                        userPrefs.RemovedLorvevoFolder = true;
                        await AppDelegate.SaveCurrentUserPrefs();
                    }
                }
            }

            // Every listed folder is saved, whether or not it changed, which also stores newly
            // added folders for the first time.
            foreach (var syncFolder in this._syncFolders)
            {
                if (syncFolder != null)
                {
                    await AppDelegate.Database.SaveSyncFolder(syncFolder);
                    // Cleared only after the database write, so a failure partway leaves later
                    // folders still marked as new.
                    syncFolder.NewlyAdded = false;
                    // Each destination change is cleaned up only once; the flag is reset after its
                    // .lorvevo folders have been deleted.
                    if (syncFolder.ChangedDestination)
                    {
                        // A new destination drops the .lorvevo folders under the source.
                        RemoveAllLorvevoHiddenFolders(syncFolder.LocalId);
                        syncFolder.ChangedDestination = false;
                    }
                    if (cancellationToken.IsCancellationRequested)
                        return;
                }
            }

            // The worker is restarted only when both passes have finished without cancellation.
            AppDelegate.RestartBackupWorker();
            await UpdateSyncFoldersForFinderExtension(userPrefs);
            // Disables the Save button again, because the database now matches the list.
            this.HasChanges = false;
        }

        /// <summary>
        /// Recurses through every subfolder of folderPath and deletes each .lorvevo folder found.
        /// A missing path does nothing; any error stops the walk and is logged, not thrown.
        /// </summary>
        private void RemoveAllLorvevoHiddenFolders(string folderPath)
        {
            try
            {
                DirectoryInfo mainFolder = new DirectoryInfo(folderPath);
                if (mainFolder.Exists)
                {
                    DirectoryInfo lorvevoFolder = new DirectoryInfo(System.IO.Path.Combine(folderPath, ".lorvevo"));
                    if (lorvevoFolder.Exists)
                    {
                        lorvevoFolder.Delete(true);
                    }
                    // The .lorvevo folder is deleted before the subfolders are listed, so the walk
                    // never descends into it.
                    var files = mainFolder.EnumerateDirectories();
                    if (files != null && files.Count() > 0)
                    {
                        foreach (var file in files)
                        {
                            // Each recursive call has its own catch, so a failure under one
                            // subfolder is logged there while its siblings are still visited.
                            this.RemoveAllLorvevoHiddenFolders(file.FullName);
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.RemoveAllLorvevoHiddenFolders", ex1);
            }
        }

        /// <summary>
        /// Shows a folder picker and appends the chosen folder to the in-memory list as a new album
        /// source; nothing is stored until Save.
        /// </summary>
        private async void BtnAddFolder_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                NSOpenPanel openPanel = new NSOpenPanel();
                openPanel.Title = "Choose single directory";
                openPanel.ShowsResizeIndicator = true;
                openPanel.ShowsHiddenFiles = false;
                openPanel.CanChooseFiles = false;
                openPanel.CanChooseDirectories = true;

                // A result of 1 is the OK response; a cancelled panel adds nothing.
                if (openPanel.RunModal() == 1)
                {
                    var url = openPanel.Url;
                    if (url != null)
                    {
                        var folderPath = url.Path;
                        // The album name is the last path component; for example,
                        // /Volumes/Photos/Trip gives Trip.
                        var albumName = folderPath.Split('/')?.Last();
                        var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                        // Added folders use AlbumType 2, while CheckLorvevoFolder uses 1 for the
                        // default folder. The destination joins the default destination and the
                        // album name with the same separator used for the shared folder list.
                        var sf = new SyncFolder
                        {
                            User = userPrefs.UserEmail,
                            Name = albumName,
                            AlbumType = 2,
                            Destination = userPrefs.DefaultDestination + "<-|#|->" + albumName,
                            LocalId = folderPath,
                            Count = 0,
                            NewlyAdded = true,
                            SyncOn = true,
                        };
                        // The empty-state view hides as soon as the list has at least one folder.
                        this._syncFolders.Add(sf);
                        this.viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;

                        // The existing data source is kept. Its events are unhooked before the
                        // reload, and its handlers on this controller stay attached until
                        // InitFoldersFromDB replaces it.
                        if (this.colViewSyncFolders.DataSource != null)
                        {
                            if (this.colViewSyncFolders.DataSource is FoldersDataSource dataSource)
                            {
                                dataSource.UnHookEvents();
                            }
                        }

                        // Reloading redraws every row, so the added folder appears without
                        // rebuilding the data source.
                        this.colViewSyncFolders.ReloadData();

                        this.HasChanges = true;
                    }
                }
            }
            catch (Exception ex1)
            {
                AppDelegate.Analytics.LogException("BackupPreferencesViewController.AddFolderButtonAction", ex1);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Rebuilds the folder list from the database and replaces the collection view's data
        /// source. Any unsaved edits in the previous list are discarded.
        /// </summary>
        private async Task InitFoldersFromDB()
        {
            UserPreferences userPrefs = await AppDelegate.GetCurrentUserPrefs();
            // Runs first so a newly created default folder record is already in the list read
            // below.
            await CheckLorvevoFolder(userPrefs);
            var syncFolders = await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail);
            if (syncFolders != null)
            {
                // Runs backwards over the list; each folder whose source availability has changed
                // is saved to the database at once.
                for (int i = syncFolders.Count - 1; i >= 0; i--)
                {
                    var sf = syncFolders[i];
                    // The state changes in pairs. A missing source keeps its SyncOn in
                    // WasOnBeforeMissing and is turned off; when the source returns, that value is
                    // restored. For example, a folder that was on stays off while its drive is
                    // unplugged and is switched back on when the drive returns.
                    if (!sf.SourceNotFound && !System.IO.Directory.Exists(sf.LocalId))
                    {
                        sf.WasOnBeforeMissing = sf.SyncOn;
                        sf.SyncOn = false;
                        sf.SourceNotFound = true;
                        await AppDelegate.Database.SaveSyncFolder(sf);
                    }
                    else if (sf.SourceNotFound && System.IO.Directory.Exists(sf.LocalId))
                    {
                        sf.SyncOn = sf.WasOnBeforeMissing;
                        sf.SourceNotFound = false;
                        await AppDelegate.Database.SaveSyncFolder(sf);
                    }
                }
            }
            // A null result from the database leaves the list null, and the empty-state view is
            // then shown.
            this._syncFolders = syncFolders;
            this.viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;

            // Handlers are detached from the old data source first, so a replaced source cannot
            // raise events into this controller.
            if (this.colViewSyncFolders.DataSource != null)
            {
                if (this.colViewSyncFolders.DataSource is FoldersDataSource dataSource)
                {
                    dataSource.RemoveFolder -= DataSource_RemoveFolder;
                    dataSource.CheckedChanged -= DataSource_CheckedChanged;
                    dataSource.EditFolder -= DataSource_EditFolder;
                    dataSource.OpenFolder -= DataSource_OpenFolder;
                }
            }

            // The new data source gets all four handlers, which route row actions back to this
            // controller.
            FoldersDataSource newDataSource = new FoldersDataSource(this._syncFolders);
            newDataSource.RemoveFolder += DataSource_RemoveFolder;
            newDataSource.CheckedChanged += DataSource_CheckedChanged;
            newDataSource.EditFolder += DataSource_EditFolder;
            newDataSource.OpenFolder += DataSource_OpenFolder;

            this.colViewSyncFolders.DataSource = newDataSource;
        }

        /// <summary>
        /// Ensures a Lorvevo folder exists in the user's Documents directory and has a sync record
        /// with AlbumType 1. Once the user has removed that folder, SaveChanges sets
        /// RemovedLorvevoFolder and this step is skipped.
        /// </summary>
        async Task CheckLorvevoFolder(UserPreferences userPrefs)
        {
            try
            {
                if (userPrefs == null || userPrefs.RemovedLorvevoFolder)
                    return;

                // Takes the first Documents URL of the user domain; with no usable path, nothing
                // is created.
                var urls = NSFileManager.DefaultManager.GetUrls(NSSearchPathDirectory.DocumentDirectory, NSSearchPathDomain.User);
                var path = urls?.First()?.Path;
                if (string.IsNullOrEmpty(path))
                    return;
                var lorvevoFolderPath = path + "/Lorvevo";
                try
                {
                    // Intermediate directories are created too. A failure is logged as an event
                    // and does not stop the record from being registered below.
                    NSFileManager.DefaultManager.CreateDirectory(lorvevoFolderPath, true, (NSFileAttributes)null);
                }
                catch (Exception ex2)
                {
                    var eventInfo = new Dictionary<string, string>
                    {
                        { "Exception", ex2.ToString() },
                        { "Message", ex2.Message }
                    };
                    AppDelegate.Analytics.LogEvent("CreateLorvevoFolderFail", eventInfo);
                }

                // The record is matched by exact LocalId, so an existing record for the same path
                // is not duplicated.
                var lorvevoFolder = (await AppDelegate.Database.GetSyncFolders(userPrefs.UserEmail)).FirstOrDefault(x => x.LocalId.Equals(lorvevoFolderPath));
                if (lorvevoFolder == null)
                {
                    var sf = new SyncFolder
                    {
                        User = userPrefs.UserEmail,
                        Name = "Lorvevo",
                        AlbumType = 1,
                        Destination = userPrefs.DefaultDestination,
                        LocalId = lorvevoFolderPath,
                        Count = 0,
                        SyncOn = true,
                    };
                    await AppDelegate.Database.SaveSyncFolder(sf);
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPrefsVC.CheckLorvevoFolder", ex);
            }
        }

        /// <summary>
        /// Reveals the source folder in the file viewer, guarded by IsBusy; failures are logged,
        /// not shown.
        /// </summary>
        private void DataSource_OpenFolder(object sender, SyncFolder sf)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                NSWorkspace.SharedWorkspace.SelectFile(sf.LocalId, sf.LocalId);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.OpenFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks the owner for a new destination, starting at the current one, and applies the
        /// result to the folder in memory. The .lorvevo cleanup runs on Save.
        /// </summary>
        private void DataSource_EditFolder(object sender, SyncFolder folder)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // IsBusy covers only this call. If EditDestination runs the callback later, it
                // runs after the finally block has cleared IsBusy.
                this.EditDestination((destinationPath, selectionAlbum, selectionFolder) =>
                {
                    // With exactly one album selected, its label is appended directly to the path,
                    // without a separator. Other selection counts keep the path as returned.
                    if (selectionAlbum.Count == 1)
                    {
                        destinationPath += selectionAlbum[0].Label;
                    }
                    // An unchanged destination does not mark the panel as edited.
                    if (folder.Destination != destinationPath)
                    {
                        folder.Destination = destinationPath;
                        // ChangedDestination tells SaveChanges to remove the .lorvevo folders
                        // under this source after the folder is saved.
                        folder.ChangedDestination = true;

                        this.HasChanges = true;
                        if (this.colViewSyncFolders.DataSource != null)
                        {
                            if (this.colViewSyncFolders.DataSource is FoldersDataSource dataSource)
                            {
                                dataSource.UnHookEvents();
                            }
                        }
                        this.colViewSyncFolders.ReloadData();
                    }
                }, folder.Destination);
            }
            catch (Exception ex)
            {

                AppDelegate.Analytics.LogException("BackupPreferences.EditFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Toggling a row only marks the panel as edited; the checked state itself is handled by
        /// the data source.
        /// </summary>
        private void DataSource_CheckedChanged(object sender, SyncFolder e)
        {
            this.HasChanges = true;
        }

        /// <summary>
        /// Takes the folder out of the working list and reloads the rows, guarded by IsBusy. Save
        /// later deletes the stored record.
        /// </summary>
        private void DataSource_RemoveFolder(object sender, SyncFolder sf)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // Removal changes only the in-memory list; the stored record and its .lorvevo
                // folders are deleted on Save.
                _syncFolders.Remove(sf);
                this.viewNoSyncFolders.Hidden = (_syncFolders?.Count ?? 0) > 0;

                if (this.colViewSyncFolders.DataSource != null)
                {
                    if (this.colViewSyncFolders.DataSource is FoldersDataSource dataSource)
                    {
                        dataSource.UnHookEvents();
                    }
                }

                this.colViewSyncFolders.ReloadData();

                this.HasChanges = true;
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("BackupPreferences.RemoveFolder", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
