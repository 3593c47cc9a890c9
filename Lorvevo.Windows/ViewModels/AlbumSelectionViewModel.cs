/*
 * Lets the user browse a server-side folder tree, pick albums or folders from it, and return the
 * chosen path to a caller. FolderStack holds the path from the root entry (empty Id) to the
 * current folder, and each NavigationFolder caches the rows last built for it. ReloadData fetches
 * the current folder's sub-folders and then its albums, and packs them into rows of three, each
 * section led by an add button. Taps select items, double taps descend, breadcrumb taps trim the
 * stack, and OK joins the stack's labels and passes them with the selection to the callback. The
 * configuration setters must be called before the view is used, and IsBusy keeps the commands from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Services;
using Lorvevo.Windows.Controls;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
	public class AlbumSelectionViewModel : BaseViewModel
	{
		/// <summary>
		/// Receives the separator-joined path and the _selectedAlbums list itself, so a later
		/// ReloadData that clears the field also empties the list the caller was given.
		/// </summary>
		private Action<string, List<AlbumColumn>> _selectedCallback;
		/// <summary>
		/// Selected columns in tap order; in single-selection mode it holds at most one entry.
		/// </summary>
		private List<AlbumColumn> _selectedAlbums = new List<AlbumColumn>();

		#region Events

		public event EventHandler Closing;

		#endregion

		#region Properties

		public Command CancelCommand { get; private set; }

		public Command OkCommand { get; private set; }

		public Command<AlbumColumn> TappedFolderCommand { get; private set; }

		public Command<AlbumColumn> DoubleTappedFolderCommand { get; private set; }

		public ActionCommand<FolderTappedEventArgs> TappedFolderStackCommand { get; private set; }

		public Command CreateAlbumCommand { get; private set; }

		public Command CreateFolderCommand { get; private set; }

		public Command ClosePopupCommand { get; private set; }

		private bool _hasSelection = false;
		public bool HasSelection
		{
			get { return _hasSelection; }
			set { SetProperty(ref _hasSelection, value); }
		}

		/// <summary>
		/// When set, albums are never fetched and HasSelection stays true, so OK can return just
		/// the current folder path.
		/// </summary>
		private bool _onlyFolders;

		private bool _multiSelection;

		private bool _canSelectFolders;

		/// <summary>
		/// When set, cancel closes the SettingsWindow instead of navigating back, and OK never
		/// navigates.
		/// </summary>
		private bool _dontGoBack;

		/// <summary>
		/// When set, OK only invokes the callback and leaves the page open.
		/// </summary>
		private bool _dontCloseOnOk;

		public void SetDontGoBack()
		{
			_dontGoBack = true;
		}

		public void SetDontCloseOnOk()
		{
			_dontCloseOnOk = true;
		}

		private bool _showTitleBar;
		public bool ShowTitleBar
		{
			get { return _showTitleBar; }
			set { SetProperty(ref _showTitleBar, value); }
		}

		private string _title;
		public string Title
		{
			get { return _title; }
			set { SetProperty(ref _title, value); }
		}

		private bool _showingCreateAlbum;
		public bool ShowingCreateAlbum
		{
			get { return _showingCreateAlbum; }
			set { SetProperty(ref _showingCreateAlbum, value); }
		}

		private bool _showingCreateFolder;
		public bool ShowingCreateFolder
		{
			get { return _showingCreateFolder; }
			set { SetProperty(ref _showingCreateFolder, value); }
		}

		private bool _canCreate;
		public bool CanCreate
		{
			get { return _canCreate; }
			set { SetProperty(ref _canCreate, value); }
		}

		private bool _highlightError;
		public bool HighlightError
		{
			get { return _highlightError; }
			set { SetProperty(ref _highlightError, value); }
		}

		private bool _isRefreshing;
		public bool IsRefreshing
		{
			get { return _isRefreshing; }
			set { SetProperty(ref _isRefreshing, value); }
		}

		private string _newAlbumName;
		public string NewAlbumName
		{
			get { return _newAlbumName; }
			set
			{
				SetProperty(ref _newAlbumName, value);
				// Both name setters share CanCreate, so whichever was set last decides; the popup
				// opens with both names emptied, which leaves CanCreate false.
				CanCreate = !string.IsNullOrEmpty(value);
			}
		}

		private string _newFolderName;
		public string NewFolderName
		{
			get { return _newFolderName; }
			set
			{
				SetProperty(ref _newFolderName, value);
				CanCreate = !string.IsNullOrEmpty(value);
			}
		}

		private List<NavigationFolder> _folderStack;
		/// <summary>
		/// Every change assigns a new list instead of mutating this one, so the setter always
		/// receives a different instance.
		/// </summary>
		public List<NavigationFolder> FolderStack
		{
			get { return _folderStack; }
			set { SetProperty(ref _folderStack, value); }
		}

		private List<AlbumRow> _albumsRows;
		public List<AlbumRow> AlbumsRows
		{
			get { return _albumsRows; }
			set { SetProperty(ref _albumsRows, value); }
		}

		#endregion

		#region Constructors

		public AlbumSelectionViewModel()
		{
			CancelCommand = new Command(OnCancel);
			OkCommand = new Command(OnOk);
			TappedFolderCommand = new Command<AlbumColumn>(OnAlbumTapped);
			DoubleTappedFolderCommand = new Command<AlbumColumn>(a => OnAlbumDoubleTapped(a).SafeFireAndForget());
			TappedFolderStackCommand = new ActionCommand<FolderTappedEventArgs>(args => OnFolderTapped(args));
			CreateAlbumCommand = new Command(() => OnCreateAlbum().SafeFireAndForget());
			CreateFolderCommand = new Command(() => OnCreateFolder().SafeFireAndForget());
			ClosePopupCommand = new Command(OnClosePopup);

			var spaceName = App.AppSettings.GetValueOrDefault("space_name", "");
			// The root entry takes the configured space name as its label and an empty Id; the
			// empty Id is what OnOk and the create methods use to recognise the root.
			FolderStack = new List<NavigationFolder> { new NavigationFolder(spaceName, "") };

			// Closes any open create popup when the settings window loses activation; OnCancel and
			// OnOk's navigating branch remove this subscription.
			WeakReferenceMessenger.Default.Register<SettingsWindowDeactivatedMessage>(this, (r, m) =>
			{
				this.OnClosePopup();
			});
		}

        #endregion

        #region Public

        /// <summary>
        /// Rebuilds the stack from a separator-joined label path, taking the user's default
        /// destination when none is given. Each segment is looked up by label among the children of
        /// the previous match, and the stack is rebuilt on a copy that is assigned once at the end.
        /// </summary>
        public async Task SetStartingFolder(string startingFolder = null)
        {
	        var stack = new List<NavigationFolder>(FolderStack);

	        if (startingFolder == null)
	        {
		        var prefs = await App.GetCurrentUserPrefs();
		        startingFolder = prefs?.DefaultDestination;
	        }

            if (startingFolder != null)
            {
	            // For example "<-|#|->Trips<-|#|->Summer<-|#|->" splits into "", "Trips",
	            // "Summer", ""; the empty segments are skipped, which matches the format OnOk
	            // produces, where the root adds no label.
	            var pathFolders = startingFolder.Split(new [] {"<-|#|->"}, StringSplitOptions.None);

	            var cancellationToken = GetCancellationToken();
                 // An empty id requests the root's children, which are matched against the first
                 // segment.
                 var foldersResult = await App.RestClient.GetFolders(
		            "",
		            FoldersSorting.Alphabetic,
		            SortDirection.Ascending,
		            cancellationToken);
                 // On cancellation FolderStack is left untouched and no reload happens.
                 if (cancellationToken.IsCancellationRequested)
                 {
	                 return;
                 }

                 List<FolderDetail> subFolders = null;
	            if (foldersResult.StatusCode == HttpStatusCode.OK && foldersResult.Result?.List != null)
	            {
		            subFolders = foldersResult.Result.List;
	            }

                if (subFolders != null && pathFolders != null)
                {
	                foreach (var folder in pathFolders)
                    {
	                    if (!string.IsNullOrEmpty(folder))
	                    {
		                    // Find the folder Id based on the label
		                    var searchedFolder = subFolders.FirstOrDefault(x => x.Label.Equals(folder));
		                    if (searchedFolder != null)
		                    {
			                    // The match is case-sensitive, and with duplicate labels the first
			                    // child in alphabetical order wins.
			                    stack.Add(new NavigationFolder(searchedFolder.Label, searchedFolder.FolderId));
		                    }
		                    else
		                    {
			                    // A missing segment discards every segment matched so far and
			                    // stops, so the view opens at the original stack.
			                    stack = new List<NavigationFolder>(FolderStack);
			                    break;
		                    }

		                    // Get the next sub-folders
		                    foldersResult = await App.RestClient
			                    .GetFolders(searchedFolder.FolderId, FoldersSorting.Alphabetic, SortDirection.Ascending, cancellationToken);
		                    if (cancellationToken.IsCancellationRequested)
		                    {
			                    return;
		                    }

		                    if (foldersResult.StatusCode == HttpStatusCode.OK && foldersResult.Result?.List!=null)
		                    {
			                    subFolders = foldersResult.Result.List;
		                    }
		                    else
		                    {
			                    stack = new List<NavigationFolder>(FolderStack);
			                    break;
		                    }
	                    }
                    }
                }

	            FolderStack = stack;
            }

            // The cache is bypassed because the stack may now point at folders that were never
            // loaded.
            await this.ReloadData(false);
        }

		public void SetOnlyFolders()
		{
			this._onlyFolders = true;
			// Set at once so OK is enabled before anything is tapped.
			this.HasSelection = true;
		}

		public void EnableMultiSelection()
		{
			this._multiSelection = true;
		}

		public void EnableFolderSelection()
		{
			this._canSelectFolders = true;
		}

		public void SetSelectedCallback(Action<string, List<AlbumColumn>> callback)
		{
			this._selectedCallback = callback;
		}

		public void SetShowTitleBar(string title)
		{
			this.ShowTitleBar = true;
			this.Title = title;
		}

		#endregion

		#region Private

		/// <summary>
		/// Trims the breadcrumb path back to the tapped entry, inclusive. For example, with stack
		/// [root, A, B], tapping A gives index 1 and GetRange(0, 2) yields [root, A]. The reload is
		/// fire-and-forget, so IsBusy is released before loading finishes.
		/// </summary>
		private void OnFolderTapped(FolderTappedEventArgs args)
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;
			try
			{
				var folder = args.Folder;
				var index = FolderStack.IndexOf(folder);
				// GetRange copies references, so the kept NavigationFolder objects keep their
				// cached AlbumRows.
				FolderStack = FolderStack.GetRange(0, index + 1);
				this.ReloadData().SafeFireAndForget();
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.OnFolderTapped", e);
			}
			finally
			{
				IsBusy = false;
			}
		}

		protected NavigationFolder GetCurrentFolder()
		{
			return FolderStack?.Last();
		}

		/// <summary>
		/// With useCache, the cached rows show at once and the server is still queried, and the
		/// view is replaced only if the fresh rows differ. Without it, the rows are cleared and the
		/// refresh indicator is shown.
		/// </summary>
		protected async Task ReloadData(bool useCache = true)
		{
			try
			{
				var folder = this.GetCurrentFolder();
				if (useCache && folder.AlbumRows != null)
				{
					this.AlbumsRows = folder.AlbumRows;
				}
				else
				{
					this.AlbumsRows = null;
					IsRefreshing = true;
				}

				// Selected columns belong to the previous listing, so their flags are reset before
				// the list is emptied.
				if (this._selectedAlbums.Count > 0)
				{
					foreach (var a in this._selectedAlbums)
					{
						a.IsSelected = false;
					}
				}
				this._selectedAlbums?.Clear();
				// Only-folders mode keeps OK enabled even with nothing selected.
				this.HasSelection = _onlyFolders;

				var folderId = folder?.Id;
				var albumRows = new List<AlbumRow>();

				var cancellationToken = GetCancellationToken();
				var foldersResult = await App.RestClient.GetFolders(
					folderId,
					FoldersSorting.Alphabetic,
					SortDirection.Ascending,
					cancellationToken);
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				var row = new AlbumRow(AlbumRowType.First);
				// The add-folder button takes the first slot, so the first row holds it plus two
				// folders. For example, four folders give [add, F1, F2] and [F3, F4].
				row.Columns.Add(new AlbumColumn(DesktopStrings.add_folder, "", "", "", DateTime.MinValue, "", false, true, true));
					
				if (foldersResult.StatusCode == HttpStatusCode.OK && foldersResult.Result?.List != null)
				{

					foreach (var child in foldersResult.Result.List)
					{
						var column = new AlbumColumn(child.Label, child.FolderId, "", "", DateTime.MinValue,
							"", false, true, false);
						row.Columns.Add(column);
						// A full row is stored and a new one started, which caps every row at
						// three columns.
						if (row.Columns.Count == 3)
						{
							albumRows.Add(row);
							row = new AlbumRow(AlbumRowType.First);
						}
					}
				}

				// Appends the trailing partial row; because of the add button there is always at
				// least one folder row.
				if (row.Columns.Count > 0)
				{
					albumRows.Add(row);
				}

				if (!_onlyFolders)
				{
					// The root's null id is sent as an empty string.
					var albumsResult = await App.RestClient.GetLastAlbums(
						-1,
						folderId ?? string.Empty, null,
						FoldersSorting.Alphabetic,
						SortDirection.Ascending,
						cancellationToken);

					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}

					// Albums start a fresh row, so folders and albums never share a row, and the
					// add-album button leads this section.
					row = new AlbumRow(AlbumRowType.Third);
					row.Columns.Add(new AlbumColumn(DesktopStrings.add_album, "3", "", "", DateTime.MinValue,
						"", false, false, true));

					if (albumsResult.StatusCode== HttpStatusCode.OK && albumsResult.Result?.List != null)
					{

						foreach (var child in albumsResult.Result.List)
						{
							var column = new AlbumColumn(child.Label, child.Albumid, child.SortingKey, child.SortingType,
								Extensions.ToDateTimeFromUnix(child.PublicationDate), child.Covers?.Medium, false, false,
								false, child.Shared);
							row.Columns.Add(column);
							if (row.Columns.Count == 3)
							{
								albumRows.Add(row);
								row = new AlbumRow(AlbumRowType.Third);
							}
						}
					}

					if (row.Columns.Count > 0)
					{
						albumRows.Add(row);
					}
				}

                // When the fresh listing has as many rows as the cache, the rows are compared
                // column by column. If nothing differs the method returns early, leaving the
                // cached rows bound.
                if (useCache && folder.AlbumRows != null && folder.AlbumRows.Count == albumRows.Count)
                {
                    var isDifferent = false;
                    for(var i = 0; i < albumRows.Count; i++)
                    {
	                    var r1 = folder.AlbumRows[i];
	                    var r2 = albumRows[i];

	                    isDifferent |=
		                    !AreAlbumColumnsEqual(r1.First, r2.First) ||
		                    !AreAlbumColumnsEqual(r1.Second, r2.Second) ||
		                    !AreAlbumColumnsEqual(r1.Third, r2.Third) ||
		                    !AreAlbumColumnsEqual(r1.Fourth, r2.Fourth);
		                if (isDifferent)
		                {
			                break;
		                }
                    }

	                if (!isDifferent)
	                {
		                return;
	                }
                }

				// Storing the rows on the folder lets a later visit through the breadcrumbs show
				// them without waiting.
				folder.AlbumRows = albumRows;
				this.AlbumsRows = folder.AlbumRows;
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.ReloadData", e);
			}
			finally
			{
				// Runs on the cancellation returns as well, so the indicator never stays on.
				IsRefreshing = false;
			}
		}

		private async Task OnCreateAlbum()
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;
			try
			{
				// Create the album on the server
				var cancellationToken = GetCancellationToken();
				var parentFolderId = this.GetCurrentFolder().Id;
				// The root's empty Id is sent as a null parent.
				parentFolderId = string.IsNullOrEmpty(parentFolderId) ? null : parentFolderId;
				var albumResult = await App.RestClient.CreateAlbum(
					NewAlbumName, 
					parentFolderId,
					cancellationToken);
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				// Only 201 Created with a body counts as success; anything else keeps the popup
				// open with the error highlighted.
				if (albumResult.StatusCode != HttpStatusCode.Created || albumResult.Result == null)
				{
					this.HighlightError = true;
					return;
				}

				App.Analytics?.LogEvent("CreatedAlbum");
				this.ShowingCreateAlbum = false;
				this.HighlightError = false;
				// The cache is bypassed so the new album appears.
				await this.ReloadData(false);
			}
			catch (Exception e)
			{
				// Failures only highlight the error, and the popup stays open for another try.
				this.HighlightError = true;
			}
			finally
			{
				IsBusy = false;
			}
		}

		private void OnClosePopup()
		{
			ShowingCreateAlbum = false;
			ShowingCreateFolder = false;
		}

		private async Task OnCreateFolder()
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;
			try
			{
				// Create the folder on the server
				var cancellationToken = GetCancellationToken();
				var parentFolderId = this.GetCurrentFolder().Id;
				parentFolderId = string.IsNullOrEmpty(parentFolderId) ? null : parentFolderId;
				var folderResult = await App.RestClient.CreateFolder(
					NewFolderName,
					parentFolderId,
					cancellationToken);
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				if (folderResult.StatusCode != HttpStatusCode.Created || folderResult.Result == null)
				{
					this.HighlightError = true;
					return;
				}

				App.Analytics?.LogEvent("CreatedFolder");
				this.ShowingCreateFolder = false;
				this.HighlightError = false;

				// After creation the view moves into the new folder.
				var newStack = new List<NavigationFolder>(FolderStack);
				newStack.Add(new NavigationFolder(folderResult.Result.Label, folderResult.Result.FolderId));
				FolderStack = newStack;

				// Update the UI with the cached data
				await this.ReloadData();

				// Then update with new server data
				await this.ReloadData(false);
			}
			catch (Exception e)
			{
				this.HighlightError = true;
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Two columns count as equal when neither has an Id, including when both are null;
		/// otherwise Id, cover and label must match, with a null cover or label treated as empty.
		/// For example, two missing Fourth columns compare equal. An exception is logged and yields
		/// false.
		/// </summary>
		private bool AreAlbumColumnsEqual(AlbumColumn a, AlbumColumn b)
		{
			var result = false;
			try
			{
				if (a?.Id == null && b?.Id == null)
				{
					return true;
				}
				if ((a == null && b != null) || (a != null && b == null))
				{
					return false;
				}

				result = a.Id.Equals(b.Id) &&
				         (a.CoverUri ?? "").Equals(b.CoverUri ?? "") &&
				         (a.Label ?? "").Equals(b.Label ?? "");
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.AreAlbumColumnsEqual", e);
			}
			return result;
		}

		/// <summary>
		/// Only real folder columns lead deeper; add buttons and albums are ignored. The reload
		/// uses the cache, so a folder visited before appears at once.
		/// </summary>
		private async Task OnAlbumDoubleTapped(object parameter)
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;
			try
			{
				if (parameter is AlbumColumn column && !column.IsAddButton && column.IsFolder)
				{
					var newStack = new List<NavigationFolder>(FolderStack);
					newStack.Add(new NavigationFolder(column.Label, column.Id));
					FolderStack = newStack;

					// Update the UI with the cached data
					await this.ReloadData();
				}
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.OnAlbumDoubleTapped", e);
			}
			finally
			{
				IsBusy = false;
			}
		}


		private void OnAlbumTapped(object parameter)
		{
			if (IsBusy)
			{
				return;
			}
			IsBusy = true;
			try
			{
				if (parameter is AlbumColumn column)
				{
					// Add buttons open the matching create popup, and IsFolder tells the
					// add-folder button from the add-album one; both names are reset so CanCreate
					// starts false.
					if (column.IsAddButton)
					{
						if (column.IsFolder)
						{
							ShowingCreateFolder = true;
							HighlightError = false;
							NewAlbumName = string.Empty;
							NewFolderName = string.Empty;
						}
						else
						{
							ShowingCreateAlbum = true;
							HighlightError = false;
							NewAlbumName = string.Empty;
							NewFolderName = string.Empty;
						}
					}
					else if (!column.IsFolder || this._canSelectFolders)
					{
						// Folder columns reach this point only when folder selection is enabled.
						if (!this._multiSelection)
						{
							// In single-selection mode any other selected item is deselected and
							// the list is emptied first, so tapping the selected item again
							// toggles it off. For example, with A selected, tapping B leaves [B],
							// and tapping B again leaves the list empty.
							if (this._selectedAlbums.Count == 1 && this._selectedAlbums[0] != column)
							{
								this._selectedAlbums[0].IsSelected = false;
							}
							this._selectedAlbums.Clear();
						}
						column.IsSelected = !column.IsSelected;
						if (column.IsSelected)
						{
							this._selectedAlbums.Add(column);
						}
						else if (this._multiSelection)
						{
							// In single-selection mode the list is already empty here, so only
							// multi-selection needs the removal.
							this._selectedAlbums.Remove(column);
						}
						this.HasSelection = _onlyFolders || this._selectedAlbums.Count > 0;
					}
				}
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.OnAlbumTapped", e);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Removes the subscription and raises Closing with null arguments before leaving, either
		/// by navigating back or by closing and clearing the SettingsWindow instance.
		/// </summary>
		private void OnCancel()
		{
			if (IsBusy)
			{
				return;
			}

			WeakReferenceMessenger.Default.Unregister<SettingsWindowDeactivatedMessage>(this);
			Closing?.Invoke(this, null);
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

		/// <summary>
		/// Does not set IsBusy itself, only refuses while another command runs.
		/// </summary>
		private void OnOk()
		{
			if (IsBusy)
			{
				return;
			}
			try
			{
				var result = new StringBuilder();
				// Each entry appends its label, except the root with its empty Id, followed by the
				// separator. For example [root, Trips, Summer] gives
				// "<-|#|->Trips<-|#|->Summer<-|#|->", which SetStartingFolder can split back into
				// the same path.
				for (var i = 0; i < FolderStack.Count; i++)
				{
					var folder = FolderStack[i];
					if (!string.IsNullOrEmpty(folder.Id))
					{
						result.Append(folder.Label);
					}
					result.Append("<-|#|->");
				}

				// Navigation happens before the callback, and the callback is invoked whether or
				// not the page leaves.
				if (!_dontCloseOnOk && !_dontGoBack && Navigation.CanGoBack)
				{
					WeakReferenceMessenger.Default.Unregister<SettingsWindowDeactivatedMessage>(this);
					Closing?.Invoke(this, null);
					Navigation.GoBack();
				}
				_selectedCallback?.Invoke(result.ToString(), this._selectedAlbums);
			}
			catch (Exception e)
			{
				App.Analytics.LogException("AlbumSelectionViewModel.OnOk", e);
			}
		}

		#endregion
	}
}
