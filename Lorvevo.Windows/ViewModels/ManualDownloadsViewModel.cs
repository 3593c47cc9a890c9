/*
 * Collects a destination folder and turns the albums and folders chosen on an earlier page into
 * queued download transfers. The caller supplies the source path and the selection through
 * SetSourcePath and SetSelectedAlbums before the download command runs. The starting folder comes
 * from the user's default download preference, loaded asynchronously at construction. On download,
 * each selection gets its own local folder and a database transfer task, then the download jobs
 * run one after another while queue-updated messages refresh the transfers view. A separate
 * message is sent when no files were added at all.
 */
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    class ManualDownloadsViewModel : BaseViewModel
    {
        /// <summary>
        /// Prefix joined directly to each selected item's label to build its remote path.
        /// </summary>
        string _sourcePath;
        /// <summary>
        /// Must be set through SetSelectedAlbums before OnDownload runs, because OnDownload
        /// enumerates it.
        /// </summary>
        List<AlbumColumn> _selectedAlbums;

        string _downloadFolder;

        public Command DownloadCommand { get; private set; }
        public Command CancelCommand { get; private set; }
        public Command EditCommand { get; private set; }

        public string DownloadFolder
        {
            get => _downloadFolder;
            set { SetProperty(ref _downloadFolder, value); }
        }

        public ManualDownloadsViewModel()
        {
            DownloadCommand = new Command(() => OnDownload().SafeFireAndForget());
            EditCommand = new Command(OnEdit);
            CancelCommand = new Command(OnCancel);

            // Not awaited, so DownloadFolder stays null until the preferences load.
            Init().SafeFireAndForget();
        }

        private async Task Init()
        {
            var userPrefs = await App.GetCurrentUserPrefs();
            DownloadFolder = userPrefs.DefaultDownload;
        }

        public void SetSourcePath(string sourcePath)
        {
            _sourcePath = sourcePath;
        }

        public void SetSelectedAlbums(List<AlbumColumn> selectedAlbums)
        {
            _selectedAlbums = selectedAlbums;
        }

        private async Task OnDownload()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // One token shared by every download job created below.
                var ct = new CancellationTokenSource().Token;
                var userPrefs = await App.GetCurrentUserPrefs();
                // Folder paths already assigned in this batch, so two selections with the same
                // label get different folders.
                var uniquePaths = new List<string>();

                // Pops two pages off the navigation stack before the work starts, so the user
                // leaves this flow while the transfers are queued.
                Navigation.GoBack();
                Navigation.GoBack();

                int filesAdded = 0;

                // Jobs are stored as deferred functions. All transfer tasks are recorded and the
                // transfers view is shown before any file download begins.
                List<Func<Task<int>>> transfersTasks = new List<Func<Task<int>>>();

                // Passed to folder jobs as a callback that sends a queue-updated message.
                var updateQueueCallback = new Action(() => { WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage()); });

                foreach (var selectedAlbum in _selectedAlbums)
                {
                    if (selectedAlbum.IsFolder)
                    {
                        string description = DesktopStrings.transfer_folder_folder_prefix + " " + selectedAlbum.Label;

                        var downloadingPath = _sourcePath + selectedAlbum.Label;
                        // Takes the text after the last <-|#|-> marker in source path plus label,
                        // URL-decodes it, replaces characters invalid in file names and places it
                        // under DownloadFolder. For example, a combined path ending in
                        // <-|#|->My%20Trip becomes DownloadFolder\My Trip.
                        var downloadFolder = System.IO.Path.Combine(DownloadFolder, Uri.UnescapeDataString(downloadingPath.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last()).ReplaceInvalidFileNameChars());
                        // Uniqueness is resolved against existing folders, then against names
                        // taken earlier in this batch, then against existing folders again in case
                        // the second step changed the name.
                        downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                        downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                        downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                        // A folder selection puts its id in the first id argument and null in the
                        // second; the album branch below does the reverse and uses the same
                        // transfer type.
                        int transferTaskId = await App.Database.AddTransferTask("", TransferType.DOWNLOAD_MULTIPLE_FOLDER, false, -1, userPrefs.UserEmail, description, selectedAlbum.Id, null, downloadFolder);

                        // The closure captures this iteration's selectedAlbum, transferTaskId and
                        // downloadFolder. Each job returns a count that is added to filesAdded.
                        Func<Task<int>> task = () => { return UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder(ct, App.AppSettings, App.RestClient, App.Database, App.TransfersService, selectedAlbum.Id, transferTaskId, downloadFolder, userPrefs.UserEmail, updateQueueCallback); };
                        transfersTasks.Add(task);
                    }
                    else
                    {
                        string description = DesktopStrings.transfer_album_album_prefix + " " + selectedAlbum.Label;

                        var downloadingPath = _sourcePath + selectedAlbum.Label;
                        var downloadFolder = System.IO.Path.Combine(DownloadFolder, Uri.UnescapeDataString(downloadingPath.Split(new string[] { "<-|#|->" }, StringSplitOptions.None).Last()).ReplaceInvalidFileNameChars());
                        downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);
                        downloadFolder = UtilsDesktop.GetUniqueName(uniquePaths, downloadFolder);
                        downloadFolder = UtilsDesktop.GetUniqueFolderPath(downloadFolder);

                        int transferTaskId = await App.Database.AddTransferTask("", TransferType.DOWNLOAD_MULTIPLE_FOLDER, false, -1, userPrefs.UserEmail, description, null, selectedAlbum.Id, downloadFolder);

                        Func<Task<int>> task = () => { return UtilsDesktop.CreateTaskToDownloadAlbumFiles(ct, App.RestClient, App.Database, App.TransfersService, selectedAlbum.Id, transferTaskId, downloadFolder, userPrefs.UserEmail); };
                        transfersTasks.Add(task);
                    }
                }

                // Null-conditional: if no notification-icon view model exists, the transfers view
                // is not opened here.
                NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);

                WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());

                // Each job is awaited before the next starts, and a queue refresh is sent after
                // each one.
                foreach (var task in transfersTasks)
                {
                    filesAdded += await task();
                    WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
                }

                // Zero covers both an empty selection and jobs that all reported no files.
                if(filesAdded == 0)
                {
                    WeakReferenceMessenger.Default.Send(new NoFilesFoundToDownloadMessage());
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualDownloadsViewModel.OnDownload", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// async void, so the command cannot observe failures; exceptions are caught and logged
        /// here.
        /// </summary>
        private async void OnEdit()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // The database lock is held while the modal dialog is open and is released in
                // finally together with the busy flag.
                await App.Database.Lock();

                var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.ShowNewFolderButton = true;
                folderBrowserDialog.ShowDialog();

                // An empty SelectedPath leaves DownloadFolder unchanged.
                if (!string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                {
                    var selectedPath = folderBrowserDialog.SelectedPath;
                    if (!Directory.Exists(selectedPath))
                    {
                        // If the returned path does not exist, the most recently written
                        // subdirectory of its parent is used instead. First throws when the parent
                        // has no subdirectories, and the catch block then logs the exception.
                        selectedPath = new DirectoryInfo(selectedPath).Parent.GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).First().FullName;
                    }

                    DownloadFolder = selectedPath;
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualDownloadsViewModel.OnEdit", ex);
            }
            finally
            {
                App.Database.Unlock();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Does nothing while another command of this view model is busy, for example while
        /// OnEdit's dialog is open.
        /// </summary>
        private void OnCancel()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                Navigation.GoBack();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualDownloadsViewModel.OnCancel", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
