/*
 * Drives the manual transfers screen, where each button pushes another page onto
 * SettingsWindowController. Upload and help only push a page. Download pushes an album picker and
 * hands it a callback that pushes the downloads page with the chosen source path, albums and
 * folders. It also listens for the picker's Closed event to navigate back. RequestDownload runs
 * the same download path but marks that closing the picker should return to the root screen
 * instead of going back one step. The handlers share IsBusy: while it is set, a handler returns
 * without doing anything, and each handler clears it in finally.
 */
using AppKit;
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;

namespace Lorvevo.Mac
{
    [Register("ManualModeViewController")]
    public class ManualModeViewController : BaseViewController
    {
        /// <summary>
        /// Set only by RequestDownload and cleared when the album picker closes, or when no picker
        /// opens, so one close decides between a single pop and a pop to root.
        /// </summary>
        private bool _popToRoot;

        public ManualModeViewController (nint handle) : base (handle)
        {
            Initialize();
        }

        [Export("initWithCoder:")]
        public ManualModeViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// Loads the view from the ManualModeView nib in the main bundle.
        /// </summary>
        public ManualModeViewController() : base("ManualModeView", NSBundle.MainBundle)
        {
            Initialize ();
        }

        private void Initialize ()
        {
        }

        /// <summary>
        /// Hides the base View with a typed one. The cast throws InvalidCastException if the loaded
        /// view is not a ManualModeView.
        /// </summary>
        public new ManualModeView View { get { return (ManualModeView)base.View; } }

        /// <summary>
        /// Fills the labels and button texts from DesktopStrings and subscribes the three click
        /// handlers. The outlets must already be connected here, or these lines throw.
        /// </summary>
        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.manual_transfers_title;
            lblSubtitle.StringValue = DesktopStrings.manual_transfers_text;

            btnUpload.SetText(DesktopStrings.manual_transfers_upload);
            btnUpload.Activated += BtnUpload_Activated;

            btnDownload.SetText(DesktopStrings.manual_transfers_download);
            btnDownload.Activated += BtnDownload_Activated;

            btnHelp.Activated += BtnHelp_Activated;
        }

        private void BtnHelp_Activated(object? sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;

            try
            {
                // The Setup call on the next line casts CurrentViewController, so it relies on
                // this push having made the help page current. A failed push or cast ends in the
                // catch and is only logged.
                SettingsWindowController.PushViewController("HelpVC");
                ((HelpViewController)SettingsWindowController.CurrentViewController).Setup(DesktopStrings.help_manual_title, DesktopStrings.help_manual_text, "manual_image", 135, 124);
                btnHelp.MouseExited(null);
            }
            catch (Exception exception)
            {
                AppDelegate.Analytics.LogException(nameof(ManualModeViewController) + ".Help", exception);
            }
            finally
            {
                // Cleared even after an exception, so later clicks are not ignored for good.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens the download picker from code. The handler it calls clears the flag again if
        /// opening the picker fails.
        /// </summary>
        public void RequestDownload()
        {
            // While busy no picker opens, so the flag is not set.
            if (IsBusy)
            {
                return;
            }
            _popToRoot = true;
            // Passes null sender and arguments; the handler reads neither.
            BtnDownload_Activated(null, null);
        }

        private void BtnDownload_Activated(object? sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;

            try
            {
                SettingsWindowController.PushViewController("AlbumSelectionVC");
                // Runs when the picker reports a selection. The downloads page is read from
                // CurrentViewController right after its push, the same pattern used for the picker
                // below.
                Action<string, List<AlbumColumn>, List<FolderColumn>> callback = async (sourcePath, selectedAlbums, selectedFolders) =>
                {
                    SettingsWindowController.PushViewController("ManualDownloadsVC");
                    var downloadsVc = ((Mac.ViewControllers.ManualDownloadsViewController)SettingsWindowController.CurrentViewController);
                    downloadsVc.SetSourcePath(sourcePath);
                    downloadsVc.SetSelectedAlbums(selectedAlbums);
                    downloadsVc.SetSelectedFolders(selectedFolders);
                };
                // Read right after the push, when CurrentViewController is the picker just shown.
                var albumSelectionVc = (AlbumSelectionViewController)SettingsWindowController.CurrentViewController;
                albumSelectionVc.SetSelectedCallback(callback);
                albumSelectionVc.SetTitleBar(DesktopStrings.album_selection_select_download);
                albumSelectionVc.EnableMultiSelection();
                albumSelectionVc.EnableFolderSelection();
                albumSelectionVc.DontCloseOnOk();
                // AlbumSelection_Closed detaches this handler, so each picker instance reaches
                // this controller at most once.
                albumSelectionVc.Closed += AlbumSelection_Closed;
                btnDownload.MouseExited(null);
            }
            catch (Exception exception)
            {
                // No picker will close after a failure, so the flag is cleared here to keep it
                // from turning a later plain download into a pop to root.
                _popToRoot = false;
                AppDelegate.Analytics.LogException(nameof(ManualModeViewController) + ".Download", exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The sender is cast to the picker to unsubscribe. A null sender would throw
        /// NullReferenceException at the unsubscribe.
        /// </summary>
        private void AlbumSelection_Closed(object? sender, EventArgs e)
        {
            ((AlbumSelectionViewController)sender).Closed -= AlbumSelection_Closed;

            // For example, after RequestDownload the flag is true and every page down to the root
            // is popped. After a button click it is false and only one page is popped.
            if (_popToRoot)
            {
                SettingsWindowController.PopToRootViewController();
            }
            else
            {
                SettingsWindowController.PopViewController();
            }
            // Reset after either branch, so the next download pops one page unless RequestDownload
            // sets the flag again.
            _popToRoot = false;
        }

        private void BtnUpload_Activated(object? sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;

            try
            {
                // Upload needs no setup beyond the push, unlike the help and download pages.
                SettingsWindowController.PushViewController("ManualUploadVC");
                btnUpload.MouseExited(null);
            }
            catch (Exception exception)
            {
                AppDelegate.Analytics.LogException(nameof(ManualModeViewController) + ".Upload", exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Outlets are filled from the nib by name, so each property name must match its
        /// connection.
        /// </summary>
        [Outlet]
        private BackgroundButton btnDownload { get; set; }

        [Outlet]
        private HoverButton btnHelp { get; set; }

        [Outlet]
        private BackgroundButton btnUpload { get; set; }

        [Outlet]
        private NSTextField lblSubtitle { get; set; }

        [Outlet]
        private NSTextField lblTitle { get; set; }

        /// <summary>
        /// Disposes each outlet's native wrapper and nulls the property. The null checks make a
        /// second call do nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (btnDownload != null)
            {
                btnDownload.Dispose();
                btnDownload = null;
            }

            if (btnUpload != null)
            {
                btnUpload.Dispose();
                btnUpload = null;
            }

            if (btnHelp != null)
            {
                btnHelp.Dispose();
                btnHelp = null;
            }

            if (lblSubtitle != null)
            {
                lblSubtitle.Dispose();
                lblSubtitle = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }
        }
    }
}
