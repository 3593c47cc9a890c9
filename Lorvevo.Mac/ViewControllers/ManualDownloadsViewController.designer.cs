// WARNING
//
// This file has been generated automatically by Visual Studio from the outlets and
// actions declared in your storyboard file.
// Manual changes to this file will not be maintained.
//
using Foundation;
using System.CodeDom.Compiler;

namespace Lorvevo.Mac.ViewControllers
{
	[Register ("ManualDownloadsViewController")]
	partial class ManualDownloadsViewController
	{
		[Outlet]
		Lorvevo.Mac.CustomViews.BackgroundButton btnCancel { get; set; }

		[Outlet]
		Lorvevo.Mac.CustomViews.BorderedButton btnEdit { get; set; }

		[Outlet]
		Lorvevo.Mac.CustomViews.BackgroundButton btnOk { get; set; }

		[Outlet]
		AppKit.NSTextField lblClick { get; set; }

		[Outlet]
		AppKit.NSTextField lblDestination { get; set; }

		[Outlet]
		AppKit.NSTextField lblPath { get; set; }

		[Outlet]
		AppKit.NSTextField lblTitle { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (btnCancel != null) {
				btnCancel.Dispose ();
				btnCancel = null;
			}

			if (btnOk != null) {
				btnOk.Dispose ();
				btnOk = null;
			}

			if (lblTitle != null) {
				lblTitle.Dispose ();
				lblTitle = null;
			}

			if (lblDestination != null) {
				lblDestination.Dispose ();
				lblDestination = null;
			}

			if (lblClick != null) {
				lblClick.Dispose ();
				lblClick = null;
			}

			if (lblPath != null) {
				lblPath.Dispose ();
				lblPath = null;
			}

			if (btnEdit != null) {
				btnEdit.Dispose ();
				btnEdit = null;
			}
		}
	}
}
