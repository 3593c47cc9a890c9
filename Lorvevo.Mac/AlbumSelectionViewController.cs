/*
 * Runs a modal picker over the server's folder tree. In it the user opens folders, creates albums
 * or folders, selects albums (and folders, when enabled) and confirms a destination. A list of
 * NavigationFolder entries, starting with a root entry that has an empty Id, holds the navigation
 * state. Nav-bar clicks, double clicks and folder creation push or pop that list, then
 * UpdateNavBar resizes the layout and ReloadData fetches the level's folders and albums for the
 * collection view's data source. OK encodes the list's labels into a separator-joined path that
 * SetStartingFolder can parse back.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvevo.Mac
{
    /// <summary>
    /// AlbumSelectionViewController is a specialized BaseViewController to select destination albums or folders.
    /// In addition to navigate folders, you can create new ones using the add cells that appear first in the view.
    /// The OK action fills a StringBuilder with the labels of the current folder path, separated by <-|#|->, and passes it with the selected albums and folders to the selected callback.
    /// </summary>
    [Register("AlbumSelectionViewController")]
    public class AlbumSelectionViewController : BaseViewController
    {
        /// <summary>
        /// Passed both to the header registration in ViewDidLoad and to the data source, so the
        /// header lookup and registration share one identifier.
        /// </summary>
        private const string HEADER_CELL_ID = "albumFoldersHeader";
        /// <summary>
        /// Full height of the scroll view. UpdateNavBar subtracts the nav bar height from it, so a
        /// 40-point bar leaves 340.
        /// </summary>
        private const float SCROLL_COLVIEW_MAX_HEIGHT = 380;
        /// <summary>
        /// When true, albums are neither fetched nor listed, and OK counts as having a selection
        /// even when nothing is picked.
        /// </summary>
        private bool _onlyFolders = false;
        /// <summary>
        /// When false, album and folder clicks keep at most one selected item in each list.
        /// </summary>
        private bool _multiSelection = false;
        /// <summary>
        /// Gates single-click selection of folders. Without it, a plain folder click does nothing,
        /// and only the add cell reacts.
        /// </summary>
        private bool _canSelectFolders = false;
        private bool _hasSelection = false;
        /// <summary>
        /// Read by BtnOk_Activated: when set, OK invokes the callback but does not raise Closed.
        /// </summary>
        private bool _dontCloseOnOk;
        /// <summary>
        /// Navigation path from the root entry at index 0 to the folder on screen, which is the
        /// last entry. The pop loops stop above index 0.
        /// </summary>
        private List<NavigationFolder> _folderStack;
        private NavigationFolder _currentFolder;

        /// <summary>
        /// Created in ViewDidLoad, so it is null before the view loads. Members that can run
        /// earlier reach it through ?..
        /// </summary>
        private AlbumsFoldersDataSource _albumsFoldersDataSource;

        /// <summary>
        /// Holds the same column objects whose IsSelected flags the click handlers toggle.
        /// ReloadData clears both the flags and these lists.
        /// </summary>
        private List<AlbumColumn> _selectedAlbums = new List<AlbumColumn>();

        private List<FolderColumn> _selectedFolders = new List<FolderColumn>();
        /// <summary>
        /// Set while ReloadData fetches without cache, and reset in its finally block.
        /// </summary>
        public bool IsRefreshing { get; set; }
        public bool HasSelection
        {
            get => _hasSelection;
            // Setting it also enables or disables OK. Before the outlet is connected only the
            // field changes, and ViewDidLoad sets the button from _onlyFolders instead.
            set
            {
                _hasSelection = value;
                if (btnOk != null) btnOk.IsDisabled = !HasSelection;
            }
        }
     
        private NavigationFolder CurrentFolder
        {
            get => _currentFolder;
            // Assigning pushes the folder's stored rows into the data source and reloads the
            // collection view. ReloadData assigns null before an uncached fetch, which empties the
            // view until fresh rows arrive.
            set
            {
                _currentFolder = value;
                _albumsFoldersDataSource?.SetData(_currentFolder);
                _albumsFoldersDataSource?.UnHookEvents();
                colViewAlbumsFolders?.ReloadData();
            }
        }

        /// <summary>
        /// Raised with null args by Cancel, and by OK unless DontCloseOnOk was called. Dismissal is
        /// left to whoever handles the event.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Callback invoked by the OK action with the destination path and the selected albums and folders.
        /// </summary>
        private Action<string, List<AlbumColumn>, List<FolderColumn>> _selectedCallback;
        #region Constructors

        // Called when created from unmanaged code
        public AlbumSelectionViewController(nint handle) : base(handle)
        {
            // Each constructor runs Initialize, so the stack holds its root entry however the
            // controller is created.
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public AlbumSelectionViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the nib file - the xib file name matches the view name.
        public AlbumSelectionViewController() : base("AlbumSelectionView", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// The callback later receives the encoded path plus the controller's own selection list
        /// fields, which the next ReloadData clears.
        /// </summary>
        public void SetSelectedCallback(Action<string, List<AlbumColumn>, List<FolderColumn>> selectedCallback)
        {
            _selectedCallback = selectedCallback;
        }

        private void Initialize()
        {
            // The root label comes from the stored space name, defaulting to empty. The root Id is
            // empty, which BtnOk_Activated and the create methods treat as the top level.
            string spaceName = AppDelegate.AppSettings.Get("space_name", "");
            _folderStack = new List<NavigationFolder> { new NavigationFolder(spaceName, "") };
        }

        #endregion
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // The spinner shows until the first ReloadData finishes, and its finally block hides
            // it.
            viewLoading.Hidden = false;
            viewLoading.StartAnimation(this);

            btnOk.SetText(DesktopStrings.ok);
            btnOk.SetStyle(CustomViews.BackgroundButton.BackgroundButtonStyle.Primary);
            btnOk.Activated += BtnOk_Activated;
            // If SetOnlyFolders ran before load, OK starts enabled because the current folder is
            // itself the destination. Otherwise OK waits for a selection.
            btnOk.IsDisabled = !_onlyFolders;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.SetStyle(CustomViews.BackgroundButton.BackgroundButtonStyle.Secondary);
            btnCancel.Activated += BtnCancel_Activated;

            var layout = new NSCollectionViewFlowLayout();
            // Items are as wide as the collection view, so each item fills a 50-point row.
            layout.ItemSize = new CGSize(colViewAlbumsFolders.Bounds.Width, 50);
            layout.MinimumInteritemSpacing = 0;
            layout.MinimumLineSpacing = 11;
            layout.HeaderReferenceSize = new CGSize(700, 60);
            colViewAlbumsFolders.CollectionViewLayout = layout;

            colViewAlbumsFolders.RegisterClassForItem(typeof(AlbumsFolderItem), "albumRow");
            colViewAlbumsFolders.RegisterClassForSupplementaryView(typeof(AlbumFoldersHeaderView), NSCollectionElementKind.SectionHeader, HEADER_CELL_ID);
            // The data source is built with _onlyFolders as it stands now. A later SetOnlyFolders
            // reaches it through its own SetOnlyFolders.
            _albumsFoldersDataSource = new AlbumsFoldersDataSource(_onlyFolders, HEADER_CELL_ID);
            _albumsFoldersDataSource.AlbumClicked += AlbumsFoldersDataSource_AlbumClicked;
            _albumsFoldersDataSource.FolderClicked += AlbumsFoldersDataSource_FolderClicked;
            _albumsFoldersDataSource.FolderDoubleClicked += AlbumsFoldersDataSource_FolderDoubleClicked;
            colViewAlbumsFolders.DataSource = _albumsFoldersDataSource;

            ((NavBarView)viewNavBar).SetFolderStack(_folderStack);
            ((NavBarView)viewNavBar).HomeClicked += AlbumSelectionViewController_HomeClicked;
            ((NavBarView)viewNavBar).NavFolderClicked += AlbumSelectionViewController_NavFolderClicked;

            // Not awaited. It loads the level the stack points to, using any cached rows, and
            // ReloadData's own catch logs failures.
            ReloadData(true).SafeFireAndForget();
        }

        /// <summary>
        /// Set the title bar matching the activity to perform by user. 
        /// </summary>
        public void SetTitleBar(string text)
        {
            // The background field is added before the label, so the label draws over the band.
            // Both use fixed frames sized for a view 782 points wide.
            var bg = new NSTextField();
            bg.DrawsBackground = true;
            bg.BackgroundColor = LorvevoColors.OkColor;
            bg.Selectable = false;
            bg.Editable = false;
            bg.Bordered = false;
            bg.Bezeled = false;
            bg.StringValue = String.Empty;
            bg.Frame = new CGRect(0, 518, 782, 60);
            View.AddSubview(bg);

            var lbl = new NSTextField();
            lbl.DrawsBackground = false;
            lbl.Selectable = false;
            lbl.Editable = false;
            lbl.Bordered = false;
            lbl.StringValue = text;
            lbl.Alignment = NSTextAlignment.Center;
            lbl.Font = NSFont.FromFontName("BeVietnam-Regular", 27);
            lbl.TextColor = NSColor.White;
            lbl.Bezeled = false;
            lbl.Frame = new CGRect(0, 532, 782, 45);
            View.AddSubview(lbl);
        }

        /// <summary>
        /// Set the starting folder, that's to say the folder opened by default when the modal is opened, or, if not specified, the DefaultDestination set in database for the current user.
        /// The folderStack is built from the path; if a folder of the path cannot be loaded, the stack goes back to its initial state.
        /// </summary>
        public async Task SetStartingFolder(string startingFolder)
        {
            // Works on a copy of the stack as it is at call time. Resets go back to that state,
            // and a successful walk appends segments after any entries already there.
            List<NavigationFolder> folderStack = new List<NavigationFolder>(_folderStack);

            if (startingFolder == null)
            {
                // Falls back to the user's stored default destination. If that is also null, no
                // path is walked and only the reload runs.
                var prefs = await AppDelegate.GetCurrentUserPrefs();
                startingFolder = prefs?.DefaultDestination;
            }

            if (startingFolder != null)
            {
                // Splits on the separator BtnOk_Activated writes. For example,
                // "<-|#|->Photos<-|#|->Trips<-|#|->" gives "", "Photos", "Trips", "". The empty
                // segments are skipped below, leaving Photos then Trips.
                var pathFolders = startingFolder.Split(new string[] { "<-|#|->" }, StringSplitOptions.None);
                CancellationToken ct = GetCancellationToken();
                // The walk always starts from the top-level folder list, fetched with an empty
                // parent id, whatever the stack copy already holds.
                var foldersList = await AppDelegate.RestClient.GetFolders("", FoldersSorting.Label, SortDirection.Ascending, ct);
                // On cancellation it returns without touching _folderStack and without reloading.
                if (ct.IsCancellationRequested) return;

                List<FolderDetail> subFolders = null;
                if (foldersList.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (foldersList.Result?.List != null)
                    {
                        subFolders = foldersList.Result.List;
                    }
                }

                // If the top-level listing failed, subFolders stays null, the stack is left as it
                // was, and only the reload below runs.
                if (subFolders != null && pathFolders != null && pathFolders.Length > 0)
                {
                    foreach (var folder in pathFolders)
                    {
                        if (!string.IsNullOrEmpty(folder))
                        {
                            // Each segment is matched by exact label among the children of the
                            // previous level. The first folder with that label wins.
                            var folderDetail = subFolders.FirstOrDefault(x => x.Label.Equals(folder));
                            // An unmatched label ends the walk but keeps the levels already
                            // matched. The request failures below reset the copy instead.
                            if (folderDetail == null) break;

                            folderStack.Add(new NavigationFolder(folderDetail.Label, folderDetail.FolderId));
                            // Fetches the matched folder's children, so the next segment is
                            // searched one level deeper.
                            foldersList = await AppDelegate.RestClient.GetFolders(folderDetail.FolderId, FoldersSorting.Label, SortDirection.Ascending, ct);
                            if (ct.IsCancellationRequested) return;
                            if (foldersList.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                if (foldersList.Result?.List != null)
                                {
                                    subFolders = foldersList.Result.List;
                                }
                                else
                                {
                                    // If a level's children cannot be read, the stack is reset to
                                    // its initial state and the remaining segments are skipped.
                                    folderStack = new List<NavigationFolder>(_folderStack);
                                    break;
                                }
                            }
                            else
                            {
                                // A non-OK status also resets the copy and stops the walk.
                                folderStack = new List<NavigationFolder>(_folderStack);
                                break;
                            }
                        }
                    }

                    // This replaces the list object, so the nav bar has to be handed the new one.
                    _folderStack = folderStack;
                    if (viewNavBar != null) ((NavBarView)viewNavBar).SetFolderStack(_folderStack);
                }
            }
            // Uncached reload of whichever folder ends the resulting stack.
            await ReloadData(false);
        }

        /// <summary>
        /// Triggered when a folder of the navigation bar is clicked: pops the folderStack down to that folder.
        /// </summary>
        private async void AlbumSelectionViewController_NavFolderClicked(object sender, NavigationFolder clickedNavFolder)
        {
            // IsBusy drops clicks while another handler is running or awaiting. The finally block
            // clears it even when the reload throws.
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Pops from the top down until the clicked entry matches with ==, and never
                // removes index 0. For a stack root, A, B, C, clicking A removes C then B.
                // Clicking root, or an entry not in the stack, leaves only root.
                for (int i = _folderStack.Count - 1; i > 0; i--)
                {
                    if (_folderStack[i] == clickedNavFolder)
                    {
                        break;
                    }
                    _folderStack.RemoveAt(i);
                }
                UpdateNavBar();
                // Cached reload, so a folder visited before shows its stored rows at once while
                // fresh data is fetched.
                await ReloadData();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionVC.NavClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Triggered when home is selected (that is to say when the user comes back from a nested subfolder to the top folder)
        /// </summary>
        private async void AlbumSelectionViewController_HomeClicked(object sender, EventArgs e)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Pop all folder navigation
                for (int i = _folderStack.Count - 1; i > 0; i--)
                {
                    _folderStack.RemoveAt(i);
                }

                UpdateNavBar();
                // Cached reload of the root level.
                await ReloadData();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionVC.HomeClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Creates a new album within the current folder
        /// </summary>
        private async Task<bool> CreateAlbum(string name)
        {
            try
            {
                CancellationToken ct = GetCancellationToken();
                string folderId = GetCurrentFolder().Id;
                // The root's empty Id becomes null, so an album created at the top level is sent
                // without a parent folder.
                folderId = string.IsNullOrEmpty(folderId) ? null : folderId;
                var createAlbumResponse = await AppDelegate.RestClient.CreateAlbum(name, folderId, ct);

                if (ct.IsCancellationRequested) return false;

                // Success needs both status Created and a body. Any other answer, cancellation or
                // exception returns false with no reload.
                if (createAlbumResponse.StatusCode != System.Net.HttpStatusCode.Created || createAlbumResponse.Result == null)
                {
                    return false;
                }

                AppDelegate.Analytics?.LogEvent("CreatedAlbum");
                // Uncached reload so the new album shows up in the current folder.
                await ReloadData(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a new folder within the current folder
        /// </summary>
        private async Task<bool> CreateFolder(string name)
        {
            try
            {
                CancellationToken ct = GetCancellationToken();
                string folderId = GetCurrentFolder().Id;
                folderId = string.IsNullOrEmpty(folderId) ? null : folderId;
                var createFolderResponse = await AppDelegate.RestClient.CreateFolder(name, folderId, ct);

                if (ct.IsCancellationRequested) return false;

                if (createFolderResponse.StatusCode != System.Net.HttpStatusCode.Created || createFolderResponse.Result == null)
                {
                    return false;
                }

                AppDelegate.Analytics?.LogEvent("CreatedFolder");
                // Unlike CreateAlbum, this enters the new folder at once. It is pushed with the
                // server's label and id, and its empty contents are loaded.
                _folderStack.Add(new NavigationFolder(createFolderResponse.Result.Label, createFolderResponse.Result.FolderId));
                UpdateNavBar();
                await ReloadData(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Positions the _folderStack one level deeper if you double clicked in a subfolder.
        /// </summary>
        private async void AlbumsFoldersDataSource_FolderDoubleClicked(object sender, FolderColumn folderColumn)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                // Double-clicking the add cell does nothing; the single-click handler deals with
                // creation.
                if (!folderColumn.IsAddButton)
                {
                    _folderStack.Add(new NavigationFolder(folderColumn.Label, folderColumn.Id));
                    UpdateNavBar();
                    await ReloadData();
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionVC.FolderDoubleClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Toggles the selection of the clicked album, or opens the album creation popup for the add cell.
        /// </summary>
        private void AlbumsFoldersDataSource_AlbumClicked(object sender, AlbumColumn albumColumn)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                if (albumColumn.IsAddButton)
                {
                    // Opens the input popup with CreateAlbum as its callback. The album is created
                    // later, outside this handler's IsBusy window.
                    SettingsWindowController.ShowInputPopup(DesktopStrings.new_album, DesktopStrings.desktop_create_album_placeholder, "add_album", 37, 34, CreateAlbum);
                }
                else
                {
                    if (!_multiSelection)
                    {
                        // In single mode the previously selected album loses its flag, unless it
                        // is the clicked one, which the toggle below handles. With A selected,
                        // clicking B clears A, empties the list, turns B on and adds it. Clicking
                        // A again instead empties the list and turns A off without re-adding it.
                        if (_selectedAlbums.Count == 1 && _selectedAlbums[0] != albumColumn) _selectedAlbums[0].IsSelected = false;
                        _selectedAlbums.Clear();
                    }

                    albumColumn.IsSelected = !albumColumn.IsSelected;
                    if (albumColumn.IsSelected)
                    {
                        _selectedAlbums.Add(albumColumn);
                    }
                    else if (_multiSelection)
                    {
                        // In single mode the list was already cleared above, so only multi mode
                        // needs the removal.
                        _selectedAlbums.Remove(albumColumn);
                    }

                    // With _onlyFolders set, OK stays enabled even with nothing picked.
                    HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;
                    // Redraws the selection flags without fetching again.
                    _albumsFoldersDataSource.RefreshSelection();
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionVC.AlbumClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens the folder creation popup for the add cell; folders can only be selected when folder selection is enabled.
        /// </summary>
        private void AlbumsFoldersDataSource_FolderClicked(object sender, FolderColumn folderColumn)
        {
            if (IsBusy) return;

            IsBusy = true;
            try
            {
                if (folderColumn.IsAddButton)
                {
                    // CreateFolder is the popup callback, and on success it also navigates into
                    // the new folder.
                    SettingsWindowController.ShowInputPopup(DesktopStrings.new_folder, DesktopStrings.desktop_create_folder_placeholder, "add_folder", 38, 34, CreateFolder);
                }
                else if (_canSelectFolders)
                {
                    // Same single and multi rules as album clicks, applied to the folder list.
                    // Album and folder selections are kept apart, so both lists can be non-empty
                    // at once.
                    if (!_multiSelection)
                    {
                        if (_selectedFolders.Count == 1 && _selectedFolders[0] != folderColumn) _selectedFolders[0].IsSelected = false;
                        _selectedFolders.Clear();
                    }

                    folderColumn.IsSelected = !folderColumn.IsSelected;
                    if (folderColumn.IsSelected)
                    {
                        _selectedFolders.Add(folderColumn);
                    }
                    else if (_multiSelection)
                    {
                        _selectedFolders.Remove(folderColumn);
                    }

                    HasSelection = _onlyFolders || _selectedAlbums.Count > 0 || _selectedFolders.Count > 0;
                    _albumsFoldersDataSource.RefreshSelection();
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionVC.FolderClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Updates the navigation bar and resizes the collection scroll view below it.
        /// </summary>
        private void UpdateNavBar()
        {
            // Update returns the bar's current height, which can change as the path grows. The
            // scroll view keeps its origin and shrinks by that height.
            nfloat navBarHeight = ((NavBarView)viewNavBar).Update();
            scrollColView.Frame = new CGRect(scrollColView.Frame.X, scrollColView.Frame.Y, scrollColView.Frame.Width, SCROLL_COLVIEW_MAX_HEIGHT - navBarHeight);
        }

        /// <summary>
        /// Gets the folder where the user currently is. 
        /// If the user navigated i.e. Folder1 > Subfolder 1, then the current folder is Subfolder 1 
        /// </summary>
        protected NavigationFolder GetCurrentFolder()
        {
            // Returns the last stack entry, or null when the stack is null or empty.
            if (_folderStack == null || _folderStack.Count == 0) return null;
            else return _folderStack.Last();
        }


        /// <summary>
        /// Retrieves all items within the current folder, given by the folderStack.
        /// With useCache, the cached content is shown first and only replaced if something changed.
        /// </summary>
        protected async Task ReloadData(bool useCache = true)
        {
            try
            {
                var folder = GetCurrentFolder();
                // Cache hit: stored rows are shown at once with no spinner. The fetch below then
                // decides whether to replace them.
                if (useCache && folder?.AlbumRows != null)
                {
                    CurrentFolder = folder;
                }
                else
                {
                    // Cache miss or forced refresh: the collection is emptied and the spinner runs
                    // until the finally block.
                    CurrentFolder = null;
                    IsRefreshing = true;
                    if (viewLoading != null)
                    {
                        viewLoading.Hidden = false;
                        viewLoading.StartAnimation(this);
                    }
                }

                // Clear selection state for albums and folders
                if (_selectedAlbums.Count > 0)
                {
                    // Selection is dropped on every reload, because a changed listing replaces the
                    // column objects these lists point at.
                    foreach (var selectedAlbum in _selectedAlbums)
                    {
                        selectedAlbum.IsSelected = false;
                    }
                }
                if (_selectedFolders.Count > 0)
                {
                    foreach (var selectedFolder in _selectedFolders)
                    {
                        selectedFolder.IsSelected = false;
                    }
                }
                _selectedAlbums?.Clear();
                _selectedFolders?.Clear();
                HasSelection = _onlyFolders;

                // The root's empty Id goes to GetFolders unchanged and to the album request as an
                // empty string.
                string folderId = folder?.Id;
                List<AlbumRow> albumRows = new List<AlbumRow>();
                List<FolderRow> folderRows = new List<FolderRow>();
                CancellationToken ct = GetCancellationToken();

                // Folders
                var folders = await AppDelegate.RestClient.GetFolders(folderId, FoldersSorting.Label, SortDirection.Ascending, ct);
                if (ct.IsCancellationRequested) return;

                // The add-folder cell comes first, then folders are packed three per row. Four
                // folders make five cells: one full row of three, then a row of two flushed after
                // the loop. A failed request leaves just the add-cell row.
                FolderRow currentFolderRow = new FolderRow();
                currentFolderRow.Columns.Add(new FolderColumn(DesktopStrings.new_folder, "", null, "", "", DateTime.MinValue, "", false, true));
                if (folders.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    if (folders.Result?.List != null)
                    {
                        foreach (var folderDetail in folders.Result.List)
                        {
                            var folderColumn = new FolderColumn(folderDetail.Label, folderDetail.FolderId, null, "", "", DateTime.MinValue, "", false);
                            currentFolderRow.Columns.Add(folderColumn);
                            if (currentFolderRow.Columns.Count == 3)
                            {
                                folderRows.Add(currentFolderRow);
                                currentFolderRow = new FolderRow();
                            }
                        }
                    }
                }
                if (currentFolderRow.Columns.Count > 0)
                {
                    folderRows.Add(currentFolderRow);
                }

                // Albums are fetched only when not in folders-only mode; otherwise albumRows stays
                // empty.
                if (!_onlyFolders)
                {
                    // Albums
                    var albumsListResponse = await AppDelegate.RestClient.GetLastAlbums(-1, folderId ?? string.Empty, null, FoldersSorting.Label, SortDirection.Ascending, ct);
                    if (ct.IsCancellationRequested) return;

                    AlbumRow currentRow = new AlbumRow();
                    // The add-album cell comes first, then albums are packed three per row like
                    // the folders.
                    currentRow.Columns.Add(new AlbumColumn(DesktopStrings.new_album, "3", null, "", "", DateTime.MinValue, "", "", false, true, false));
                    if (albumsListResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        if (albumsListResponse.Result?.List != null)
                        {
                            foreach (AlbumDetail albumResponse in albumsListResponse.Result.List)
                            {
                                // The publication date is converted from Unix time, and a missing
                                // Covers gives a null cover URI.
                                var albumColumn = new AlbumColumn(albumResponse.Label, albumResponse.Albumid, albumResponse.AccessRules, albumResponse.SortingKey, albumResponse.SortingType, albumResponse.PublicationDate.ToDateTimeFromUnix(), albumResponse.Covers?.Medium, albumResponse.SoundId, false, false, albumResponse.Shared);
                                currentRow.Columns.Add(albumColumn);
                                if (currentRow.Columns.Count == 3)
                                {
                                    albumRows.Add(currentRow);
                                    currentRow = new AlbumRow();
                                }
                            }
                        }
                    }
                    if (currentRow.Columns.Count > 0)
                    {
                        albumRows.Add(currentRow);
                    }
                }

                // When the fresh album and folder rows both match the cache, the method returns
                // early and the cached rows stay on screen. The spinner is still stopped by the
                // finally block.
                bool albumsUnchanged = false;
                // The freshness check only runs on the cached path; forced reloads always replace
                // the rows.
                if (useCache)
                {
                    // Album rows are compared position by position only when the row counts match.
                    // The first difference in Id, cover URI or label stops the loop.
                    if (folder?.AlbumRows != null && folder.AlbumRows.Count == albumRows.Count)
                    {
                        bool isDirty = false;
                        for (int i = 0; i < albumRows.Count; i++)
                        {
                            var currentAlbumRow1 = folder.AlbumRows[i];
                            var currentAlbumRow2 = albumRows[i];
                            isDirty |= !AreAlbumColumnsEqual(currentAlbumRow1.First, currentAlbumRow2.First);
                            isDirty |= !AreAlbumColumnsEqual(currentAlbumRow1.Second, currentAlbumRow2.Second);
                            isDirty |= !AreAlbumColumnsEqual(currentAlbumRow1.Third, currentAlbumRow2.Third);
                            if (isDirty) break;
                        }

                        albumsUnchanged = !isDirty;
                    }
                }

                if (albumsUnchanged)
                {
                    // Folder rows are checked only when the albums matched, and both must match
                    // for the early return.
                    if (folder?.FolderRows != null && folder.FolderRows.Count == folderRows.Count)
                    {
                        bool isDirty = false;
                        for (int i = 0; i < folderRows.Count; i++)
                        {
                            var currentFolderRow1 = folder.FolderRows[i];
                            var currentFolderRow2 = folderRows[i];
                            isDirty |= !AreFolderColumnsEqual(currentFolderRow1.First, currentFolderRow2.First);
                            isDirty |= !AreFolderColumnsEqual(currentFolderRow1.Second, currentFolderRow2.Second);
                            isDirty |= !AreFolderColumnsEqual(currentFolderRow1.Third, currentFolderRow2.Third);
                            isDirty |= !AreFolderColumnsEqual(currentFolderRow1.Fourth, currentFolderRow2.Fourth);
                            if (isDirty) break;
                        }

                        if (!isDirty) return;
                    }
                }

                // The fresh rows are stored on the NavigationFolder entry, which acts as the cache
                // for later cached reloads of that entry.
                folder.AlbumRows = albumRows;
                folder.FolderRows = folderRows;
                CurrentFolder = folder;
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionViewController.ReloadData", ex);
            }
            finally
            {
                IsRefreshing = false;
                if (viewLoading != null)
                {
                    viewLoading.Hidden = true;
                    viewLoading.StopAnimation(this);
                }
            }
        }

        /// <summary>
        /// Safe check before accessing where comparing two albums.
        /// </summary>
        private bool AreAlbumColumnsEqual(AlbumColumn a, AlbumColumn b)
        {
            // Two null columns, or two columns with null Ids, count as equal. Otherwise both must
            // be present and agree on Id, cover URI and label, with null cover or label read as
            // empty. If the comparison throws, it is logged and false is returned, which the
            // caller counts as a change.
            bool areEquals = false;
            try
            {
                if (a?.Id == null)
                {
                    if (b?.Id == null)
                        return true;
                }

                if ((a == null && b != null) || (a != null && b == null))
                    return false;

                areEquals = a.Id.Equals(b.Id) &&
                            (a.CoverUri ?? "").Equals(b.CoverUri ?? "") &&
                            (a.Label ?? "").Equals(b.Label ?? "");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionViewController.AreAlbumColumnsEqual", ex);
            }

            return areEquals;
        }


        /// <summary>
        /// Safe check before accessing where comparing two folders.
        /// </summary>
        private bool AreFolderColumnsEqual(FolderColumn a, FolderColumn b)
        {
            // Same rules as AreAlbumColumnsEqual, applied to folder columns.
            bool areEquals = false;
            try
            {
                if (a?.Id == null)
                {
                    if (b?.Id == null)
                        return true;
                }

                if ((a == null && b != null) || (a != null && b == null))
                    return false;

                areEquals = a.Id.Equals(b.Id) &&
                            (a.CoverUri ?? "").Equals(b.CoverUri ?? "") &&
                            (a.Label ?? "").Equals(b.Label ?? "");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionViewController.AreFolderColumnsEqual", ex);
            }

            return areEquals;
        }

        /// <summary>
        /// Closes this VC without saying anything to main window.
        /// </summary>
        private void BtnCancel_Activated(object sender, EventArgs e)
        {
            // Leaves the selection untouched and does not invoke the selected callback.
            Closed?.Invoke(this, null);
        }

        /// <summary>
        /// Triggers first the OK action to transmit back to main window, then triggers the closing action.
        /// The OK action consists in filling a StringBuilder with the labels of the folders in the folderStack, each followed by <-|#|-> 
        /// </summary>
        private void BtnOk_Activated(object sender, EventArgs e)
        {
            // Ignores OK while a handler is busy or while the button is flagged disabled.
            if (IsBusy || btnOk.IsDisabled || _folderStack == null) return;

            try
            {
                StringBuilder dest = new StringBuilder();

                // Each entry, root included, appends the separator after itself, but only entries
                // with a non-empty Id add their label. The stack root, Photos, Trips gives
                // "<-|#|->Photos<-|#|->Trips<-|#|->".
                for (int i = 0; i < _folderStack.Count; i++)
                {
                    var nf = _folderStack[i];
                    if (!String.IsNullOrEmpty(nf.Id))
                    {
                        dest.Append(nf.Label);
                    }
                    dest.Append("<-|#|->");
                }

                _selectedCallback?.Invoke(dest.ToString(), _selectedAlbums, _selectedFolders);

                if (!_dontCloseOnOk)
                {
                    Closed?.Invoke(this, null);
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("AlbumSelectionViewModel.OnOk", ex);
            }
        }

        /// <summary>
        /// Replaces the base View with the typed root view, so code in this class, such as
        /// SetTitleBar, goes through this cast.
        /// </summary>
        public new AlbumSelectionView View => (AlbumSelectionView)base.View;

        /// <summary>
        /// Restricts the view to folders: albums are not listed and the OK button stays enabled.
        /// </summary>
        public void SetOnlyFolders()
        {
            // Works before or after load. Before load, the data source is later built with this
            // flag; after load, it is told directly. Setting HasSelection enables OK.
            _onlyFolders = true;
            _albumsFoldersDataSource?.SetOnlyFolders();
            HasSelection = true;
        }

        /// <summary>
        /// Enables multi selection
        /// </summary>
        public void EnableMultiSelection()
        {
            // Read by the click handlers at click time, so it affects only clicks made after the
            // call.
            _multiSelection = true;
        }

        public void EnableFolderSelection()
        {
            // Lets a single click select plain folders, under the same single or multi rules as
            // albums.
            _canSelectFolders = true;
        }

        public void DontCloseOnOk()
        {
            // After this, OK runs the callback but leaves the controller open.
            _dontCloseOnOk = true;
        }

        [Outlet]
        private BackgroundButton btnCancel { get; set; }

        [Outlet]
        private BackgroundButton btnOk { get; set; }

        [Outlet]
        private NSCollectionView colViewAlbumsFolders { get; set; }

        [Outlet]
        private NSScrollView scrollColView { get; set; }

        [Outlet]
        private NSProgressIndicator viewLoading { get; set; }

        [Outlet]
        private NSView viewNavBar { get; set; }

        /// <summary>
        /// Disposes each outlet and nulls its property. The null checks on btnOk and viewLoading
        /// elsewhere then skip their work.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (btnOk != null)
            {
                btnOk.Dispose();
                btnOk = null;
            }

            if (colViewAlbumsFolders != null)
            {
                colViewAlbumsFolders.Dispose();
                colViewAlbumsFolders = null;
            }

            if (scrollColView != null)
            {
                scrollColView.Dispose();
                scrollColView = null;
            }

            if (viewNavBar != null)
            {
                viewNavBar.Dispose();
                viewNavBar = null;
            }

            if (viewLoading != null)
            {
                viewLoading.Dispose();
                viewLoading = null;
            }
        }
    }
}
