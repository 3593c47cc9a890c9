using AppKit;
using Foundation;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
	[Register ("AccountViewController")]
	partial class AccountViewController
	{
		[Outlet]
		BackgroundButton btnClose { get; set; }

		[Outlet]
		ImageTextButton btnContact { get; set; }

		[Outlet]
		ImageTextButton btnDownloadAll { get; set; }

		[Outlet]
		BorderedButton btnEdit { get; set; }

		[Outlet]
		TextButton btnEula { get; set; }

		[Outlet]
		ImageTextButton btnIncrease { get; set; }

		[Outlet]
		BackgroundButton btnLogout { get; set; }

		[Outlet]
		TextButton btnPrivacy { get; set; }

		[Outlet]
		TextButton btnSearchUpdate { get; set; }

		[Outlet]
		TextButton btnTerms { get; set; }

		[Outlet]
		BackgroundButton btnUpdate { get; set; }

		[Outlet]
		NSImageView imgAvatar { get; set; }

		[Outlet]
		NSTextField lblCopyright { get; set; }

		[Outlet]
		NSTextField lblInstalled { get; set; }

		[Outlet]
		NSTextField lblPercentage { get; set; }

		[Outlet]
		NSTextField lblProgress { get; set; }

		[Outlet]
		NSTextField lblProgressBackground { get; set; }

		[Outlet]
		NSTextField lblSpacename { get; set; }

		[Outlet]
		NSTextField lblUsage { get; set; }

		[Outlet]
		NSTextField lblUsername { get; set; }

		[Outlet]
		NSTextField lblVersion { get; set; }

		[Outlet]
		NSTextField lblVersionAvailable { get; set; }

		[Outlet]
		NSProgressIndicator loadingVersion { get; set; }

		[Outlet]
		NSProgressIndicator viewLoading { get; set; }

		[Outlet]
		NSView viewUsage { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (btnClose != null) {
				btnClose.Dispose ();
				btnClose = null;
			}

			if (btnContact != null) {
				btnContact.Dispose ();
				btnContact = null;
			}

			if (btnEdit != null) {
				btnEdit.Dispose ();
				btnEdit = null;
			}

			if (btnEula != null) {
				btnEula.Dispose ();
				btnEula = null;
			}

			if (btnIncrease != null) {
				btnIncrease.Dispose ();
				btnIncrease = null;
			}

			if (btnDownloadAll != null) {
				btnDownloadAll.Dispose ();
				btnDownloadAll = null;
			}

			if (btnLogout != null) {
				btnLogout.Dispose ();
				btnLogout = null;
			}

			if (btnPrivacy != null) {
				btnPrivacy.Dispose ();
				btnPrivacy = null;
			}

			if (btnSearchUpdate != null) {
				btnSearchUpdate.Dispose ();
				btnSearchUpdate = null;
			}

			if (btnTerms != null) {
				btnTerms.Dispose ();
				btnTerms = null;
			}

			if (btnUpdate != null) {
				btnUpdate.Dispose ();
				btnUpdate = null;
			}

			if (imgAvatar != null) {
				imgAvatar.Dispose ();
				imgAvatar = null;
			}

			if (lblCopyright != null) {
				lblCopyright.Dispose ();
				lblCopyright = null;
			}

			if (lblInstalled != null) {
				lblInstalled.Dispose ();
				lblInstalled = null;
			}

			if (lblPercentage != null) {
				lblPercentage.Dispose ();
				lblPercentage = null;
			}

			if (lblProgress != null) {
				lblProgress.Dispose ();
				lblProgress = null;
			}

			if (lblProgressBackground != null) {
				lblProgressBackground.Dispose ();
				lblProgressBackground = null;
			}

			if (lblSpacename != null) {
				lblSpacename.Dispose ();
				lblSpacename = null;
			}

			if (lblUsage != null) {
				lblUsage.Dispose ();
				lblUsage = null;
			}

			if (lblUsername != null) {
				lblUsername.Dispose ();
				lblUsername = null;
			}

			if (lblVersion != null) {
				lblVersion.Dispose ();
				lblVersion = null;
			}

			if (lblVersionAvailable != null) {
				lblVersionAvailable.Dispose ();
				lblVersionAvailable = null;
			}

			if (loadingVersion != null) {
				loadingVersion.Dispose ();
				loadingVersion = null;
			}

			if (viewLoading != null) {
				viewLoading.Dispose ();
				viewLoading = null;
			}

			if (viewUsage != null) {
				viewUsage.Dispose ();
				viewUsage = null;
			}
		}
	}
}
