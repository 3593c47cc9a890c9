/*
 * Shows the license agreement in a read-only text view on a white background. ViewDidLoad picks an
 * RTF file by the current culture's language, loads it from the main bundle and appends it to the
 * text view. Close pops this screen from the settings window.
 */
using AppKit;
using Foundation;
using CoreGraphics;
using Lorvevo.Desktop.Resources;
using System.Globalization;
using System;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
	[Register ("EulaView")]
	public class EulaView : NSView
	{
		public EulaView (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public EulaView (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			// WantsLayer is set first so the view has a backing layer to color.
			this.WantsLayer = true;
			this.Layer.BackgroundColor = NSColor.White.CGColor;

		}
	}

	[Register ("EulaViewController")]
	public class EulaViewController : BaseViewController
	{
		public EulaViewController (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public EulaViewController (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		public EulaViewController () : base ("EulaView", NSBundle.MainBundle)
		{
			Initialize ();
		}

		private void Initialize()
		{
		}

		public new EulaView View {
			get { return (EulaView)base.View; }
		}


		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			lblTitle.StringValue = DesktopStrings.eula_title;
			btnClose.SetText(DesktopStrings.account_close);
			btnClose.Activated += BtnClose_Activated;

			string language = "EN";
			CultureInfo cultureInfo = AppDelegate.Instance.GetCurrentCultureInfo();

			// Only French, Spanish, Italian and German have their own file. For example, de-DE
			// loads LicenseAgreement_DE.rtf, while pt-BR or any other language falls back to
			// LicenseAgreement_EN.rtf.
			switch (cultureInfo.TwoLetterISOLanguageName.ToLower())
			{
				case "fr":
				case "es":
				case "it":
				case "de":
					language = cultureInfo.TwoLetterISOLanguageName.ToUpper();
					break;
				default:
					language = "EN";
					break;
			}

			txtLicense.Selectable = false;

			NSUrl rtfPath = NSBundle.MainBundle.GetUrlForResource("LicenseAgreement_" + language, "rtf");
			NSDictionary docAttributes = new NSDictionary ();
			// The out parameter replaces the dictionary created above with the attributes read
			// from the file.
			NSAttributedString loadedRTFDoc = new NSAttributedString (rtfPath, out docAttributes);
			txtLicense.TextStorage.Append (loadedRTFDoc);

		}

		/// <summary>
		/// Exceptions from popping are logged, and finally resets IsBusy whether or not the pop
		/// succeeded.
		/// </summary>
		void BtnClose_Activated (object sender, EventArgs e)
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
				AppDelegate.Analytics.LogException("EulaViewController.Close", ex);
			}
			finally
			{
				this.IsBusy = false;
			}
		}

		[Outlet]
		BackgroundButton btnClose { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		[Outlet]
		NSTextView txtLicense { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (btnClose != null) {
				btnClose.Dispose ();
				btnClose = null;
			}

			if (txtLicense != null) {
				txtLicense.Dispose ();
				txtLicense = null;
			}
		}
	}
}
