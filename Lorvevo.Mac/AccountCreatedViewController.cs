/*
 * Shows the confirmation screen after an account is created. ViewDidLoad fills the fixed labels
 * from DesktopStrings and wires the Next button. Setup, called once the view exists, fills in the
 * user name, space name and private URL, then centers each title/value pair and sizes the address
 * button. Both button handlers check and set the IsBusy flag inherited from BaseViewController, so
 * a click is ignored while another handler is still running.
 */
using AppKit;
using Foundation;
using CoreGraphics;
using System;
using Lorvevo.Models;
using Lorvevo.Desktop.Resources;
using Lorvevo.Desktop;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
	[Register ("AccountCreatedViewController")]
	public class AccountCreatedViewController : BaseViewController
	{
		public AccountCreatedViewController (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public AccountCreatedViewController (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		public AccountCreatedViewController () : base ("AccountCreatedView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		private void Initialize()
		{
		}

		/// <summary>
		/// Hides the base View with a typed one. The cast throws InvalidCastException if the nib's
		/// root view is not an AccountCreatedView.
		/// </summary>
		public new AccountCreatedView View {
			get { return (AccountCreatedView)base.View; }
		}

		/// <summary>
		/// Every frame here is computed from View.Bounds and the labels' FittingSize, so the nib
		/// must already be loaded. Each call adds one more Activated handler to btnAddress.
		/// </summary>
		public void Setup(string userName, string spaceName, string privateUrl)
		{
			nfloat padding = 5;
			nfloat sidePadding = 30f;

			// This is the width left for the URL after the title and a 30-point margin on each
			// side. For example, a 600-wide view with a 150-wide title gives 600 - 150 - 60 = 390.
			// The cast requires the nib to create btnAddress as a TextButton.
			nfloat remainingWidth = this.View.Bounds.Width - lblAddressTitle.Frame.Width - sidePadding * 2;
			((TextButton)this.btnAddress).Setup(privateUrl, "BeVietnam-Bold", 15f, LorvevoColors.OkColor, (int)remainingWidth);
			this.btnAddress.Enabled = true;
			this.btnAddress.Activated += BtnAddress_Activated;


			this.lblEmail.StringValue = userName;
			this.lblSpace.StringValue = spaceName;

			//Center space and email
			nfloat spaceTotalWidth = this.lblSpace.FittingSize.Width + padding + this.lblSpceTitle.FittingSize.Width;
			// Centers the title + padding + value pair. With a 600-wide view, an 80-wide title and
			// a 120-wide value, the pair is 205 wide, so the title starts at 197.5 and the value
			// at 197.5 + 80 + 5 = 282.5.
			this.lblSpceTitle.Frame = new CGRect((this.View.Bounds.Width - spaceTotalWidth) / 2, this.lblSpceTitle.Frame.Y, this.lblSpceTitle.FittingSize.Width, this.lblSpceTitle.Frame.Height);
			this.lblSpace.Frame = new CGRect(lblSpceTitle.Frame.X + lblSpceTitle.Frame.Width + padding, this.lblSpace.Frame.Y, this.lblSpace.FittingSize.Width, this.lblSpace.Frame.Height);

			nfloat emailTotalWidth = this.lblEmail.FittingSize.Width + padding + this.lblEmailTitle.FittingSize.Width;
			this.lblEmailTitle.Frame = new CGRect((this.View.Bounds.Width - emailTotalWidth) / 2, this.lblEmailTitle.Frame.Y, this.lblEmailTitle.FittingSize.Width, this.lblEmailTitle.Frame.Height);
			this.lblEmail.Frame = new CGRect(lblEmailTitle.Frame.X + lblEmailTitle.Frame.Width + padding, this.lblEmail.Frame.Y, this.lblEmail.FittingSize.Width, this.lblEmail.Frame.Height);


			//Center adddress button
			nfloat spaceUrlTotalWidth = this.btnAddress.Frame.Width + padding + this.lblAddressTitle.FittingSize.Width;
			// This reads the button frame after TextButton.Setup ran. A height over 40 points
			// counts as a wrapped two-line URL, and that moves the button and the line below it up
			// by 11 points.
			bool twoLines = (this.btnAddress.Frame.Height > 40);
			this.lblAddressTitle.Frame = new CGRect((this.View.Bounds.Width - spaceUrlTotalWidth) / 2, this.lblAddressTitle.Frame.Y, this.lblAddressTitle.FittingSize.Width, this.lblAddressTitle.Frame.Height);
			// The button starts right after the address title and stretches to 30 points from the
			// right edge. Its final width can therefore differ from the width used to center the
			// pair.
			nfloat buttonX = this.lblAddressTitle.Frame.X + this.lblAddressTitle.Frame.Width;
			nfloat buttonWidth = View.Bounds.Width - buttonX - sidePadding;
			this.btnAddress.Frame = new CGRect(buttonX, this.btnAddress.Frame.Y - (twoLines ? 11f : 0), buttonWidth, this.btnAddress.Frame.Height);
			if (twoLines)
			{
				this.lblOrBy.Frame = new CGRect(this.lblOrBy.Frame.X, this.lblOrBy.Frame.Y - 11f, this.lblOrBy.Frame.Width, this.lblOrBy.Frame.Height);
			}

		}

		/// <summary>
		/// Opens the button's text as a URL through the shared workspace. Any exception is logged,
		/// and the finally block resets IsBusy so later clicks still run.
		/// </summary>
		void BtnAddress_Activated (object sender, EventArgs e)
		{
			if (this.IsBusy)
				return;
			this.IsBusy = true;

			try
			{
				var address = new NSUrl(((TextButton)btnAddress).TextValue);
				NSWorkspace.SharedWorkspace.OpenUrl(address);

			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AccountCreatedVC.Address", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			lblTitle.StringValue = DesktopStrings.desktop_account_created_title;
			lblInformationTitle.StringValue = DesktopStrings.account_created_info_space;
			lblAddressTitle.StringValue = DesktopStrings.desktop_account_created_address;
			lblOrBy.StringValue = DesktopStrings.desktop_account_created_daldetro_link;
			lblSpceTitle.StringValue = DesktopStrings.account_created_your_space;
			lblEmailTitle.StringValue = DesktopStrings.desktop_account_created_your_email;
			lblAdvantage.StringValue = DesktopStrings.account_created_message;
			lblImportant.StringValue = DesktopStrings.account_created_important;
			btnNext.SetText(DesktopStrings.next);
			btnNext.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
			btnNext.Activated += BtnNext_Activated;
		}


		/// <summary>
		/// A missing or empty onboarding_shown setting sends the user to onboarding; any stored
		/// value goes to the main tab instead.
		/// </summary>
		void BtnNext_Activated (object sender, EventArgs e)
		{
			if (this.IsBusy)
				return;
			this.IsBusy = true;
			try
			{
				if (string.IsNullOrEmpty(AppDelegate.AppSettings.Get<string>("onboarding_shown")))
				{
					SettingsWindowController.PushViewController("OnBoardingVC");
				}
				else
				{
					SettingsWindowController.SetViewController("MainTabVC");
				}

			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("AccountCreatedVC.Next", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		[Outlet]
		NSButton btnAddress { get; set; }

		[Outlet]
		BackgroundButton btnNext { get; set; }

		[Outlet]
		NSTextField lblAddressTitle { get; set; }

		[Outlet]
		NSTextField lblAdvantage { get; set; }

		[Outlet]
		NSTextField lblEmail { get; set; }

		[Outlet]
		NSTextField lblEmailTitle { get; set; }

		[Outlet]
		NSTextField lblImportant { get; set; }

		[Outlet]
		NSTextField lblInformationTitle { get; set; }

		[Outlet]
		NSTextField lblOrBy { get; set; }

		[Outlet]
		NSTextField lblSpace { get; set; }

		[Outlet]
		NSTextField lblSpceTitle { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		/// <summary>
		/// The null checks let this run even when an outlet was never connected or was already
		/// released.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (btnNext != null) {
				btnNext.Dispose ();
				btnNext = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (lblInformationTitle != null) {
				lblInformationTitle.Dispose ();
				lblInformationTitle = null;
			}

			if (lblAddressTitle != null) {
				lblAddressTitle.Dispose ();
				lblAddressTitle = null;
			}

			if (lblSpceTitle != null) {
				lblSpceTitle.Dispose ();
				lblSpceTitle = null;
			}

			if (lblSpace != null) {
				lblSpace.Dispose ();
				lblSpace = null;
			}

			if (lblEmailTitle != null) {
				lblEmailTitle.Dispose ();
				lblEmailTitle = null;
			}

			if (lblEmail != null) {
				lblEmail.Dispose ();
				lblEmail = null;
			}

			if (lblOrBy != null) {
				lblOrBy.Dispose ();
				lblOrBy = null;
			}

			if (lblAdvantage != null) {
				lblAdvantage.Dispose ();
				lblAdvantage = null;
			}

			if (lblImportant != null) {
				lblImportant.Dispose ();
				lblImportant = null;
			}

			if (btnAddress != null) {
				btnAddress.Dispose ();
				btnAddress = null;
			}
		}
	}
}
