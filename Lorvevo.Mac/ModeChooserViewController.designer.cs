using Foundation;

namespace Lorvevo.Mac
{
    [Register("ModeChooserViewController")]
    partial class ModeChooserViewController
    {
        [Outlet]
        Lorvevo.Mac.CustomViews.HoverButton btnHelpAuto { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.HoverButton btnHelpManual { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnManual { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.BackgroundButton btnSettings { get; set; }

        [Outlet]
        AppKit.NSTextField lblAutoText { get; set; }

        [Outlet]
        AppKit.NSTextField lblAutoTitle { get; set; }

        [Outlet]
        AppKit.NSTextField lblManualText { get; set; }

        [Outlet]
        AppKit.NSTextField lblManualTitle { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (btnHelpAuto != null)
            {
                btnHelpAuto.Dispose();
                btnHelpAuto = null;
            }

            if (btnHelpManual != null)
            {
                btnHelpManual.Dispose();
                btnHelpManual = null;
            }

            if (btnSettings != null)
            {
                btnSettings.Dispose();
                btnSettings = null;
            }

            if (btnManual != null)
            {
                btnManual.Dispose();
                btnManual = null;
            }

            if (lblAutoText != null)
            {
                lblAutoText.Dispose();
                lblAutoText = null;
            }

            if (lblAutoTitle != null)
            {
                lblAutoTitle.Dispose();
                lblAutoTitle = null;
            }

            if (lblManualText != null)
            {
                lblManualText.Dispose();
                lblManualText = null;
            }

            if (lblManualTitle != null)
            {
                lblManualTitle.Dispose();
                lblManualTitle = null;
            }

            if (lblTitle != null)
            {
                lblTitle.Dispose();
                lblTitle = null;
            }
        }
    }
}
