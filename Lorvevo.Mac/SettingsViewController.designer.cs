using Foundation;
using AppKit;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
	partial class SettingsViewController
	{
		[Outlet]
		BackgroundButton btnCancel { get; set; }

		[Outlet]
		BorderedButton btnEditDefaultDownload { get; set; }

		[Outlet]
		BorderedButton btnEditDefaultUpload { get; set; }

		[Outlet]
		BackgroundButton btnSave { get; set; }

		[Outlet]
		CheckBoxButton cbStartup { get; set; }

		[Outlet]
		CheckBoxButton cbStatusIcons { get; set; }

		[Outlet]
		NSTextField lblDefaultDownload { get; set; }

		[Outlet]
		NSTextField lblDefaultDownloadsTitle { get; set; }

		[Outlet]
		NSTextField lblDefaultUpload { get; set; }

		[Outlet]
		NSTextField lblDefaultUploadTitle { get; set; }

		[Outlet]
		NSTextField lblStartup { get; set; }

		[Outlet]
		NSTextField lblStatusIcons { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnEditDefaultDownload != null) {
				btnEditDefaultDownload.Dispose ();
				btnEditDefaultDownload = null;
			}

			if (btnEditDefaultUpload != null) {
				btnEditDefaultUpload.Dispose ();
				btnEditDefaultUpload = null;
			}

			if (cbStartup != null) {
				cbStartup.Dispose ();
				cbStartup = null;
			}

			if (cbStatusIcons != null) {
				cbStatusIcons.Dispose ();
				cbStatusIcons = null;
			}

			if (lblDefaultDownload != null) {
				lblDefaultDownload.Dispose ();
				lblDefaultDownload = null;
			}

			if (lblDefaultDownloadsTitle != null) {
				lblDefaultDownloadsTitle.Dispose ();
				lblDefaultDownloadsTitle = null;
			}

			if (lblDefaultUpload != null) {
				lblDefaultUpload.Dispose ();
				lblDefaultUpload = null;
			}

			if (lblDefaultUploadTitle != null) {
				lblDefaultUploadTitle.Dispose ();
				lblDefaultUploadTitle = null;
			}

			if (lblStartup != null) {
				lblStartup.Dispose ();
				lblStartup = null;
			}

			if (lblStatusIcons != null) {
				lblStatusIcons.Dispose ();
				lblStatusIcons = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}

			if (btnSave != null) {
				btnSave.Dispose ();
				btnSave = null;
			}
		}
	}
}
