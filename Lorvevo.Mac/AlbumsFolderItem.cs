/*
 * Shows one row of up to three album or folder buttons inside a collection-view item and passes
 * their clicks on as typed events. A row is supplied with SetAlbumRow or SetFolderRow before the
 * view loads. LoadView then builds a 700x50 view and places a 228-wide button for each non-null
 * column at x offsets 0, 236 and 472. Album buttons can later swap their placeholder for a cover
 * image loaded off the calling thread. UnHookEvents detaches the button handlers when the item is
 * discarded.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Models;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Services;
using System.Threading.Tasks;

namespace Lorvevo.Mac
{
	public class AlbumsFolderItem : NSCollectionViewItem
	{
		private AlbumRow _albumRow;
		private FolderRow _folderRow;

		public event EventHandler<AlbumColumn> AlbumClicked;
		public event EventHandler<AlbumColumn> AlbumDoubleClicked;
		public event EventHandler<FolderColumn> FolderClicked;
		public event EventHandler<FolderColumn> FolderDoubleClicked;

		/// <summary>
		/// Handlers are detached only from subviews that are AlbumFolderButton instances, which are
		/// the only views the two SetButtonFrom methods add.
		/// </summary>
		public void UnHookEvents()
		{
			foreach (var sub in View.Subviews)
			{
				if (sub is AlbumFolderButton button)
				{
					button.Clicked -= Btn_Clicked;
					button.DoubleClicked -= Btn_DoubleClicked;
				}
			}
		}

		/// <summary>
		/// The two setters exclude each other: setting one row clears the other, so LoadView builds
		/// only one kind of button.
		/// </summary>
		public void SetAlbumRow(AlbumRow row)
		{
			_albumRow = row;
			_folderRow = null;
		}

		public void SetFolderRow(FolderRow row)
		{
			_albumRow = null;
			_folderRow = row;
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
		}

		public override void LoadView()
		{
			View = new NSView(new CGRect(0, 0, 700, 50));

			// First is used without a null check, while Second and Third are skipped when null.
			// For example, a row with two albums gets buttons at x 0 and 236 only.
			if(_albumRow != null)
			{
				// Setup is started without awaiting it. The button is added synchronously, before
				// the method's first await, so it is already in the view when LoadView returns.
				SetButtonFromAlbumColumn(_albumRow.First, 0).SafeFireAndForget();
				if (_albumRow.Second != null)
					SetButtonFromAlbumColumn(_albumRow.Second, 236).SafeFireAndForget();
				if (_albumRow.Third != null)
					SetButtonFromAlbumColumn(_albumRow.Third, 472).SafeFireAndForget();
			}
			else if (_folderRow != null)
			{
				SetButtonFromFolderColumn(_folderRow.First, 0).SafeFireAndForget();
				if (_folderRow.Second != null)
					SetButtonFromFolderColumn(_folderRow.Second, 236).SafeFireAndForget();
				if (_folderRow.Third != null)
					SetButtonFromFolderColumn(_folderRow.Third, 472).SafeFireAndForget();
			}
		}

		public void RefreshSelection()
		{
			foreach (var s in View.Subviews)
			{
				var btn = s as AlbumFolderButton;
				if (btn != null)
					btn.RefreshSelection();
			}
		}

		async Task SetButtonFromAlbumColumn(AlbumColumn albumColumn, int xPos)
		{
			var btn = new AlbumFolderButton(new CGRect(xPos, 0, 228, 50));
			btn.Clicked += Btn_Clicked;
			btn.DoubleClicked += Btn_DoubleClicked;
			btn.SetAlbumColumn(albumColumn);
			View.AddSubview(btn);
			if(albumColumn.IsAddButton)
			{
				btn.SetImage(NSImage.ImageNamed("add_album"), 37, 34);
			}
			else
			{
				btn.SetImage(NSImage.ImageNamed("album"), 38, 32);
				if (!string.IsNullOrEmpty(albumColumn.CoverUri))
				{
					NSImage img = null;
					// The NSImage is built from the cover URI on a thread-pool thread so LoadView
					// is not held up while it loads. The placeholder album image stays until then.
					await Task.Run(() =>
					{
						img = new NSImage(NSUrl.FromString(albumColumn.CoverUri));
					});

					try
					{
						btn?.SetImage(img, 39, 32);
					}
					catch (Exception)
					{
						// Nothing really
					}
				}
			}
		}

		async Task SetButtonFromFolderColumn(FolderColumn folderColumn, int xPos)
		{
			var btn = new AlbumFolderButton(new CGRect(xPos, 0, 228, 50));
			btn.Clicked += Btn_Clicked;
			btn.DoubleClicked += Btn_DoubleClicked;
			btn.SetFolderColumn(folderColumn);
			View.AddSubview(btn);
			if (folderColumn.IsAddButton)
			{
				btn.SetImage(NSImage.ImageNamed("add_folder"), 38, 34);
			}
			else
			{
				btn.SetImage(NSImage.ImageNamed("folder"), 37, 32);
			}
		}

		void Btn_Clicked(object sender, EventArgs e)
		{
			// The event is chosen by which column the button holds: a non-null AlbumColumn raises
			// AlbumClicked, otherwise FolderClicked is raised with FolderColumn.
			var button = (AlbumFolderButton)sender;
			if (button.AlbumColumn != null)
			{
				if (AlbumClicked != null)
					AlbumClicked(sender, button.AlbumColumn);
			}
			else
			{
				if (FolderClicked != null)
					FolderClicked(sender, button.FolderColumn);
			}
		}

		void Btn_DoubleClicked(object sender, EventArgs e)
		{
			var button = (AlbumFolderButton)sender;
			if (button.AlbumColumn != null)
			{
				if (AlbumDoubleClicked != null)
					AlbumDoubleClicked(sender, button.AlbumColumn);
			}
			else
			{
				if (FolderDoubleClicked != null)
					FolderDoubleClicked(sender, button.FolderColumn);
			}
		}
	}
}
