using Foundation;
using System.CodeDom.Compiler;

namespace Lorvevo.Mac
{
    [Register ("LoginViewController")]
    partial class LoginViewController
    {
        [Outlet]
        Lorvevo.Mac.CustomViews.TextButton btnForgot { get; set; }

        [Outlet]
        AppKit.NSButton btnLogin { get; set; }

        [Outlet]
        AppKit.NSButton btnSignIn { get; set; }

        [Outlet]
        AppKit.NSTextField lblError { get; set; }

        [Outlet]
        AppKit.NSTextField lblNoAccount { get; set; }

        [Outlet]
        AppKit.NSTextField lblPassword { get; set; }

        [Outlet]
        AppKit.NSTextField lblTitle { get; set; }

        [Outlet]
        AppKit.NSTextField lblUser { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.InputPasswordBox txtPassword { get; set; }

        [Outlet]
        Lorvevo.Mac.CustomViews.InputTextBox txtUsername { get; set; }

        void ReleaseDesignerOutlets ()
        {
            if (btnForgot != null) {
                btnForgot.Dispose ();
                btnForgot = null;
            }

            if (btnLogin != null) {
                btnLogin.Dispose ();
                btnLogin = null;
            }

            if (btnSignIn != null) {
                btnSignIn.Dispose ();
                btnSignIn = null;
            }

            if (lblError != null) {
                lblError.Dispose ();
                lblError = null;
            }

            if (lblNoAccount != null) {
                lblNoAccount.Dispose ();
                lblNoAccount = null;
            }

            if (lblPassword != null) {
                lblPassword.Dispose ();
                lblPassword = null;
            }

            if (lblTitle != null) {
                lblTitle.Dispose ();
                lblTitle = null;
            }

            if (lblUser != null) {
                lblUser.Dispose ();
                lblUser = null;
            }

            if (txtPassword != null) {
                txtPassword.Dispose ();
                txtPassword = null;
            }

            if (txtUsername != null) {
                txtUsername.Dispose ();
                txtUsername = null;
            }
        }
    }
}
