using Foundation;

namespace Lorvevo.Mac
{
    [Register("OnBoardingViewController")]
    partial class OnBoardingViewController
    {
        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnNext { get; set; }

        [Outlet]
        AppKit.NSImageView imgCenter { get; set; }

        [Outlet]
        AppKit.NSTextField lblMessage { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (lblMessage != null)
            {
                lblMessage.Dispose();
                lblMessage = null;
            }

            if (imgCenter != null)
            {
                imgCenter.Dispose();
                imgCenter = null;
            }

            if (btnNext != null)
            {
                btnNext.Dispose();
                btnNext = null;
            }
        }
    }
}
