/*
 * Lets the user pick image files or a whole folder for a one-off upload, then asks for a
 * destination and queues the files. Both pickers pass their selection to a ChooseDestination
 * overload, which pushes the album selection screen and hands it a callback. When a destination is
 * chosen, the callback returns to the root screen and creates one upload transfer task. It then
 * stores one FileToTransfer per file with its MD5 checksum and opens the transfers window. The
 * file overload targets an album and the folder overload a storage folder; when the selection
 * screen raises Closed, it is popped.
 */
using System;

using CoreGraphics;
using CoreImage;
using CoreText;
using Foundation;
using ImageIO;
using Lorvevo.Desktop;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Mac.CustomViews;
using AppKit;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;

namespace Lorvevo.Mac
{
	[Register ("ManualUploadView")]
	public class ManualUploadView : NSView
	{
		public ManualUploadView (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public ManualUploadView (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			this.WantsLayer = true;
			this.Layer.BackgroundColor = NSColor.White.CGColor;

		}
	}

	[Register ("ManualUploadViewController")]
	public class ManualUploadViewController : BaseViewController
	{
		public ManualUploadViewController (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public ManualUploadViewController (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		public ManualUploadViewController() : base ("ManualUploadView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		private void Initialize()
		{
		}

		public new ManualUploadView View {
			get { return (ManualUploadView)base.View; }
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			lblTitle.StringValue = DesktopStrings.manual_mode_title;

			lblText.StringValue = DesktopStrings.manual_mode_click_to_open;

			btnCancel.SetText(DesktopStrings.cancel);
			btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
			btnCancel.Activated += BtnCancel_Activated;

			btnSelectFiles.SetText(DesktopStrings.manual_mode_select_files);
			btnSelectFiles.Activated += BtnSelectFiles_Activated;

			btnSelectFolder.SetText(DesktopStrings.manual_mode_select_folders);
			btnSelectFolder.Activated += BtnSelectFolder_Activated;
		}

		/// <summary>
		/// Accepts a single directory only. Utils.CreateTransfersForFolder builds its contents into
		/// FileToTransfer entries, rooted at the folder's own name, and these go to the folder
		/// overload of ChooseDestination.
		/// </summary>
		void BtnSelectFolder_Activated(object sender, EventArgs e)
		{
			if (this.IsBusy)
				return;

			this.IsBusy = true;
			try
			{
				var openPanel = new NSOpenPanel();
				openPanel.Title = "Choose single directory";
				openPanel.ShowsResizeIndicator = true;
				openPanel.ShowsHiddenFiles = false;
				openPanel.CanChooseFiles = false;
				openPanel.CanChooseDirectories = true;

				// RunModal returns 1 for the OK button; Cancel or any other result does nothing.
				if (openPanel.RunModal() == 1) {
					var url = openPanel.Url;
					if (url != null)
					{
						var withFoldersInfo = new DirectoryInfo(url.Path);
						var files = new List<FileToTransfer>();
						Utils.CreateTransfersForFolder(withFoldersInfo, withFoldersInfo.Name, files);

						ChooseDestination(files);
					}
				}

			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("ManualUploadViewController.SelectFolder", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		/// <summary>
		/// Keeps only non-null paths whose lowercased extension is in the image extension list, so
		/// photo.JPG counts as .jpg while notes.txt is dropped. The query is lazy: Count() runs it
		/// here, and the callback's loop runs it again over the captured list.
		/// </summary>
		public void ChooseDestination(List<string> files)
		{
			var imgFiles = files?.Where(x => x != null && Lorvevo.Utils.ImageExtensions.Contains(Path.GetExtension(x).ToLowerInvariant()));
			if (imgFiles == null || imgFiles.Count() == 0)
			{
				SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.manual_mode_no_image_files);
				return;
			}

			// The push has to come first, because the cast below reads the new screen from
			// CurrentViewController.
			SettingsWindowController.PushViewController("AlbumSelectionVC");

			// Stored as an Action, this async lambda runs as async void once a destination is
			// chosen, after the button handler's try/finally has ended. It gives every file the
			// first selected album's Id, so albumSelection needs at least one entry.
			Action<string, List<AlbumColumn>, List<FolderColumn>> callback = async (string destinationPath, List<AlbumColumn> albumSelection, List<FolderColumn> folderSelection) =>
			{
				SettingsWindowController.PopToRootViewController();
				destinationPath += albumSelection[0].Label;

				var userPrefs = await AppDelegate.GetCurrentUserPrefs();
				int transferTaskId = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, false, -1, userPrefs.UserEmail);

				foreach (var x in imgFiles)
				{
					// A file that cannot be opened keeps a null checksum and is still queued.
					string checksum = null;
					var file = new FileInfo(x);
					try
					{
						using var fs = file.OpenRead();
						checksum = Lorvevo.Utils.GetMd5Checksum(fs);
						fs.Close();
					}
					catch (Exception)
					{
					}

					var f = new FileToTransfer()
					{
						TransferTaskId = transferTaskId,
						FileToSyncId = -1,
						FolderToSyncId = -1,
						User = userPrefs.UserEmail,
						FileName = file.Name,
						Checksum = checksum,
						LocalFolderPath = file.Directory.FullName,
						RemoteFolderPath = null,
						RemoteAlbumName = null,
						RemoteAlbumId = albumSelection[0].Id,
						RemoteFileId = null,
						DatabasePath = null,
						CreatedDate = DateTime.UtcNow
					};
					await AppDelegate.Database.AddFileToTransfer(f);
				}

				AppDelegate.OpenTransfersWindow();

				// Notifies registered recipients that the transfer queue changed, after all rows
				// are stored.
				WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
			};

			var destinationSelectionVC = (AlbumSelectionViewController)SettingsWindowController.CurrentViewController;
			destinationSelectionVC.SetTitleBar(DesktopStrings.album_selection_select_destination);
			destinationSelectionVC.SetSelectedCallback(callback);
			// SafeFireAndForget lets this method return while the starting-folder load is still
			// running.
			destinationSelectionVC.SetStartingFolder(null).SafeFireAndForget();
			destinationSelectionVC.Closed += AlbumSelection_Closed;
		}


		/// <summary>
		/// Handles folder uploads. The selection screen is limited to folders with folder selection
		/// enabled, and each transfer already carries a RemoteFolderPath from the folder walk.
		/// </summary>
		public void ChooseDestination(List<FileToTransfer> transfers)
		{
			if (transfers == null || transfers.Count() == 0)
			{
				SettingsWindowController.ShowInfoPopup(DesktopStrings.error, DesktopStrings.manual_mode_no_image_files);
				return;
			}

			SettingsWindowController.PushViewController("AlbumSelectionVC");

			Action<string, List<AlbumColumn>, List<FolderColumn>> callback = async (string destinationPath, List<AlbumColumn> albumSelection, List<FolderColumn> folderSelection) =>
			{
				SettingsWindowController.PopToRootViewController();
				// With no folder selected, destinationPath stays as the callback received it.
				if (folderSelection != null && folderSelection.Count > 0) {
					destinationPath += folderSelection[0].Label;
				}

				var userPrefs = await AppDelegate.GetCurrentUserPrefs();
				int transferTaskId = await AppDelegate.Database.AddTransferTask("", TransferType.Upload, false, -1, userPrefs.UserEmail);

				foreach (var f in transfers)
				{
					try
					{
						using var fs = new FileInfo(Path.Combine(f.LocalFolderPath, f.FileName)).OpenRead();
						var checksum = Lorvevo.Utils.GetMd5Checksum(fs);
						f.Checksum = checksum;
						fs.Close();
					}
					catch(Exception)
					{
					}

					f.TransferTaskId = transferTaskId;
					f.User = userPrefs.UserEmail;
					// For example, a destination of /root/ with folder Photos and a transfer path
					// of Trip/Day1 yields /root/Photos<-|#|->Trip/Day1.
					f.RemoteFolderPath = destinationPath + "<-|#|->" + f.RemoteFolderPath; //merge destination storage folder and transfer folder
					await AppDelegate.Database.AddFileToTransfer(f);
				}

				AppDelegate.OpenTransfersWindow();

				WeakReferenceMessenger.Default.Send(new TransfersQueueUpdatedMessage());
			};

			var destinationSelectionVC = (AlbumSelectionViewController)SettingsWindowController.CurrentViewController;
			destinationSelectionVC.SetOnlyFolders();
			destinationSelectionVC.EnableFolderSelection();
			destinationSelectionVC.SetTitleBar(DesktopStrings.album_selection_select_destination);
			destinationSelectionVC.SetSelectedCallback(callback);
			destinationSelectionVC.SetStartingFolder(null).SafeFireAndForget();
			destinationSelectionVC.Closed += AlbumSelection_Closed;
		}

		/// <summary>
		/// Detaches itself before popping, so the handler does not stay attached to the discarded
		/// selection screen.
		/// </summary>
		void AlbumSelection_Closed(object sender, EventArgs e)
		{
			((AlbumSelectionViewController)sender).Closed -= AlbumSelection_Closed;
			SettingsWindowController.PopViewController();
		}

		void BtnSelectFiles_Activated(object sender, EventArgs e)
		{
			if (this.IsBusy)
				return;

			this.IsBusy = true;
			try
			{
				var openPanel = new NSOpenPanel();
				openPanel.Title = "Choose files";
				openPanel.ShowsResizeIndicator = true;
				openPanel.ShowsHiddenFiles = false;
				openPanel.CanChooseFiles = true;
				openPanel.CanChooseDirectories = false;
				openPanel.AllowsMultipleSelection = true;

				// Multiple selection is allowed, and each chosen URL's file system path goes to
				// the image-filtering overload.
				if (openPanel.RunModal() == 1 && openPanel.Urls != null) {
					ChooseDestination(openPanel.Urls.Select(x => x.Path).ToList());
				}

			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("ManualUploadViewController.SelectFiles", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		/// <summary>
		/// Leaves manual upload by popping this screen.
		/// </summary>
		void BtnCancel_Activated (object sender, EventArgs e)
		{
			if (this.IsBusy)
				return;
			this.IsBusy = true;
			try
			{
				SettingsWindowController.PopViewController();

			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("ManualUploadViewController.Cancel", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		[Outlet]
		BackgroundButton btnCancel { get; set; }

		[Outlet]
		BackgroundButton btnSelectFiles { get; set; }

		[Outlet]
		BackgroundButton btnSelectFolder { get; set; }

		[Outlet]
		NSTextField lblText { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		/// <summary>
		/// Disposes each connected outlet and clears its reference; the null checks skip outlets
		/// that were never connected.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (lblText != null) {
				lblText.Dispose ();
				lblText = null;
			}

			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}

			if (btnSelectFiles != null) {
				btnSelectFiles.Dispose ();
				btnSelectFiles = null;
			}

			if (btnSelectFolder != null) {
				btnSelectFolder.Dispose ();
				btnSelectFolder = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}
		}
	}
}
