/*
 * Screen that queues downloads of the remote folders and albums the caller has chosen into a local
 * folder. The caller sets the source path and the selected folders and albums before OK is
 * pressed. Loading the view wires the buttons and fills the destination from the user's default
 * download preference, and Edit can replace it. OK creates a transfer task record for every
 * selection, then runs the deferred download delegates one after another. IsBusy blocks a second
 * button action while one is still running.
 */
using System;
using AppKit;
using Foundation;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Lorvevo.Mac.Views;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Mac.ViewControllers;
using Lorvevo.Desktop.Resources;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Models.Database;
using Lorvevo.Desktop;
using Lorvevo.Models;

namespace Lorvevo.Mac.ViewControllers
{
    public partial class ManualDownloadsViewController : BaseViewController
    {
        /// <summary>
        /// Destination root, taken first from preferences and replaced by Edit; every selection
        /// gets a subfolder under it.
        /// </summary>
        private string _downloadFolder;
        /// <summary>
        /// Prefix put before each selection's label before the name is split on "&lt;-|#|-&gt;".
        /// </summary>
        private string _sourcePath;
        /// <summary>
        /// Both selection lists must be set before OK is pressed, because BtnOk_Activated
        /// enumerates them directly.
        /// </summary>
        private List<AlbumColumn> _selectedAlbums;
        private List<FolderColumn> _selectedFolders;

        // Called when created from unmanaged code
        public ManualDownloadsViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ManualDownloadsViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public ManualDownloadsViewController() : base("ManualDownloadsView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        new public ManualDownloadsView View => (ManualDownloadsView)base.View;

        #region View lifecycle

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.manual_downloads_title;
            lblDestination.StringValue = DesktopStrings.manual_downloads_destination;
            lblClick.StringValue = DesktopStrings.manual_downloads_click_help;
            lblPath.TextColor = LorvevoColors.OkColor;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            btnCancel.Activated += BtnCancel_Activated;

            btnEdit.SetText(DesktopStrings.desktop_preferences_edit);
            btnEdit.Activated += BtnEdit_Activated;

            btnOk.SetText(DesktopStrings.ok);
            btnOk.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            btnOk.Activated += BtnOk_Activated;

            // Runs Load without awaiting it, so ViewDidLoad returns before the preferences arrive.
            Extensions.SafeFireAndForget(Load());
        }
        
        /// <summary>
        /// Shows the default download folder in lblPath, with the full path as tooltip in case the
        /// label truncates it.
        /// </summary>
        private async Task Load()
        {
            var prefs = await AppDelegate.GetCurrentUserPrefs();
            _downloadFolder = prefs.DefaultDownload;
            lblPath.StringValue = _downloadFolder;
            lblPath.ToolTip = _downloadFolder;
        }


        #endregion

        public void SetSourcePath(string sourcePath)
        {
            _sourcePath = sourcePath;
        }

        public void SetSelectedAlbums(List<AlbumColumn> selectedAlbums)
        {
            _selectedAlbums = selectedAlbums;
        }

        public void SetSelectedFolders(List<FolderColumn> selectedFolders)
        {
            _selectedFolders = selectedFolders;
        }

        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                SettingsWindowController.PopViewController();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnCancel_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Async void event handler, so any failure has to be caught here; the catch logs it.
        /// </summary>
        private async void BtnOk_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            // IsBusy stays set until every queued download delegate has returned, not only until
            // the screen closes.
            IsBusy = true;
            try
            {
                // Leaves this screen right away; the queuing below keeps running while the
                // settings window shows its root.
                SettingsWindowController.PopToRootViewController();

                // Nothing in this method cancels this token, so every queued download receives a
                // token that is never cancelled.
                var ct = new CancellationTokenSource().Token;
                var userPrefs = await AppDelegate.GetCurrentUserPrefs();

                // The same list goes to GetUniqueName for every folder and album in this batch.
                var uniquePaths = new List<string>();

                var filesAdded = 0;

                var transfersTasks = new List<Func<Task<int>>>();

                // Passed into the folder download delegate, which can post queue updates while it
                // adds files.
                var updateQueueCallback = new Action(() =>
                {
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                });

                foreach (var selectedFolder in _selectedFolders)
                {
                    var transferTitle = DesktopStrings.transfer_folder_folder_prefix + " " + selectedFolder.Label;

                    var compoundLabel = _sourcePath + selectedFolder.Label;
                    // Only the last separator-delimited segment names the local folder. For
                    // example "Trips<-|#|->Rome%20Day" gives "Rome%20Day", which is unescaped to
                    // "Rome Day", cleaned of invalid file-name characters and combined as
                    // "<download folder>/Rome Day".
                    var downloadFolder = Path.Combine(_downloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(compoundLabel.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                    // The task record is written before any download starts, and its id is
                    // captured by the delegate below so the files it adds belong to this task.
                    var transferTaskId = await AppDelegate.Database.AddTransferTask(
                        srcPath: string.Empty, 
                        transferType: TransferType.Download, 
                        auto: false, 
                        syncFolderId: -1, 
                        user: userPrefs.UserEmail, 
                        taskName: transferTitle, 
                        remoteFolderId: selectedFolder.Id, 
                        remoteAlbumId: null, 
                        downloadFolder: downloadFolder);
                    // Deferred so that every task record exists before any download begins. Each
                    // foreach iteration has its own selectedFolder variable, so every delegate
                    // keeps its own folder id.
                    var task = new Func<Task<int>>(() => UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, AppDelegate.AppSettings, AppDelegate.RestClient, AppDelegate.Database, AppDelegate.TransfersService, selectedFolder.Id, transferTaskId, downloadFolder, userPrefs.UserEmail, updateQueueCallback, null, 0));
                    transfersTasks.Add(task);
                }
                foreach (var selectedAlbum in _selectedAlbums)
                {
                    var transferTitle = DesktopStrings.transfer_album_album_prefix + " " + selectedAlbum.Label;
                    var compoundLabel = _sourcePath + selectedAlbum.Label;
                    var downloadFolder = Path.Combine(_downloadFolder, UtilsDesktop.ReplaceInvalidFileNameChars(Uri.UnescapeDataString(compoundLabel.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last())));
                    // For albums the path goes through GetUniqueFolderPath both before and after
                    // GetUniqueName.
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                    downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                    var transferTaskId = await AppDelegate.Database.AddTransferTask(
                        srcPath: string.Empty, 
                        transferType: TransferType.Download, 
                        auto: false, 
                        syncFolderId: -1, 
                        user: userPrefs.UserEmail, 
                        taskName: transferTitle, 
                        remoteFolderId: null, 
                        remoteAlbumId: selectedAlbum.Id, 
                        downloadFolder: downloadFolder);

                    var task = new Func<Task<int>>(() => UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, AppDelegate.RestClient, AppDelegate.Database, AppDelegate.TransfersService, selectedAlbum.Id, transferTaskId, downloadFolder, userPrefs.UserEmail, null));
                    transfersTasks.Add(task);
                }

                // Opening the transfers window and posting an update before downloading lets the
                // new task records show up at once.
                AppDelegate.OpenTransfersWindow();
                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                
                // Delegates run in order, folders first and then albums, each awaited before the
                // next; each returns how many files it added.
                foreach (var transferTask in transfersTasks)
                {
                    // A failing delegate is logged and skipped, so the later ones still run.
                    try
                    {
                        filesAdded += await transferTask();
                    }
                    catch (Exception ex)
                    {
                        AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnOk_Activated", ex);
                    }
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }

                // Only a total of zero over all selections shows the popup; the finally block
                // still clears IsBusy after the return.
                if (filesAdded == 0)
                {
                    SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.no_files_to_download);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnOk_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Lets the user pick one directory for this batch only; nothing here writes the choice
        /// back to the preferences.
        /// </summary>
        private void BtnEdit_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                var openDialog = new NSOpenPanel();

                // Choose Directories
                openDialog.Title = "Choose single directory";
                openDialog.ShowsResizeIndicator = true;
                openDialog.ShowsHiddenFiles = false;
                openDialog.CanChooseFiles = false;
                openDialog.CanCreateDirectories = true;
                openDialog.CanChooseDirectories = true;

                // RunModal returns 1 when the user confirms the panel; cancelling leaves
                // _downloadFolder unchanged.
                if (openDialog.RunModal() == 1)
                {
                    var url = openDialog.Url;

                    if (url != null)
                    {
                        _downloadFolder = url.Path;
                        lblPath.StringValue = _downloadFolder;
                        lblPath.ToolTip = _downloadFolder;
                    }
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ManualDownloadsViewController.BtnEdit_Activated", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
