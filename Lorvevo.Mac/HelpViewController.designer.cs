using Foundation;

namespace Lorvevo.Mac
{
    [Register("HelpViewController")]
    partial class HelpViewController
    {
        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnClose { get; set; }

        [Outlet]
        AppKit.NSImageView imgHelp { get; set; }

        [Outlet]
        AppKit.NSTextField lblText { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnClose != null)
            {
                btnClose.Dispose();
                btnClose = null;
            }

            if (imgHelp != null)
            {
                imgHelp.Dispose();
                imgHelp = null;
            }

            if (lblText != null)
            {
                lblText.Dispose();
                lblText = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }
        }
    }
}
