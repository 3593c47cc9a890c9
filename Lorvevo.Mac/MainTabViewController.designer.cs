using Foundation;
using System.CodeDom.Compiler;

namespace Lorvevo.Mac
{
    [Register ("MainTabViewController")]
    partial class MainTabViewController
    {
        [Outlet]
        AppKit.NSButton btnAccount { get; set; }

        [Outlet]
        AppKit.NSButton btnBackupPreferences { get; set; }

        [Outlet]
        AppKit.NSButton btnManualMode { get; set; }

        [Outlet]
        AppKit.NSButton btnSettings { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.TextButton btnSpacename { get; set; }

        [Outlet]
        AppKit.NSImageView imgAvatar { get; set; }

        [Outlet]
        AppKit.NSTextField lblUserName { get; set; }

        [Outlet]
        AppKit.NSView viewMain { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (btnAccount != null) {
                btnAccount.Dispose ();
                btnAccount = null;
            }

            if (btnBackupPreferences != null) {
                btnBackupPreferences.Dispose ();
                btnBackupPreferences = null;
            }

            if (btnManualMode != null) {
                btnManualMode.Dispose ();
                btnManualMode = null;
            }

            if (btnSettings != null) {
                btnSettings.Dispose ();
                btnSettings = null;
            }

            if (imgAvatar != null) {
                imgAvatar.Dispose ();
                imgAvatar = null;
            }

            if (btnSpacename != null) {
                btnSpacename.Dispose ();
                btnSpacename = null;
            }

            if (lblUserName != null) {
                lblUserName.Dispose ();
                lblUserName = null;
            }

            if (viewMain != null) {
                viewMain.Dispose ();
                viewMain = null;
            }
        }
    }
}
