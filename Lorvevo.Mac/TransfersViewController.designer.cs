using Foundation;

namespace Lorvevo.Mac
{
    [Register("TransfersViewController")]
    partial class TransfersViewController
    {
        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnLogin { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnOpenApp { get; set; }

        [Outlet]
        AppKit.NSCollectionView colViewTasks { get; set; }

        [Outlet]
        AppKit.NSCollectionView colViewTransfers { get; set; }

        [Outlet]
        AppKit.NSTextField lblHeaderView { get; set; }

        [Outlet]
        AppKit.NSTextField lblNoFiles { get; set; }

        [Outlet]
        AppKit.NSTextField lblNoLogin { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        [Outlet]
        AppKit.NSScrollView scrollTasks { get; set; }

        [Outlet]
        AppKit.NSScrollView scrollTransfers { get; set; }

        [Outlet]
        AppKit.NSView viewNoLogin { get; set; }

        [Outlet]
        AppKit.NSView viewNoTransfers { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnOpenApp != null)
            {
                btnOpenApp.Dispose();
                btnOpenApp = null;
            }

            if (colViewTasks != null)
            {
                colViewTasks.Dispose();
                colViewTasks = null;
            }

            if (colViewTransfers != null)
            {
                colViewTransfers.Dispose();
                colViewTransfers = null;
            }

            if (lblHeaderView != null)
            {
                lblHeaderView.Dispose();
                lblHeaderView = null;
            }

            if (lblNoFiles != null)
            {
                lblNoFiles.Dispose();
                lblNoFiles = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }

            if (scrollTasks != null)
            {
                scrollTasks.Dispose();
                scrollTasks = null;
            }

            if (scrollTransfers != null)
            {
                scrollTransfers.Dispose();
                scrollTransfers = null;
            }

            if (viewNoLogin != null)
            {
                viewNoLogin.Dispose();
                viewNoLogin = null;
            }

            if (viewNoTransfers != null)
            {
                viewNoTransfers.Dispose();
                viewNoTransfers = null;
            }

            if (lblNoLogin != null)
            {
                lblNoLogin.Dispose();
                lblNoLogin = null;
            }

            if (btnLogin != null)
            {
                btnLogin.Dispose();
                btnLogin = null;
            }
        }
    }
}
