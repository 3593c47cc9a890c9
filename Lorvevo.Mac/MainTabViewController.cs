/*
 * Hosts the signed-in screen: a row of tab buttons swaps child controllers, created fresh from the
 * storyboard on each switch, into the viewMain container, while a header shows the user's name,
 * space name and avatar. ViewDidLoad wires the buttons, opens the backup preferences tab and
 * starts Load, which fetches user info and then resumes download tasks. Before a switch, a
 * controller that reports unsaved changes triggers a confirm popup that can save them first.
 * Settings and backup preferences receive a callback that temporarily replaces the current tab
 * with a folder picker and restores the same controller when the picker closes.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;
using System.Threading.Tasks;
using System.Collections.Generic;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    public partial class MainTabViewController : BaseViewController
    {
        /// <summary>
        /// Assigned in Initialize, so it refers to the most recently constructed instance.
        /// </summary>
        public static MainTabViewController Instance { get; private set; }

        /// <summary>
        /// After fetching stuff like the user pic, ... this event will be run
        /// </summary>
        public event EventHandler InitializedUserInfo;

        /// <summary>
        /// These read back from the header controls and return null before the outlets are
        /// connected.
        /// </summary>
        public string Username => lblUserName?.StringValue;

        public string Spacename => btnSpacename?.TextValue;

        public NSImage AvatarImage => imgAvatar?.Image;

        public NSViewController CurrentTabController => _currentVC;

        private NSView _currentView;

        private NSViewController _currentVC;

        /// <summary>
        /// Holds the tab controller that was showing when the folder picker opened, so closing the
        /// picker can put it back.
        /// </summary>
        private NSViewController _previousVC;

        #region Constructors

        // Called when created from unmanaged code
        public MainTabViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainTabViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public MainTabViewController() : base("MainTabView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            Instance = this;
        }

        public new MainTabView View => (MainTabView)base.View;

        #endregion

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Do any additional setup after loading the view.
            ((TabButton)btnAccount).SetTitle(Lorvevo.Desktop.Resources.DesktopStrings.desktop_tab_account);
            ((TabButton)btnBackupPreferences).SetTitle(Lorvevo.Desktop.Resources.DesktopStrings.desktop_tab_backup_preferences);
            ((TabButton)btnManualMode).SetTitle(Lorvevo.Desktop.Resources.DesktopStrings.desktop_tab_manual_transfers);
            ((TabButton)btnSettings).SetTitle(Lorvevo.Desktop.Resources.DesktopStrings.desktop_tab_settings);

            btnAccount.Activated += BtnAccount_Activated;
            btnBackupPreferences.Activated += BtnBackupPreferences_Activated;
            btnManualMode.Activated += BtnManualMode_Activated;
            btnSettings.Activated += BtnSettings_Activated;

            lblUserName.LineBreakMode = NSLineBreakMode.TruncatingTail;
            lblUserName.StringValue = string.Empty;
            btnSpacename.Activated += BtnSpacename_Activated;
            btnSpacename.TextLabel.StringValue = string.Empty;

            // Calls the handler directly to show the default tab; IsBusy is still false here, so
            // the busy check does not block it.
            BtnBackupPreferences_Activated(btnBackupPreferences, null);
            imgAvatar.WantsLayer = true;
            // Requires WantsLayer above, which creates the layer that receives the corner radius.
            imgAvatar.Layer.CornerRadius = 23;
            Load();
        }

        /// <summary>
        /// GetUserInfo catches its own exceptions and returns normally on cancellation, so download
        /// tasks are resumed after the fetch whether or not it succeeded.
        /// </summary>
        private async void Load()
        {
            await GetUserInfo();
            await AppDelegate.Instance.ResumeDownloadTasks();
        }

        private void BtnSpacename_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                AppDelegate.Instance.OpenMySpace();
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabViewController.MySpaceClick", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Select the required tab: 0 for Backup
        /// </summary>
        public void SelectTab(int idx)
        {
            // Values other than 0 and 1 do nothing; switching goes through the button handlers, so
            // the busy check and the unsaved-changes prompt still apply.
            if (idx == 0)
            {
                if (_currentVC == null || !(_currentVC is BackupPreferencesViewController))
                {
                    BtnBackupPreferences_Activated(btnBackupPreferences, null);
                }
            }
            else if (idx == 1)
            {
                if (_currentVC == null || !(_currentVC is ManualModeViewController))
                {
                    BtnManualMode_Activated(btnManualMode, null);
                }
            }
        }

        /// <summary>
        /// Gets the account and spacename info
        /// </summary>
        private async Task GetUserInfo()
        {
            try
            {
                // The stored space name is shown before the request, so the header is filled even
                // if the fetch fails.
                var spaceName = AppDelegate.AppSettings.Get<string>("space_name", "");
                btnSpacename.Setup(spaceName, "BeVietnam-Thin", 12, LorvevoColors.OkColor, 166);

                // Cancels any earlier fetch still running; a cancelled fetch returns before
                // raising InitializedUserInfo.
                var ct = GetCancellationToken(false);
                var response = await AppDelegate.RestClient.GetUserInfo(ct);

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // A null response or any status other than OK leaves the header as it is, but
                // InitializedUserInfo is still raised below.
                if (response?.Result != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var userInfo = response.Result;

                    // Joins trimmed first and last names: FirstName " Ann " with no LastName gives
                    // "Ann ", trimmed to "Ann"; with both empty the result is empty.
                    string userName = string.Empty;
                    if (!string.IsNullOrEmpty(userInfo.FirstName))
                    {
                        userName = userInfo.FirstName.Trim() + " ";
                    }

                    if (!string.IsNullOrEmpty(userInfo.LastName))
                    {
                        userName += userInfo.LastName.Trim();
                    }

                    lblUserName.StringValue = userName.Trim();
                    // SizeToFit makes the label's width match the name text, which the width
                    // calculation below depends on.
                    lblUserName.SizeToFit();

                    var spacenameWidth = Math.Max(btnSpacename.TextLabel.Frame.Width, lblUserName.Frame.Width);
                    //Set the maximum
                    spacenameWidth = Math.Min(156, spacenameWidth);
                    // Worked example: label widths 100 and 80 give a width of 100, diff 56 and x
                    // 602, so the space name starts at 597 and the user name at 602; anything
                    // wider than 156 is capped and gives x 546.
                    var diff = 156 - spacenameWidth;

                    var x = 546 + diff; // the "spacename" label will be aligned to the right with max width 156, and default position x=546

                    // Align Spacename label to the right
                    // Always move 5px to the left so it doesn't touch the right edge
                    btnSpacename.Frame = new CGRect(x - 5, string.IsNullOrEmpty(userName) ? btnSpacename.Frame.Y + 11 : btnSpacename.Frame.Y, Math.Min(166, btnSpacename.Frame.Width), btnSpacename.Frame.Height);

                    // When the name is empty, the space name above is shifted 11 points in Y to
                    // take the empty line; the user name label is capped at 156 wide while the
                    // space name button is capped at 166.
                    lblUserName.Frame = new CGRect(x, lblUserName.Frame.Y, Math.Min(156, lblUserName.Frame.Width), lblUserName.Frame.Height);

                    if (!string.IsNullOrEmpty(userInfo.Avatars?.Default))
                    {
                        // Appends a fixed default query to the avatar URL; the image is loaded
                        // off the main thread and only assigned to the view after the await.
                        NSImage avatar = null;
                        await Task.Run(() => { avatar = new NSImage(NSUrl.FromString(userInfo.Avatars.Default + "?default=2")); });
                        imgAvatar.Image = avatar;
                    }
                    else
                    {
                        imgAvatar.Image = null;
                    }
                }

                // Raised after a successful or non-OK response, but not after cancellation or an
                // exception.
                InitializedUserInfo?.Invoke(this, null);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabViewController.GetUserInfo", ex);
            }
        }

        /// <summary>
        /// Each tab handler follows the same pattern: the busy flag blocks re-entry while the
        /// switch runs, and failures are logged under a tab-specific name.
        /// </summary>
        private void BtnSettings_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                CheckChangesAndChangeTab((NSButton)sender, "SettingsVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.Settings", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Check if the current ViewController has any unsaved changes. If yes, ask the user, if no, simply go ahead
        /// </summary>
        private void CheckChangesAndChangeTab(NSButton sender, string pageName)
        {
            // Clicking the tab that is already selected does nothing, so the current controller
            // and its edits are kept; the cast requires each tab outlet to be a TabButton.
            if (((TabButton)sender).Selected)
            {
                return;
            }

            if (_currentVC != null)
            {
                // Only a controller implementing ISettingsChanger with HasChanges true triggers
                // the prompt; any other controller is replaced straight away.
                if (_currentVC is ISettingsChanger vc && vc.HasChanges)
                {
                    void confirmCallback()
                    {
                        vc.SaveChanges();
                        ChangeTab(sender, pageName);
                    }

                    // This choice switches tabs without saving, so the pending changes go with the
                    // replaced controller.
                    void otherCallback()
                    {
                        ChangeTab(sender, pageName);
                    }

                    SettingsWindowController.ShowConfirmPopup(Lorvevo.Desktop.Resources.DesktopStrings.save_changes_confirm, confirmCallback, otherCallback);
                    return;
                }
            }

            ChangeTab(sender, pageName);
        }

        /// <summary>
        /// Changes to a given tab
        /// </summary>
        /// <param name="pageName">passed to InstantiateControllerWithIdentifier</param>
        private void ChangeTab(NSButton sender, string pageName)
        {
            // The previous tab's view is removed first so only one child view sits in viewMain.
            _currentView?.RemoveFromSuperview();
            // Every switch creates a new controller from the storyboard, so a tab does not keep
            // state from its previous visit.
            var vc = (NSViewController)Storyboard.InstantiateControllerWithIdentifier(pageName);
            _currentVC = vc;
            _currentView = vc.View;

            ((TabButton)btnSettings).Selected = btnSettings == sender;
            ((TabButton)btnManualMode).Selected = btnManualMode == sender;
            ((TabButton)btnBackupPreferences).Selected = btnBackupPreferences == sender;
            ((TabButton)btnAccount).Selected = btnAccount == sender;

            // By this point only the sender's tab button is marked selected, the others cleared.
            viewMain.AddSubview(_currentView);

            // Set up the vc
            if (pageName.Equals("SettingsVC"))
            {
                // These two screens get OpenSpaceFolderPicker as their folder-editing callback;
                // the casts require the storyboard identifiers to map to these controller types.
                var controller = (SettingsViewController)_currentVC;
                controller.EditDefaultUpload = OpenSpaceFolderPicker;
            }
            else if (pageName.Equals("BackupPreferencesVC"))
            {
                var controller = (BackupPreferencesViewController)_currentVC;
                controller.EditDestination = OpenSpaceFolderPicker;
            }
        }

        private void BtnManualMode_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                CheckChangesAndChangeTab((NSButton)sender, "ManualModeVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.ManualMode", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnBackupPreferences_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                CheckChangesAndChangeTab((NSButton)sender, "BackupPreferencesVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.BackupPrefs", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void OpenSpaceFolderPicker(
            Action<string, List<AlbumColumn>, List<FolderColumn>> selectedCallback, 
            string startingFolder = null)
        {
            // Remembers the tab controller to restore; its view is detached but the controller
            // itself is kept through _previousVC.
            _previousVC = _currentVC;
            _currentView?.RemoveFromSuperview();

            var vc = (AlbumSelectionViewController)Storyboard.InstantiateControllerWithIdentifier("AlbumSelectionVC");
            vc.SetSelectedCallback(selectedCallback);
            vc.EnableFolderSelection();
            vc.SetOnlyFolders();
            // viewMain stays empty while the starting folder is being set, and the picker view is
            // only added after this await completes.
            await vc.SetStartingFolder(startingFolder);
            vc.Closed += AlbumSelection_Closed;
            _currentVC = vc;
            _currentView = vc.View;

            viewMain.AddSubview(_currentView);
        }

        private void AlbumSelection_Closed(object sender, EventArgs e)
        {
            var controller = (AlbumSelectionViewController)sender;
            // Unsubscribes from the closed picker, then reattaches the same tab controller
            // instance that was showing before, with its state unchanged.
            controller.Closed -= AlbumSelection_Closed;
            _currentView?.RemoveFromSuperview();
            _currentVC = _previousVC;
            _currentView = _currentVC.View;
            viewMain.AddSubview(_currentView);
        }

        private void BtnAccount_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                CheckChangesAndChangeTab((NSButton)sender, "AccountVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("MainTabVC.Account", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
