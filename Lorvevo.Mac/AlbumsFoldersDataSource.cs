/*
 * Feeds a collection view from a NavigationFolder: section 0 holds folder rows and section 1 holds
 * album rows, and section 1 is left out when only folders are wanted. Every item it creates is
 * subscribed to and kept in a list, so selection refreshes reach it and its handlers can all be
 * detached together. Item events are re-raised unchanged as this source's own events. SetData must
 * supply the folder before items are requested, because GetItem indexes its rows directly.
 */
using System;
using AppKit;
using System.Linq;
using Foundation;
using System.Collections.Generic;
using Lorvevo.Models;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac
{
	public class AlbumsFoldersDataSource : NSCollectionViewDataSource
	{
		private NavigationFolder _navigationFolder;
		private bool _onlyFolders;
		private string _headerCellId;

		public event EventHandler<AlbumColumn> AlbumClicked;
		public event EventHandler<AlbumColumn> AlbumDoubleClicked;
		public event EventHandler<FolderColumn> FolderClicked;
		public event EventHandler<FolderColumn> FolderDoubleClicked;

		/// <summary>
		/// Detaches both the handlers inside each item and this source's handlers on it, then
		/// forgets the items. Later RefreshSelection calls reach none of them until new items are
		/// created.
		/// </summary>
		public void UnHookEvents()
		{
			foreach (AlbumsFolderItem item in createdItems)
			{
				item.UnHookEvents();
				item.AlbumClicked -= Item_AlbumClicked;
				item.AlbumDoubleClicked -= Item_AlbumDoubleClicked;
				item.FolderClicked -= Item_FolderClicked;
				item.FolderDoubleClicked -= Item_FolderDoubleClicked;
			}
			createdItems.Clear();
		}

		public void RefreshSelection()
		{
			foreach (AlbumsFolderItem item in createdItems)
			{
				item.RefreshSelection();
			}
		}

		/// <summary>
		/// Grows by one on every GetItem call and is emptied only by UnHookEvents.
		/// </summary>
		private List<AlbumsFolderItem> createdItems = new List<AlbumsFolderItem>();

		public AlbumsFoldersDataSource(bool onlyFolders, string headerCellId) : base()
		{
			_onlyFolders = onlyFolders;
			_headerCellId = headerCellId;
		}

		public void SetOnlyFolders()
		{
			_onlyFolders = true;
		}

		public void SetData(NavigationFolder navigationFolder)
		{
			_navigationFolder = navigationFolder;
		}

		public override NSView GetView(NSCollectionView collectionView, NSString kind, NSIndexPath indexPath)
		{
			// The cast requires the header identifier to be registered for AlbumFoldersHeaderView.
			// Section 0 gets the folders caption and section 1 the albums caption.
			AlbumFoldersHeaderView view = (AlbumFoldersHeaderView)collectionView.MakeSupplementaryView(kind, _headerCellId, indexPath);
			if (indexPath.Section == 0)
			{
				view.SetText(DesktopStrings.album_selection_folders);
			}
			else if (indexPath.Section == 1)
			{
				view.SetText(DesktopStrings.album_selection_albums);
			}

			return view;
		}

		public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
		{
			AlbumsFolderItem item = new AlbumsFolderItem();

			item.AlbumClicked += Item_AlbumClicked;
			item.AlbumDoubleClicked += Item_AlbumDoubleClicked;
			item.FolderClicked += Item_FolderClicked;
			item.FolderDoubleClicked += Item_FolderDoubleClicked;

			// Any section other than 0 reads AlbumRows, and indexPath.Item indexes the row list
			// directly, so it must be within that list's count.
			if (indexPath.Section == 0)
			{
				item.SetFolderRow(_navigationFolder.FolderRows[(int)indexPath.Item]);
			}
			else
			{
				item.SetAlbumRow(_navigationFolder.AlbumRows[(int)indexPath.Item]);
			}

			createdItems.Add(item);
			return item;
		}

		void Item_AlbumClicked(object sender, AlbumColumn ac)
		{
			if (AlbumClicked != null)
				AlbumClicked(sender, ac);
		}

		void Item_AlbumDoubleClicked(object sender, AlbumColumn ac)
		{
			if (AlbumDoubleClicked != null)
				AlbumDoubleClicked(sender, ac);
		}

		void Item_FolderClicked(object sender, FolderColumn fc)
		{
			if (FolderClicked != null)
				FolderClicked(sender, fc);
		}

		void Item_FolderDoubleClicked(object sender, FolderColumn fc)
		{
			if (FolderDoubleClicked != null)
				FolderDoubleClicked(sender, fc);
		}

		public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
		{
			if (section == 0)
			{
				// Before SetData, the null-conditional yields null and the count falls back to 0,
				// giving an empty grid.
				var tot = _navigationFolder?.FolderRows.Count();
				return tot ?? 0;
			}
			else
			{
				var tot = _navigationFolder?.AlbumRows.Count();
				return tot ?? 0;
			}
		}

		public override nint GetNumberOfSections(NSCollectionView collectionView)
		{
			// For example, onlyFolders true yields one section (folders only), and false yields
			// two.
			return _onlyFolders ? 1 : 2;
		}

	}
}
