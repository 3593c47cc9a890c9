/*
 * Shows and edits the user's settings: default upload destination, default download folder, launch
 * at startup and status badges. ViewDidLoad sets texts and handlers and starts Init, which loads
 * the stored preferences into the fields. Edits change only the two path fields and the controls,
 * and each one enables the Save button; that enabled state is the dirty flag read by HasChanges.
 * SaveChanges writes everything back to the preferences and to shared user defaults, then disables
 * Save again.
 */
using System;
using System.Threading.Tasks;
using Foundation;
using AppKit;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac
{
	[Register ("SettingsViewController")]
	public partial class SettingsViewController : BaseViewController, ISettingsChanger
	{
        /// <summary>
        /// Stored upload destination, still holding the marker that is shown as a backslash; it is
        /// saved as is.
        /// </summary>
        string _defaultUpload;
        string _defaultDownload;

        /// <summary>
        /// Supplied by the owner and invoked with a callback that receives the chosen path and
        /// selections; it must be set before the upload Edit button is pressed.
        /// </summary>
        public BackupPreferencesViewController.EditDestinationDelegate EditDefaultUpload { get; set; }

        #region Constructors

        // Called when created from unmanaged code
        public SettingsViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public SettingsViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public SettingsViewController() : base("SettingsView", NSBundle.MainBundle)
        {
            Initialize();
        }

        void Initialize() {

        }
        #endregion

        public new SettingsView View
        {
            get
            {
                return (SettingsView)base.View;
            }
        }

		public override void ViewDidLoad() {
			base.ViewDidLoad();

            lblTitle.StringValue = DesktopStrings.desktop_settings_title;
            lblStartup.StringValue = DesktopStrings.desktop_settings_startup;
            lblStatusIcons.StringValue = DesktopStrings.desktop_settings_icon_status;

            cbStartup.CheckedChanged += CbStartup_CheckedChanged;
            cbStatusIcons.CheckedChanged += CbStatusIcons_CheckedChanged;

            lblDefaultUploadTitle.StringValue = DesktopStrings.desktop_default_destination;
            Utils.SetLineSpacing(lblDefaultUploadTitle, 4, 17);
            lblDefaultUpload.StringValue = string.Empty;
            lblDefaultDownloadsTitle.StringValue = DesktopStrings.desktop_default_download;
            Utils.SetLineSpacing(lblDefaultDownloadsTitle, 4, 17);
            lblDefaultDownload.StringValue = string.Empty;

            btnEditDefaultDownload.SetText(DesktopStrings.desktop_preferences_edit);
            btnEditDefaultDownload.Activated += BtnEditDefaultDownload_Activated;

            btnEditDefaultUpload.SetText(DesktopStrings.desktop_preferences_edit);
            btnEditDefaultUpload.Activated += BtnEditDefaultUpload_Activated;

            btnCancel.SetText(DesktopStrings.cancel);
            btnCancel.Activated += BtnCancel_Activated;
            btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);

            btnSave.SetText(DesktopStrings.save);
            btnSave.Activated += BtnSave_Activated;
            // Starts disabled: nothing has changed until a control or path is edited.
            btnSave.IsDisabled = true;

            // Loading is not awaited, so the fields stay empty until the preferences arrive.
            Init().SafeFireAndForget();


		}

        async Task Init() {
            UserPreferences prefs = await AppDelegate.GetCurrentUserPrefs();

            _defaultUpload = prefs.DefaultDestination;
            _defaultDownload = prefs.DefaultDownload;

            // Only the displayed text swaps the marker for a backslash; the field keeps the raw
            // value.
            lblDefaultUpload.StringValue = _defaultUpload.Replace("<-|#|->", "\\");
            lblDefaultUpload.ToolTip = lblDefaultUpload.StringValue;

            lblDefaultDownload.StringValue = prefs.DefaultDownload;
            lblDefaultDownload.ToolTip = lblDefaultDownload.StringValue;

            cbStartup.Checked = prefs.LaunchStartup;

            // The badge setting lives in a shared defaults suite under an inverted key: BADGES_OFF
            // false means the box is checked.
            NSUserDefaults defaults = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);
			cbStatusIcons.Checked = !defaults.BoolForKey("BADGES_OFF");

            // Resets after loading so the values just loaded are not reported as unsaved changes.
            btnSave.IsDisabled = true;
            
        }

        async void BtnSave_Activated(object sender, EventArgs e)
        {
            // IsBusy is shared with the download picker, so neither runs while the other is in
            // progress.
            if (IsBusy)
                return;

            IsBusy = true;
            btnSave.IsLoading = true;

            try
            {
                await SaveChanges();
            }
            catch (Exception ex)
            {
                // A failed save is only logged; Save stays enabled because SaveChanges did not
                // reach its last step.
                AppDelegate.Analytics.LogException("SettingsViewController.Save", ex);
            }
            finally
            {
                IsBusy = false;
                btnSave.IsLoading = false;
            }
        }

        void BtnCancel_Activated(object sender, EventArgs e)
        {
			try {
				AppDelegate.CloseSettingsWindow();
			} catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("SettingsViewController.Cancel", ex);
			}
        }

        void BtnEditDefaultUpload_Activated(object sender, EventArgs e)
        {
            EditDefaultUpload.Invoke((destinationPath, selectionAlbum, selectionFolder) => {
                // With exactly one album selected, its label is appended to the path, e.g.
                // "Photos/" plus "Trip" gives "Photos/Trip"; with zero or several albums the path
                // is used as given.
                if (selectionAlbum.Count == 1) {
                    destinationPath += selectionAlbum[0].Label;
                }

                // Choosing the current destination again leaves Save as it was.
                if (!_defaultUpload.Equals(destinationPath))
                {
                    _defaultUpload = destinationPath;
                    lblDefaultUpload.StringValue = _defaultUpload.Replace("<-|#|->", "\\");
                    lblDefaultUpload.ToolTip = lblDefaultUpload.StringValue;
                    btnSave.IsDisabled = false;
                }
            }, null);
        }

		void BtnEditDefaultDownload_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
				return;
			
			IsBusy = true;

            try
            {
                NSOpenPanel panel = new NSOpenPanel();
                panel.Title = "Choose single directory";
                panel.ShowsResizeIndicator = true;
                panel.ShowsHiddenFiles = false;
                panel.CanCreateDirectories = true;
                panel.CanChooseFiles = false;
                panel.CanChooseDirectories = true;

                // 1 is the OK response; cancelling leaves the current folder and the Save state
                // unchanged.
                if (panel.RunModal() == 1)
                {
                    NSUrl nsUrl = panel.Url;
                    if (nsUrl != null)
                    {
                        _defaultDownload = nsUrl.Path;
                        lblDefaultDownload.StringValue = nsUrl.Path;
                        lblDefaultDownload.ToolTip = lblDefaultDownload.StringValue;
                        btnSave.IsDisabled = false;
                    }
                }
            } catch (Exception e1) {
                AppDelegate.Analytics.LogException("SettingsViewController.EditDefaultDownload", e1);
            } finally {
                IsBusy = false;
            }
        }

        void CbStatusIcons_CheckedChanged(object sender, bool e)
        {
            btnSave.IsDisabled = false;
        }

        void CbStartup_CheckedChanged(object sender, bool e)
        {
            btnSave.IsDisabled = false;
        }

        /// <summary>
        /// True after any edit made since the last load or the last complete save.
        /// </summary>
        public bool HasChanges { get { return !btnSave.IsDisabled; } }

        /// <summary>
        /// Also reachable through ISettingsChanger; it fetches the current preferences object and
        /// overwrites the four edited values before persisting.
        /// </summary>
        public async Task SaveChanges() {
			UserPreferences prefs = await AppDelegate.GetCurrentUserPrefs();

			prefs.DefaultDestination = _defaultUpload;
			prefs.DefaultDownload = _defaultDownload;
			prefs.ShowIconStatus = cbStatusIcons.Checked;
            prefs.LaunchStartup = cbStartup.Checked;


            // The preference save is not awaited, so the startup update runs without waiting for
            // it.
            AppDelegate.SaveCurrentUserPrefs().SafeFireAndForget();
			await AppDelegate.UpdateAppStartup();

			NSUserDefaults defaults = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);
            bool currentValue = !defaults.BoolForKey("BADGES_OFF");
            // Only a changed badge setting is written: unchecking while BADGES_OFF is false stores
            // true, synchronizes and restarts the extension; an unchanged box skips the restart.
            if (currentValue != cbStatusIcons.Checked)
			{
				defaults.SetBool(!cbStatusIcons.Checked, "BADGES_OFF");
				defaults.Synchronize();
				await AppDelegate.Instance.RestartFinderExtension();
			}

            // Reached only if every step above succeeded, so HasChanges turns false only after a
            // complete save.
            btnSave.IsDisabled = true;
        }
	}
}
