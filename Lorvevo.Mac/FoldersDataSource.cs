/*
 * Supplies the rows of a macOS collection view that lists backup folders, one row for each entry
 * in the list given to the data source. Each row builds its own controls in LoadView and raises
 * open, edit, remove and sync-toggle events, which the data source raises again to its owner. A
 * row's status icon is worked out on a background task. The task walks up from the folder to find
 * a local sync database, reads the folder's record and maps its transfer status to an image. The
 * data source keeps every row it creates, so it can refresh all status icons later and detach
 * handlers in UnHookEvents.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using CoreGraphics;
using AppKit;
using Foundation;
using System.IO;

using Lorvevo.Database;
using Lorvevo.Models.Database;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
    public class FoldersDataSource : NSCollectionViewDataSource
    {

        #region Enums / Properties / Variables
        /// <summary>
        /// Every row returned by GetItem is added here, replacing an earlier row for the same
        /// folder, and stays until UnHookEvents clears the list; UpdateFolderStatus walks it.
        /// </summary>
        List<SyncFolderRow> createdItems = new List<SyncFolderRow>();

        /// <summary>
        /// Held by reference, so the item count follows later changes the caller makes to the same
        /// list.
        /// </summary>
        List<SyncFolder> _syncFolders;

        public event EventHandler<SyncFolder> CheckedChanged;
        public event EventHandler<SyncFolder> RemoveFolder;
        public event EventHandler<SyncFolder> OpenFolder;
        public event EventHandler<SyncFolder> EditFolder;
        /// <summary>
        /// Detaches the row's handlers on its own controls and this source's handlers on the row,
        /// then forgets the rows, so none of them can call back into this source.
        /// </summary>
        public void UnHookEvents()
        {
            foreach (var item in createdItems)
            {
                item.UnHookEvents();
                item.RemoveFolder -= Row_RemoveFolder;
                item.CheckedChanged -= Row_CheckedChanged;
                item.EditFolder -= Row_EditFolder;
                item.OpenFolder -= Row_OpenFolder;
            }
            createdItems.Clear();
        }
        #endregion

        #region Constructor
        public FoldersDataSource(List<SyncFolder> syncFolders)
        {
            _syncFolders = syncFolders;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Starts a status refresh on every created row without awaiting any of them, so the
        /// refreshes overlap and this method returns at once.
        /// </summary>
        public void UpdateFolderStatus()
        {
            if (createdItems != null && createdItems.Count > 0)
            {
                foreach (SyncFolderRow sfr in createdItems)
                {
                    sfr.UpdateStatus().SafeFireAndForget();
                }
            }
        }

        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            // A null list gives an empty view instead of an exception.
            return this._syncFolders != null ? this._syncFolders.Count : 0;
        }

        public override nint GetNumberOfSections(NSCollectionView collectionView)
        {
            return 1;
        }

        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            // A new row is built on every call instead of being reused. The collection view's
            // current width is passed in so the close button and separator can stretch to it. The
            // index must lie within the folder list.
            var syncFolder = _syncFolders[(int)indexPath.Item];

            // A row built earlier for the same folder has been discarded by the view, so it is
            // detached and forgotten before its replacement is recorded.
            foreach (var oldItem in createdItems.FindAll(x => x.SyncFolder == syncFolder))
            {
                oldItem.UnHookEvents();
                oldItem.RemoveFolder -= Row_RemoveFolder;
                oldItem.CheckedChanged -= Row_CheckedChanged;
                oldItem.EditFolder -= Row_EditFolder;
                oldItem.OpenFolder -= Row_OpenFolder;
                createdItems.Remove(oldItem);
            }

            var item = new SyncFolderRow(syncFolder, collectionView.Bounds.Width);

            item.RemoveFolder += Row_RemoveFolder;
            item.CheckedChanged += Row_CheckedChanged;
            item.EditFolder += Row_EditFolder;
            item.OpenFolder += Row_OpenFolder;

            // Recorded so that later status refreshes and UnHookEvents reach this row.
            createdItems.Add(item);

            return item;
        }
        void Row_OpenFolder(object sender, SyncFolder sf)
        {
            OpenFolder?.Invoke(this, sf);
        }
        void Row_EditFolder(object sender, SyncFolder sf)
        {
            EditFolder?.Invoke(this, sf);
        }

        void Row_CheckedChanged(object sender, SyncFolder sf)
        {
            CheckedChanged?.Invoke(this, sf);
        }

        /// <summary>
        /// Unlike the other relays, this one passes the originating row as sender instead of the
        /// data source.
        /// </summary>
        void Row_RemoveFolder(object sender, SyncFolder sf)
        {
            RemoveFolder?.Invoke(sender, sf);
        }
        #endregion
    }

    public class SyncFolderRow : NSCollectionViewItem
    {
        #region Enums / Properties / Variables

        public event EventHandler<SyncFolder> CheckedChanged;
        public event EventHandler<SyncFolder> RemoveFolder;
        public event EventHandler<SyncFolder> OpenFolder;
        public event EventHandler<SyncFolder> EditFolder;

        /// <summary>
        /// Only detaches the row's handlers on its own controls; handlers on this row's events are
        /// removed by the data source. It relies on LoadView having run, since the control fields
        /// are null before that.
        /// </summary>
        public void UnHookEvents()
        {
            _cbChecked.CheckedChanged -= _cbChecked_CheckedChanged;
            _bbOpen.Activated -= _bbOpen_Activated;
            _bbEdit.Activated -= _bbEdit_Activated;
            _btnClose.Activated -= BtnClose_Activated;
        }

        NSImageView _ivStatus;
        NSImageView _ivWarning;
        CheckBoxButton _cbChecked;
        BorderedButton _bbOpen;
        BorderedButton _bbEdit;
        ImageButton _btnClose;

        SyncFolder _syncFolder;

        public SyncFolder SyncFolder { get => _syncFolder; }

        /// <summary>
        /// Width given at construction; it sets the view width, the position of the right-edge
        /// close button and the separator length.
        /// </summary>
        nfloat _width;
        #endregion

        #region Constructor
        public SyncFolderRow(SyncFolder syncFolder, nfloat width)
        {
            _syncFolder = syncFolder;
            _width = width;
        }
        #endregion

        #region Methods
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        /// <summary>
        /// Controls sit at fixed x positions: checkbox at 0, name from 32 to 252, status or warning
        /// icon at 258, open button at 282, destination from 350 to 590, edit at 600, and close 20
        /// points from the right edge. Because this method is async void, the status icon is added
        /// only when the background lookup finishes, after LoadView has already returned.
        /// </summary>
        public async override void LoadView()
        {
            View = new NSView(new CGRect(0, 0, _width, 30));

            _cbChecked = new CheckBoxButton(new CGRect(0, 1.5f, 27, 27));
            _cbChecked.Checked = _syncFolder.SyncOn;
            _cbChecked.CheckedChanged += _cbChecked_CheckedChanged;
            _cbChecked.Enabled = !_syncFolder.SourceNotFound; // do not allow sync on for unfound folder
            View.AddSubview(_cbChecked);

            var textFieldFolderName = new NSTextField();
            textFieldFolderName.DrawsBackground = false;
            textFieldFolderName.StringValue = _syncFolder.Name;
            textFieldFolderName.ToolTip = _syncFolder.LocalId;
            textFieldFolderName.Editable = false;
            textFieldFolderName.Selectable = false;
            textFieldFolderName.Bezeled = false;
            textFieldFolderName.Font = NSFont.FromFontName("BeVietnam-Regular", 15);
            textFieldFolderName.TextColor = _syncFolder.SourceNotFound ? LorvevoColors.ErrorColor : LorvevoColors.GrayTextColor;
            // Height comes from the field's fitting size for its font. The width is fixed at 220
            // with tail truncation, so a long name ends in an ellipsis while the tooltip holds the
            // full local path.
            textFieldFolderName.Frame = new CGRect(32, 5, 220, textFieldFolderName.FittingSize.Height);
            textFieldFolderName.LineBreakMode = NSLineBreakMode.TruncatingTail;
            View.AddSubview(textFieldFolderName);

            _bbOpen = new BorderedButton(new CGRect(282, 5, 58, 20));
            _bbOpen.Activated += _bbOpen_Activated;
            _bbOpen.SetText(DesktopStrings.desktop_preferences_open);
            _bbOpen.Enabled = !_syncFolder.SourceNotFound; // do not allow folder opening for unfound folder
            View.AddSubview(_bbOpen);

            // A null destination leaves the field blank, and an empty one shows "/" as the root.
            // Otherwise each stored separator token becomes "/", so "Photos<-|#|->Trips" shows as
            // "Photos/Trips".
            string displayDest = string.Empty;
            if (_syncFolder?.Destination != null)
            {
                displayDest = _syncFolder.Destination.Equals(String.Empty)
                    ? "/"
                    : _syncFolder.Destination.Replace("<-|#|->", "/");
            }

            var textFieldDestination = new NSTextField();
            textFieldDestination.DrawsBackground = false;
            textFieldDestination.StringValue = displayDest;
            textFieldDestination.ToolTip = displayDest;
            textFieldDestination.Editable = false;
            textFieldDestination.Selectable = false;
            textFieldDestination.Bezeled = false;
            textFieldDestination.Font = NSFont.FromFontName("BeVietnam-Regular", 15);
            textFieldDestination.TextColor = LorvevoColors.GrayTextColor;
            textFieldDestination.Frame = new CGRect(350, 5, 240, textFieldDestination.FittingSize.Height);
            textFieldDestination.LineBreakMode = NSLineBreakMode.TruncatingTail;
            View.AddSubview(textFieldDestination);

            _bbEdit = new BorderedButton(new CGRect(600, 5, 58, 20));
            _bbEdit.Activated += _bbEdit_Activated;
            _bbEdit.SetText(DesktopStrings.desktop_preferences_edit);
            View.AddSubview(_bbEdit);

            _btnClose = new ImageButton(new CGRect(_width - 20, 5, 20, 20), 4);
            _btnClose.SetImage("close");
            _btnClose.Activated += BtnClose_Activated;
            View.AddSubview(_btnClose);

            // A one-point, non-editable field filled with the line color acts as a separator along
            // the row's bottom edge, inset 4 points from the left.
            var line = new NSTextField();
            line.DrawsBackground = true;
            line.StringValue = string.Empty;
            line.Editable = false;
            line.Selectable = false;
            line.Bezeled = false;
            line.BackgroundColor = LorvevoColors.GrayLineColor;
            line.Frame = new CGRect(4, 0, _width - 4, 1);
            View.AddSubview(line);

            // The warning shares its slot with the status icon. It is created for every row and
            // hidden below when the folder was found.
            _ivWarning = new NSImageView(new CoreGraphics.CGRect(258, 7.5, 16, 15));
            _ivWarning.Image = NSImage.ImageNamed("warning");
            _ivWarning.ToolTip = DesktopStrings.desktop_preferences_missing_folder;
            View.AddSubview(_ivWarning);

            // For a missing folder no status view is made, so _ivStatus stays null and
            // UpdateStatus skips that row.
            if (!_syncFolder.SourceNotFound)
            {
                _ivWarning.Hidden = true;

                var image = await GetFolderStatusImage(_syncFolder);

                _ivStatus = new NSImageView(new CoreGraphics.CGRect(258, 7, 16, 16));
                _ivStatus.Image = image;
                View.AddSubview(_ivStatus);
            }
        }

        /// <summary>
        /// Does nothing until LoadView has created the status icon. It also checks the directory
        /// again, so the warning appears if the folder has since vanished, while the checkbox and
        /// open button keep the state set at load.
        /// </summary>
        public async Task UpdateStatus()
        {
            if (_ivStatus != null && _syncFolder != null)
            {
                _ivStatus.Image = await GetFolderStatusImage(_syncFolder);
                DirectoryInfo di = new DirectoryInfo(_syncFolder.LocalId);
                _ivWarning.Hidden = di.Exists;
            }
        }

        /// <summary>
        /// Returns the error icon when the folder is read-only or its files can't be listed. It
        /// returns null, meaning no icon, when the folder is missing, has no sync database above
        /// it, is hidden, or has no database record, and when no user email is set. Any exception
        /// inside is logged here and also yields null.
        /// </summary>
        public async Task<NSImage> GetFolderStatusImage(SyncFolder syncFolder)
        {
            try
            {
                // Runs on a thread-pool task, so the directory checks and database reads happen
                // off the calling thread.
                return await Task.Run(async () =>
                {
                    DirectoryInfo dir = new DirectoryInfo(syncFolder.LocalId);
                    if (dir != null && dir.Exists)
                    {
                        if (dir.Attributes.HasFlag(FileAttributes.ReadOnly))
                        {
                            return NSImage.ImageNamed("folder_status_error");
                        }

                        try
                        {
                            // Listing the files only probes access; the result is discarded.
                            dir.GetFiles();
                        }
                        catch (Exception)
                        {
                            return NSImage.ImageNamed("folder_status_error");
                        }

                        // Finds the nearest sync database at this folder or above it; an empty
                        // result means the folder isn't inside a synced tree.
                        var sdbPath = GetSyncDatabasePath(dir);
                        if (String.IsNullOrEmpty(sdbPath) == true)
                        {
                            return null;
                        }

                        if (new DirectoryInfo(syncFolder.LocalId).Attributes.HasFlag(FileAttributes.Hidden) == true)
                        {
                            return null;
                        }


                        var prefs = await AppDelegate.GetCurrentUserPrefs();
                        if (String.IsNullOrEmpty(prefs?.UserEmail) == true)
                        {
                            return null;
                        }

                        // A new database handle is opened on each call and closed on every path
                        // below.
                        SyncDatabase sdb = new SyncDatabase(sdbPath);

                        Exception exception = null;
                        NSImage nsi = null;
                        try
                        {
                            // The record is looked up by the folder's local path, its name and the
                            // user's email together.
                            var folderToSync = await sdb.GetFolderToSyncFromPath(syncFolder.LocalId, syncFolder.Name, prefs.UserEmail);
                            if(folderToSync == null)
                            {
                                // Closes the database before the early return; setting sdb to null
                                // keeps the finally block from closing it a second time.
                                await sdb?.Close();
                                sdb = null;
                                return  null;
                            }
                            FileToSyncStatus status = (FileToSyncStatus)folderToSync.Status;

                            string imageName = string.Empty;
                            // Upload and download share the transfer icon, and any status value
                            // not listed gets the error icon.
                            switch (status)
                            {
                                case FileToSyncStatus.Downloading:
                                case FileToSyncStatus.Uploading:
                                    imageName = "folder_status_transfer";
                                    break;
                                case FileToSyncStatus.Error:
                                    imageName = "folder_status_error";
                                    break;
                                case FileToSyncStatus.NotSynched:
                                    imageName = "folder_status_not_sync";
                                    break;
                                case FileToSyncStatus.Synched:
                                    imageName = "folder_status_ok";
                                    break;
                                default:
                                    imageName = "folder_status_error";
                                    break;
                            }

                            nsi = NSImage.ImageNamed(imageName);
                        }
                        catch (Exception ex)
                        {
                            // The exception is held so that the database close in finally runs
                            // before it propagates.
                            exception = ex;
                        }
                        finally
                        {
                            if (sdb != null)
                                await sdb.Close();
                        }

                        if (exception != null)
                            ExceptionDispatchInfo.Capture(exception).Throw();

                        return nsi;
                    }


                    return null;
                });
            }
            catch (Exception exc)
            {
                AppDelegate.Analytics.LogException("BackupPrefsVC.GetFolderStatusImage", exc);
                return null;
            }
        }

        /// <summary>
        /// Looks for the database file at a fixed relative path under dir, then repeats on each
        /// parent up to the root and returns the first match, or null. For /a/b/c it tries c, then
        /// b, then a, then /.
        /// </summary>
        string GetSyncDatabasePath(DirectoryInfo dir)
        {
            string sdbPath = System.IO.Path.Combine(dir.FullName, ".lorvevo", "lorvevo_transfer", "syncDB.db3");
            if (File.Exists(sdbPath) == true)
            {
                return sdbPath;
            }

            if (dir.Parent != null)
            {
                return GetSyncDatabasePath(dir.Parent);
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region NSEvents
        void _cbChecked_CheckedChanged(object sender, bool check)
        {
            // Changes the shared SyncFolder object in place before raising the event, so listeners
            // read the new value from the folder they receive.
            _syncFolder.SyncOn = check;
            CheckedChanged?.Invoke(this, _syncFolder);
        }

        void _bbEdit_Activated(object sender, EventArgs e)
        {
            EditFolder?.Invoke(this, _syncFolder);
        }

        void _bbOpen_Activated(object sender, EventArgs e)
        {
            OpenFolder?.Invoke(this, _syncFolder);
        }

        void BtnClose_Activated(object sender, EventArgs e)
        {
            RemoveFolder?.Invoke(this, _syncFolder);
        }
        #endregion
    }
}
