/*
 * Lets the user pick local files or a folder, or accepts upload requests passed in from outside,
 * and queues the media files among them for upload to a remote destination the user picks. Every
 * entry point ends in one of two ChooseDestination overloads. Plain file paths go to an album
 * picker. Folder contents are first expanded into FileToTransfer records by
 * CreateTransfersForFolder and then go to a folder picker. The picker's callback creates one
 * transfer task, stores a record with an MD5 checksum for each file, closes the settings window
 * and announces the queue change; when nothing matches ImageExtensions the no-images popup is
 * raised instead.
 */
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Pages;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    internal class ManualModeViewModel : BaseViewModel
    {
        /// <summary>
        /// Lower-case extensions with the leading dot, compared against lower-cased
        /// Path.GetExtension or FileInfo.Extension values, so "photo.JPG" matches ".jpg" and a file
        /// with no extension never matches. Video, raw and document formats are included, so an
        /// "image" here is any file this screen will upload.
        /// </summary>
        public static readonly List<string> ImageExtensions = new List<string>() { ".jpg", ".jpeg", ".png", ".gif", ".tiff", ".tif", ".pdf", ".psd", ".eps", ".ai", ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".raw", ".tif", ".raf", ".crw", ".cr2", ".k25", ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos", ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3gp", ".mts", ".m2ts", ".flv", ".3fr", ".heic", ".cr3" };

        public Command SelectFilesCommand { get; private set; }
        public Command SelectFolderCommand { get; private set; }
        public Command CancelCommand { get; private set; }

        public Command NoImagesPopupCommand { get; private set; }

        private List<ExplorerUploadRequests> _requests;
        /// <summary>
        /// Set once SetUploadRequests receives a non-empty list and not cleared in this class. It
        /// makes OnCancel close the settings window instead of going back, and it is forwarded to
        /// the album picker in the file-path flow.
        /// </summary>
        private bool _dontGoBack;

        private bool _showingPopupNoImages;
        public bool ShowingPopupNoImages
        {
            get { return _showingPopupNoImages; }
            set
            {
                SetProperty(ref _showingPopupNoImages, value);
            }
        }

        public ManualModeViewModel()
        {
            SelectFilesCommand = new Command(OnSelectFiles);
            CancelCommand = new Command(OnCancel);
            SelectFolderCommand = new Command(OnSelectFolder);
            NoImagesPopupCommand = new Command(OnClosePopup);
        }

        private void OnClosePopup()
        {
            ShowingPopupNoImages = false;
        }

        /// <summary>
        /// File requests take precedence: if any entry is not a folder, only the file paths go on
        /// and the folder entries are ignored. Folders are expanded only when the list has no file
        /// entries. Paths are de-duplicated with GroupBy, so [a.jpg, a.jpg, D (folder)] yields just
        /// ["a.jpg"]. A null or empty list changes nothing except _requests.
        /// </summary>
        public void SetUploadRequests(List<ExplorerUploadRequests> requests)
        {
            _requests = requests;

            if (_requests != null && _requests.Count > 0)
            {
                _dontGoBack = true;

                var fileUploads = _requests.Where(w => w.IsFolder == false).GroupBy(g => g.Path).Select(grp => grp.First().Path).ToList();
                if (fileUploads != null && fileUploads.Count > 0)
                {
                    ChooseDestination(fileUploads);
                }
                else
                {
                    var folderUploads = _requests.Where(w => w.IsFolder == true).GroupBy(g => g.Path).Select(grp => grp.First().Path).ToList();
                    if (folderUploads != null && folderUploads.Count > 0)
                    {
                        List<FileToTransfer> transfers = new List<FileToTransfer>();
                        foreach (var folderUpload in folderUploads)
                        {
                            DirectoryInfo di = new DirectoryInfo(folderUpload);
                            // Each folder is walked into the same list with its own name as the
                            // root of its relative paths, so several folders lead to a single
                            // destination choice and one transfer task.
                            CreateTransfersForFolder(di, di.Name, transfers);
                        }
                        ChooseDestination(transfers);
                    }
                }
            }
        }

        /// <summary>
        /// IsBusy blocks re-entry from repeated clicks. Navigation goes back only when no outside
        /// requests were set and the frame has history; in every other case the whole settings
        /// window is closed and its instance cleared.
        /// </summary>
        private void OnCancel()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                if (!_dontGoBack && Navigation.CanGoBack)
                {
                    Navigation.GoBack();
                }
                else
                {
                    SettingsWindow.Instance.Close();
                    SettingsWindow.ClearInstance();
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("ManualModeViewModel.OnCancel", e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// An async void command handler. The database lock is awaited before the dialog opens and
        /// released in finally, whether the user picks files, cancels, or an exception is logged.
        /// Selected paths are passed on unfiltered, because ChooseDestination does the extension
        /// filtering.
        /// </summary>
        private async void OnSelectFiles()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await App.Database.Lock();

                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Multiselect = true;
                var result = fileDialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    var files = fileDialog.FileNames;
                    if (files != null)
                    {
                        var list = files.ToList();

                        App.Analytics.LogEvent("ManualSelectFiles");

                        ChooseDestination(list);
                    }
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("ManualModeViewModel.OnSelectFiles", e);
            }
            finally
            {
                App.Database.Unlock();

                IsBusy = false;
            }
        }

        /// <summary>
        /// Uses the same lock and busy pattern as OnSelectFiles, with a single-folder picker. The
        /// folder is expanded recursively before the destination is chosen, and its name becomes
        /// the first segment of every relative path.
        /// </summary>
        private async void OnSelectFolder()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await App.Database.Lock();

                CommonOpenFileDialog fileDialog = new CommonOpenFileDialog();
                fileDialog.IsFolderPicker = true;
                fileDialog.Multiselect = false;
                var result = fileDialog.ShowDialog();
                if (result == CommonFileDialogResult.Ok)
                {
                    var folder = fileDialog.FileName;
                    if (folder != null)
                    {
                        DirectoryInfo di = new DirectoryInfo(folder);
                        List<FileToTransfer> transfers = new List<FileToTransfer>();
                        CreateTransfersForFolder(di, di.Name, transfers);

                        App.Analytics.LogEvent("ManualSelectFolder");

                        ChooseDestination(transfers);
                    }
                }
            }
            catch (Exception e)
            {
                App.Analytics.LogException("ManualModeViewModel.OnSelectFolder", e);
            }
            finally
            {
                App.Database.Unlock();

                IsBusy = false;
            }
        }

        /// <summary>
        /// Collects the full path of every file under di, depth first. Each folder's files come
        /// before those of its subfolders, and no extension filter is applied. A directory that
        /// does not exist adds nothing.
        /// </summary>
        private void GetAllFolderFiles(DirectoryInfo di, List<string> files)
        {
            if (di.Exists == true)
            {
                files.AddRange(di.GetFiles().Select(x => x.FullName).ToList());
                var dirs = di.GetDirectories();
                if (dirs != null && dirs.Count() > 0)
                {
                    foreach (DirectoryInfo di2 in dirs)
                    {
                        GetAllFolderFiles(di2, files);
                    }
                }
            }
        }

        private void ChooseDestination(List<string> files)
        {
            // imgFiles is a deferred query, evaluated here for Count() and again when the callback
            // enumerates it. Null entries are skipped, and a null list leaves imgFiles null, which
            // raises the popup.
            var imgFiles = files?.Where(x => x != null && ImageExtensions.Contains(Path.GetExtension(x).ToLowerInvariant()));

            if (imgFiles == null || imgFiles.Count() == 0)
            {
                ShowingPopupNoImages = true;
                return;
            }

            AlbumSelectionPage page = new AlbumSelectionPage();
            AlbumSelectionViewModel viewModel = (AlbumSelectionViewModel)page.DataContext;
            viewModel.SetStartingFolder(null).SafeFireAndForget();
            viewModel.SetNavigation(Navigation);

            if (_dontGoBack)
                viewModel.SetDontGoBack();

            viewModel.SetShowTitleBar(DesktopStrings.album_selection_select_destination);
            // Runs once the user picks a destination. It closes the settings window first, then
            // creates one uploading transfer task for the current user and stores a FileToTransfer
            // for each image. Each record targets the album through selection[0].Id and has no
            // remote folder path, so selection must hold at least one item here.
            viewModel.SetSelectedCallback(async (destinationPath, selection) => {
                SettingsWindow.Instance.Close();
                SettingsWindow.ClearInstance();

                destinationPath = destinationPath + selection[0].Label;

                var userPrefs = await App.GetCurrentUserPrefs();

                int transferTaskId = await App.Database.AddTransferTask(string.Empty, TransferType.Uploading, false, -1, userPrefs.UserEmail);

                foreach (var file in imgFiles)
                {
                    // Each file is opened and checksummed in its own try. A file that cannot be
                    // read is logged and skipped, and the remaining files are still queued.
                    try
                    {
                        FileInfo f = new FileInfo(file);
                        FileStream fileStream = f.OpenRead();
                        string fileChecksum = Lorvevo.Utils.GetMd5Checksum(fileStream);
                        fileStream.Close();

                        var transfer = new FileToTransfer
                        {
                            TransferTaskId = transferTaskId,
                            FileToSyncId = -1,
                            FolderToSyncId = -1,
                            User = userPrefs.UserEmail,
                            FileName = f.Name,
                            Checksum = fileChecksum,
                            LocalFolderPath = f.Directory.FullName,
                            RemoteFolderPath = null,
                            RemoteAlbumName = null,
                            RemoteAlbumId = selection[0].Id,
                            RemoteFileId = null,
                            DatabasePath = null,
                            CreatedDate = DateTime.UtcNow
                        };

                        await App.Database.AddFileToTransfer(transfer);
                    }
                    catch (Exception ex)
                    {
                        App.Analytics.LogException("ManualModeViewModel.ChooseDestination", ex);
                    }
                }

                // Once every record is stored, the transfers view is opened if a tray icon
                // instance exists, and TransfersQueueUpdatedMessage tells listeners that the queue
                // has changed.
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });

            Navigation.Navigate(page);
        }

        /// <summary>
        /// Adds a FileToTransfer for each image in di and then recurses into its subfolders.
        /// folderRelativePath grows by "&lt;-|#|-&gt;" plus the subfolder name at each level. For
        /// example, choosing Trip that holds Trip/a.jpg and Trip/Day1/b.jpg gives a.jpg the path
        /// "Trip" and album "Trip", and gives b.jpg the path "Trip&lt;-|#|-&gt;Day1" and album
        /// "Day1". Folders without images add nothing but are still descended. Task id, user and
        /// checksum stay unset until the destination callback fills them in.
        /// </summary>
        private void CreateTransfersForFolder(DirectoryInfo di, string folderRelativePath, List<FileToTransfer> transfers)
        {
            if (di.Exists == true)
            {
                var imgFiles = di.GetFiles().Where(x => ImageExtensions.Contains(x.Extension.ToLowerInvariant()));
                foreach (var imgFile in imgFiles)
                {
                    var transfer = new FileToTransfer
                    {
                        FileToSyncId = -1,
                        FolderToSyncId = -1,
                        FileName = imgFile.Name,
                        LocalFolderPath = di.FullName,
                        RemoteFolderPath = folderRelativePath,
                        RemoteAlbumName = di.Name,
                        RemoteAlbumId = null,
                        RemoteFileId = null,
                        DatabasePath = null,
                        CreatedDate = DateTime.UtcNow
                    };

                    transfers.Add(transfer);
                }

                var dirs = di.GetDirectories();
                if (dirs != null && dirs.Count() > 0)
                {
                    foreach (DirectoryInfo di2 in dirs)
                    {
                        CreateTransfersForFolder(di2, folderRelativePath + "<-|#|->" + di2.Name, transfers);
                    }
                }
            }
        }

        /// <summary>
        /// This is the folder-flow counterpart. An empty list raises the no-images popup; otherwise
        /// a picker limited to folders, with folder selection enabled, is shown.
        /// </summary>
        private void ChooseDestination(List<FileToTransfer> transfers)
        {
            if (transfers.Count() == 0)
            {
                ShowingPopupNoImages = true;
                return;
            }

            var page = new AlbumSelectionPage();
            AlbumSelectionViewModel viewModel = (AlbumSelectionViewModel)page.DataContext;
            viewModel.SetNavigation(Navigation);
            viewModel.SetShowTitleBar(DesktopStrings.album_selection_select_destination);
            viewModel.SetOnlyFolders();
            viewModel.EnableFolderSelection();
            viewModel.SetStartingFolder(null).SafeFireAndForget();
            // The chosen folder's label, when present, is appended to destinationPath, and that
            // result prefixes each record's relative path. For example, destinationPath "P", label
            // "L" and relative path "Trip<-|#|->Day1" give "PL<-|#|->Trip<-|#|->Day1". A checksum
            // failure is logged, but the record is still stored without a checksum. Unlike the
            // file flow, the window closes only after every record has been added.
            viewModel.SetSelectedCallback(async (destinationPath, selection) => {
                var userPrefs = await App.GetCurrentUserPrefs();

                int transferTaskId = await App.Database.AddTransferTask(string.Empty, TransferType.Uploading, false, -1, userPrefs.UserEmail);

                if (selection != null && selection.Count > 0)
                    destinationPath = destinationPath + selection[0].Label;

                foreach (var t in transfers)
                {
                    try
                    {
                        FileInfo f = new FileInfo(Path.Combine(t.LocalFolderPath, t.FileName));
                        FileStream fileStream = f.OpenRead();
                        string fileChecksum = Lorvevo.Utils.GetMd5Checksum(fileStream);
                        t.Checksum = fileChecksum;
                        fileStream.Close();
                    }
                    catch (Exception ex)
                    {
                        App.Analytics.LogException("ManualModeViewModel.ChooseDestination", ex);
                    }

                    t.TransferTaskId = transferTaskId;
                    t.User = userPrefs.UserEmail;
                    t.RemoteFolderPath = destinationPath + "<-|#|->" + t.RemoteFolderPath;

                    await App.Database.AddFileToTransfer(t);
                }

                SettingsWindow.Instance.Close();
                SettingsWindow.ClearInstance();

                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
            });
            Navigation.Navigate(page);
        }
    }
}
