/*
 * Drives the account screen of the settings window: it shows user details, storage usage and
 * version info, and wires each button to an action. ViewDidLoad sets up the controls and starts
 * Load without awaiting it. Load fetches the subscription and then the storage figures on a
 * background task, then turns them into a usage text, a percentage and a progress bar width. Most
 * handlers share the base class IsBusy flag, so while one runs the others return at once.
 * CheckUpToDate compares the build number with the stored available version and toggles the update
 * controls. The download-all state is kept in static fields so it outlasts any one controller
 * instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CommunityToolkit.Mvvm.Messaging;
using CoreGraphics;
using Foundation;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop;
using Lorvevo.Desktop.Messages;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Models.Rest;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
	public partial class AccountViewController : BaseViewController
	{
		/// <summary>
		/// Static, so a controller created while a download-all is still running starts with its
		/// button disabled and loading.
		/// </summary>
		static bool _processingDownloadAll;
		/// <summary>
		/// Replaced on every ViewDidLoad, so only the most recently loaded view's button is
		/// re-enabled when a download-all ends.
		/// </summary>
		static Action _finishedProcessingDownloadAll;
		
		double _totalSpace;
		double _spaceUsed;
		bool _upToDate;
		bool _unlimitedAccount;

		/// <summary>
		/// Backs Downloading, whose setter mirrors the value onto the update button's loading state
		/// while the installer downloads.
		/// </summary>
		bool _downloading;
		public bool Downloading
		{
			get => _downloading;
			set
			{
				_downloading = value;
				btnUpdate.IsLoading = value;
			}
		}
		
		public AccountViewController (nint handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public AccountViewController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public AccountViewController() : base("AccountView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		void Initialize()
		{
		}
		
		public new AccountView View => (AccountView)base.View;

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
			
			btnLogout.Activated += BtnLogout_Activated;
			btnLogout.SetText (DesktopStrings.account_logout);
			btnLogout.SetStyle (BackgroundButton.BackgroundButtonStyle.Secondary);
			btnLogout.SetFont (NSFont.FromFontName ("BeVietnam-Regular", 12f));
			
			btnEdit.SetText (DesktopStrings.desktop_preferences_edit);
			btnEdit.Activated += BtnEdit_Activated;
			
			btnIncrease.SetText (DesktopStrings.account_increase);
			btnIncrease.SetImage ("plus_turquoise", 18f, 18f);
			btnIncrease.Activated += BtnIncrease_Activated;
			
			btnDownloadAll.SetText (DesktopStrings.download_all_space);
			btnDownloadAll.SetImage ("download_turquoise", 15f, 17f);
			btnDownloadAll.Activated += BtnDownloadAll_Activated;
			// Restores the in-progress look from the static flag, in case a download-all started
			// from an earlier instance is still running.
			btnDownloadAll.Enabled = !_processingDownloadAll;
			btnDownloadAll.SetLoading (_processingDownloadAll);
			// Runs from the finally block of BtnDownloadAll_Activated; the null check covers
			// outlets that ReleaseDesignerOutlets has already cleared.
			_finishedProcessingDownloadAll = () =>
				{
					if (btnDownloadAll is not null)
					{
						btnDownloadAll.Enabled = true;
						btnDownloadAll.SetLoading (false);
					}
				};

			lblInstalled.StringValue = DesktopStrings.account_installed;
			
			// Places the version labels just after the fitted text of lblInstalled; for example, X
			// 20 with fitting width 80 gives 105. The search link is shifted 2 points further
			// left.
			var xPosition = lblInstalled.Frame.X + lblInstalled.FittingSize.Width + 5;
			lblVersion.Frame = new CGRect (xPosition, lblVersion.Frame.Y, lblVersion.Frame.Width, lblVersion.Frame.Height);
			lblVersionAvailable.Frame = new CGRect (xPosition, lblVersionAvailable.Frame.Y, lblVersionAvailable.Frame.Width, lblVersionAvailable.Frame.Height);
			btnSearchUpdate.Frame = new CGRect (xPosition - 2, btnSearchUpdate.Frame.Y, btnSearchUpdate.Frame.Width, btnSearchUpdate.Frame.Height);
			btnUpdate.SetText (DesktopStrings.account_update);
			btnUpdate.Activated += BtnUpdate_Activated;
			btnUpdate.SetStyle (BackgroundButton.BackgroundButtonStyle.Primary);
			btnUpdate.SetFont (NSFont.FromFontName ("BeVietnam-Regular", 12f));
			btnUpdate.Hidden = true;
			lblVersionAvailable.StringValue = DesktopStrings.account_new_available;
			btnSearchUpdate.Setup (DesktopStrings.account_look_update, "BeVietnam-Bold", 15, LorvevoColors.OkColor);
			btnSearchUpdate.Activated += BtnSearchUpdate_Activated;

			btnEula.Setup (DesktopStrings.account_eula, "BeVietnam-Regular", 15, LorvevoColors.OkColor);
			btnEula.Activated += BtnEula_Activated;

			btnTerms.Setup (DesktopStrings.account_terms, "BeVietnam-Regular", 15, LorvevoColors.OkColor);
			btnTerms.Activated += BtnTerms_Activated;
			
			btnPrivacy.Setup (DesktopStrings.account_privacy, "BeVietnam-Regular", 15, LorvevoColors.OkColor);
			btnPrivacy.Activated += BtnPrivacy_Activated;
			
			btnContact.SetText (DesktopStrings.account_contact_us);
			btnContact.SetImage ("contact_email", 18f, 15f);
			btnContact.Activated += BtnContact_Activated;
			
			lblCopyright.StringValue = DesktopStrings.account_copyright;
			
			btnClose.SetText (DesktopStrings.account_close);
			btnClose.Activated += BtnClose_Activated;

			imgAvatar.WantsLayer = true;
			imgAvatar.Layer.CornerRadius = 23f;

			lblUsage.StringValue = string.Empty;
			lblPercentage.StringValue = string.Empty;
			VersionTrackingMac.Track ();
			lblVersion.StringValue = VersionTrackingMac.CurrentVersion + " (build " + VersionTrackingMac.CurrentBuild + ")";

			// Not awaited, so the view appears at once and the loading spinner covers the usage
			// area until the data arrives.
			Load ().SafeFireAndForget();
		}

		/// <summary>
		/// Any exception is logged and swallowed, and the finally block always shows the usage view
		/// again, even when the figures were never filled in.
		/// </summary>
		async Task Load()
		{
			try
			{
				viewLoading.Hidden = false;
				viewLoading.StartAnimation (this);
				viewUsage.Hidden = true;
			
				var ct = GetCancellationToken();
				CheckUpToDate ();
				// The handler hides the version controls before its first await. The next three
				// lines restore the state from the CheckUpToDate call just above while the remote
				// check is still running.
				BtnSearchUpdate_Activated (this, null);
				btnSearchUpdate.Hidden = !_upToDate;
				btnUpdate.Hidden = _upToDate;
				lblVersionAvailable.Hidden = _upToDate;

				// Refreshes the name and avatar again if the user info is only filled in after
				// this screen has loaded.
				MainTabViewController.Instance.InitializedUserInfo += MainTabVC_InitializedUserInfo;
				SetUserInfo ();
				// Subscription comes first, then storage, and each step stops early on
				// cancellation, leaving the fields at their earlier values.
				await Task.Run (async () =>
				{
					await SetSubscription (ct);
				
					if (ct.IsCancellationRequested)
						return;
				
					await SetStorage (ct);
				
					if (ct.IsCancellationRequested)
						return;
				});
			
				// Both values are in the unit labelled as gigabytes. For example, 2.5 used of 10
				// gives 0.25, which shows as "25%" and sets the bar to a quarter of the background
				// width.
				var percentage = _spaceUsed / _totalSpace;
				lblPercentage.StringValue = $"{(int)Math.Round (percentage * 100, 0)}%";

				// Unlimited accounts, including those with a total of 0, hide the bar and
				// percentage. Math.Min keeps the bar from growing past its background when usage
				// goes over the quota.
				lblProgress.Hidden = _unlimitedAccount;
				lblProgressBackground.Hidden = _unlimitedAccount;
				lblPercentage.Hidden = _unlimitedAccount;
				if (!_unlimitedAccount)
				{
					lblProgress.Frame = new CGRect (lblProgress.Frame.X, lblProgress.Frame.Y, lblProgressBackground.Frame.Width * Math.Min (percentage, 1), lblProgress.Frame.Height);
				}
			
				var spaceUsed = _spaceUsed;
				var spaceUsedIdentifier = DesktopStrings.account_gigabytes;
				// Values above 1024 switch to the terabytes label; for example, 1536 becomes 1.5.
				// The "0.#" format keeps at most one decimal.
				if (spaceUsed > 1024)
				{
					spaceUsed /= 1024;
					spaceUsedIdentifier = DesktopStrings.account_terabytes;
				}
			
				var usage = $"{DesktopStrings.account_you_used} {spaceUsed:0.#}{spaceUsedIdentifier} {DesktopStrings.account_of}";
				if (_unlimitedAccount)
				{
					usage += $" {DesktopStrings.account_unlimited_storage}";
				}
				else
				{
					var totalSpace = _totalSpace;
					var identifier = DesktopStrings.account_gigabytes;
					if (totalSpace > 1024)
					{
						totalSpace /= 1024;
						identifier = DesktopStrings.account_terabytes;
					}

					usage += $" {totalSpace:0.#}{identifier}";
				}

				lblUsage.StringValue = usage;
			}
			catch (Exception e)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.Init", e);
			}
			finally
			{
				viewLoading.StopAnimation (this);
				viewLoading.Hidden = true;
				viewUsage.Hidden = false;
			}
		}

		/// <summary>
		/// Copies the name, user name and avatar from the main tab controller. The space name label
		/// is 28 tall when there is no user name and 22 when there is one.
		/// </summary>
		void SetUserInfo()
		{
			var tabVC = MainTabViewController.Instance;
			lblSpacename.StringValue = tabVC.Spacename;
			lblUsername.StringValue = tabVC.Username;
			imgAvatar.Image = tabVC.AvatarImage;

			if (string.IsNullOrEmpty (tabVC.Username))
			{
				lblSpacename.Frame = new CGRect (lblSpacename.Frame.X, lblSpacename.Frame.Y, lblSpacename.Frame.Width, 28);
			}
			else
			{
				lblSpacename.Frame = new CGRect (lblSpacename.Frame.X, lblSpacename.Frame.Y, lblSpacename.Frame.Width, 22);
			}
		}

		void MainTabVC_InitializedUserInfo (object sender, EventArgs e)
		{
			SetUserInfo ();
		}

		/// <summary>
		/// Retries until a response has a result and an OK status. A new request is sent only when
		/// a connection is reported; otherwise the loop just keeps checking the token.
		/// </summary>
		async Task SetStorage (CancellationToken ct)
		{
			try
			{
				var response = await AppDelegate.RestClient.GetStorage (ct);
				if (ct.IsCancellationRequested)
					return;
						
				while (response?.Result == null || response.StatusCode != HttpStatusCode.OK)
				{
					if (ct.IsCancellationRequested)
						return;
							
					if (Utils.IsInternetAvailable ())
					{
						response = await AppDelegate.RestClient.GetStorage (ct);
						if (ct.IsCancellationRequested)
							return;
					}
				}
			
				// Divides by 1024 three times. For example, 2,684,354,560 becomes 2.5, the unit
				// that Load labels as gigabytes.
				_spaceUsed = response.Result.TotalSpaceUsed / 1024.0 / 1024.0 / 1024.0;
			}
			catch (Exception e)
			{
				AppDelegate.Analytics.LogException ("AccountVC.SetStorage", e);
			}
		}
		
		/// <summary>
		/// Uses the same retry loop as SetStorage. Exceptions are logged and leave _totalSpace and
		/// _unlimitedAccount as they were.
		/// </summary>
		async Task SetSubscription (CancellationToken ct)
		{
			try
			{
				var response = await AppDelegate.RestClient.GetSubscription (ct);
				if (ct.IsCancellationRequested)
					return;
						
				while (response?.Result == null || response.StatusCode != HttpStatusCode.OK)
				{
					if (ct.IsCancellationRequested)
						return;
							
					if (Utils.IsInternetAvailable ())
					{
						response = await AppDelegate.RestClient.GetSubscription (ct);
						if (ct.IsCancellationRequested)
							return;
					}
				}
			
				// Divides by 1024 once, so a value of 10240 gives a total of 10 in the same unit
				// as _spaceUsed.
				_totalSpace = response.Result.DiskSpace / 1024.0;
				// A total of 0 also counts as unlimited, so Load never draws a bar against an
				// empty quota.
				_unlimitedAccount = response.Result.StorageType == StorageType.Unlimited || _totalSpace == 0;
			}
			catch (Exception e)
			{
				AppDelegate.Analytics.LogException ("AccountVC.SetSubscription", e);
			}
		}

		/// <summary>
		/// This handler and the link handlers below share one pattern. IsBusy blocks reentry,
		/// errors are logged, and the flag is cleared in finally so a failure cannot lock the
		/// screen.
		/// </summary>
		void BtnClose_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				AppDelegate.CloseSettingsWindow ();
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AccountVC.Close", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		void BtnContact_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				var url = new NSUrl (Links.contact_us);
				NSWorkspace.SharedWorkspace.OpenUrl (url);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.ContactUs", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		void BtnPrivacy_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;
			
			try
			{
				var url = new NSUrl (Links.privacy);
				NSWorkspace.SharedWorkspace.OpenUrl (url);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.Privacy", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		void BtnTerms_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				var url = new NSUrl (Links.terms);
				NSWorkspace.SharedWorkspace.OpenUrl (url);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.Privacy", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Navigates within the settings window instead of opening a browser.
		/// </summary>
		void BtnEula_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				SettingsWindowController.PushViewController ("EulaVC");
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.OnEula", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Hides all version controls and shows a spinner while the latest version XML is fetched.
		/// </summary>
		async void BtnSearchUpdate_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			loadingVersion.Hidden = false;
			loadingVersion.StartAnimation (this);
			btnSearchUpdate.Hidden = true;
			lblVersionAvailable.Hidden = true;
			btnUpdate.Hidden = true;

			try
			{
				var ct = GetCancellationToken (true);
				var result = await AppDelegate.RestClient.GetLatestVersionXml (ct, "MacAppVersion.xml");
				// CheckUpToDate runs after the XML is processed. It also runs when the fetch fails
				// or is cancelled, so the controls come back from their hidden state.
				if (!ct.IsCancellationRequested && result.StatusCode == HttpStatusCode.OK && result.Result != null)
				{
					Utils.ProcessVersionXml (result.Result);
					CheckUpToDate ();
				}
				else
					CheckUpToDate ();
			}
			catch (Exception ex)
			{
				// On an exception only the search link is shown again, because CheckUpToDate is
				// skipped.
				btnSearchUpdate.Hidden = false;
				AppDelegate.Analytics.LogException ("AccountViewModel.OnSearchUpdate", ex);
			}
			finally
			{
				IsBusy = false;
				
				loadingVersion.StopAnimation (this);
				loadingVersion.Hidden = true;
			}
		}

		/// <summary>
		/// A stored available version of 0 means no newer version is known. For example, available
		/// 120 with build "118" shows the update button, while build "120" shows the search link.
		/// </summary>
		void CheckUpToDate()
		{
			var appVersion = AppDelegate.AppSettings.Get ("VersionAvailable", 0);
			var appVersionInt = 0;
			// A build string that cannot be parsed leaves 0, which counts as outdated whenever a
			// non-zero version is stored.
			int.TryParse (VersionTrackingMac.CurrentBuild, out appVersionInt);
			_upToDate = appVersion == 0 || appVersionInt >= appVersion;
			btnSearchUpdate.Hidden = !_upToDate;
			btnUpdate.Hidden = _upToDate;
			lblVersionAvailable.Hidden = _upToDate;
		}

		/// <summary>
		/// Downloads the installer package to the temp folder. If the file exists, it opens the
		/// package and quits the app.
		/// </summary>
		async void BtnUpdate_Activated(object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			Downloading = true;
			IsBusy = true;

			try
			{
				var installerPath = Path.Combine (Path.GetTempPath(), "Lorvevo.Mac.pkg");
				using var client = new WebClient ();
				await client.DownloadFileTaskAsync (Utils.AppInstallerUrl, installerPath);
				var file = new FileInfo (installerPath);
				if (file.Exists)
				{
					Process.Start ("open", installerPath);
					// Switches the activation policy to accessory just before Terminate is called.
					NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
					NSApplication.SharedApplication.Terminate (this);
				}
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.Update", ex);
			}
			finally
			{
				Downloading = false;
				IsBusy = false;
			}
		}

		/// <summary>
		/// Opens the subscription page in the browser, passing the stored session id. It is empty
		/// when no session is saved.
		/// </summary>
		void BtnIncrease_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				var sessionId = AppDelegate.AppSettings.Get ("session_id", "");
				var url = new NSUrl ("https://www." + AppDelegate.RestClient.EnvPrefix + "service.example/user-subscription.php?sessionid=" + sessionId);
				NSWorkspace.SharedWorkspace.OpenUrl (url);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.IncreaseSubscriptions", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Starts a download of the whole space into a new folder. The static flag and the button
		/// state stay set until the long-running task ends, even if this controller's view goes
		/// away.
		/// </summary>
		async void BtnDownloadAll_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;
			_processingDownloadAll = true;
			btnDownloadAll.Enabled = false; 
			btnDownloadAll.SetLoading (true);

			try
			{
				var ct = new CancellationTokenSource ().Token;

				var userPrefs = await AppDelegate.GetCurrentUserPrefs ();
				var downloadGroups = await AppDelegate.Database.GetTransferGroups (userPrefs.UserEmail);
				// Refuses to start when a project download group for this user is already waiting,
				// paused or playing. The finally block still runs and restores the button.
				if (downloadGroups != null && downloadGroups.FirstOrDefault(x => x.TransferType == (int)TransferType.DownloadProject && (x.Status == (int)TransferTaskStatus.Waiting || x.Status == (int)TransferTaskStatus.Paused || x.Status == (int)TransferTaskStatus.Playing)) != null)
				{
					SettingsWindowController.ShowInfoPopup (DesktopStrings.error, DesktopStrings.download_all_already_ongoing);
					return;
				}

				// Uses the default download folder plus the space name, and GetUniqueFolderPath
				// avoids reusing a folder that already exists.
				var destinationPath = Path.Combine (userPrefs.DefaultDownload, AppDelegate.AppSettings.Get ("space_name", ""));
				destinationPath = UtilsDesktop.GetUniqueFolderPath (destinationPath);
				
				// The returned group id ties the files queued by the later call to this single
				// transfer group.
				var groupId = await AppDelegate.Database.AddTransferTask (string.Empty, TransferType.DownloadProject, false, -1, userPrefs.UserEmail, null, null, null, destinationPath);

				// Passed to the queuing call, which broadcasts a queue-updated message so
				// listeners such as the transfers window can reload.
				Action loadTransfers = () =>
				{
					WeakReferenceMessenger.Default.Send (new TransfersQueueUpdatedMessage ());
				};
				AppDelegate.OpenTransfersWindow ();
				
				// Released before the long call so other buttons work while files are being
				// queued. Only the download-all button stays locked.
				IsBusy = false;
				await UtilsDesktop.CreateTaskToDownloadAllFilesFromFolder (ct, AppDelegate.AppSettings, AppDelegate.RestClient, AppDelegate.Database, AppDelegate.TransfersService, null, groupId, destinationPath, userPrefs.UserEmail, loadTransfers);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.DownloadAll", ex);
			}
			finally
			{
				// Clears the static flag before invoking the callback, so a view loaded afterwards
				// sees no download in progress.
				IsBusy = false;
				_processingDownloadAll = false;
				_finishedProcessingDownloadAll?.Invoke ();
			}
		}

		void BtnEdit_Activated (object sender, EventArgs e)
		{
			if (IsBusy)
				return;

			IsBusy = true;

			try
			{
				var sessionId = AppDelegate.AppSettings.Get ("session_id", "");
				var url = new NSUrl ("https://account." + AppDelegate.RestClient.EnvPrefix + "service.example/v2/profile?sessionid=" + sessionId);
				NSWorkspace.SharedWorkspace.OpenUrl (url);
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountViewController.Edit", ex);
			}
			finally
			{
				IsBusy = false;
			}
		}

		/// <summary>
		/// Has no IsBusy guard. Logout runs without being awaited, and the window switches to the
		/// login view immediately.
		/// </summary>
		void BtnLogout_Activated (object sender, EventArgs e)
		{
			try
			{
				AppDelegate.Logout ().SafeFireAndForget ();
				SettingsWindowController.SetViewController ("LoginVC");
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException ("AccountVC.Logout", ex);
			}
		}
	}
}
