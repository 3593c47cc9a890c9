/*
 * Runs the login screen: texts come from string resources, and the login button stays disabled
 * until both fields hold text. Pressing it sends the credentials through the shared REST client.
 * On success the window moves to onboarding or the main tabs, then backup services start and the
 * user is recorded in analytics and the database; on failure a message appears in the error label.
 * The inherited IsBusy flag stops handlers from overlapping, and the inherited token lets a newer
 * login make an older one's answer be ignored.
 */
using System;

using AppKit;
using Foundation;
using CoreGraphics;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Rest;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
    public partial class LoginViewController : BaseViewController
    {
        /// <summary>
        /// Set to true only when the server rejects the credentials with Unauthorized.
        /// </summary>
        public bool HighlightError { get; private set; }

        private bool _canLogin;

        /// <summary>
        /// Setting it also disables or enables the login button, which must be a BackgroundButton
        /// at runtime or the cast throws; it is only set once outlets exist, from ViewDidLoad and
        /// the text-change handlers.
        /// </summary>
        public bool CanLogin
        {
            get => _canLogin;
            private set
            {
                _canLogin = value;
                ((BackgroundButton)btnLogin).IsDisabled = !_canLogin;
            }
        }

        #region Constructors

        // Called when created from unmanaged code
        public LoginViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public LoginViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public LoginViewController() : base("LoginView", NSBundle.MainBundle)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        public new LoginView View => (LoginView)base.View;

        #endregion

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Do any additional setup after loading the view.
            ((BackgroundButton)btnLogin).SetText(DesktopStrings.desktop_login);
            lblTitle.StringValue = DesktopStrings.login_title;
            lblUser.StringValue = DesktopStrings.login_email;
            lblPassword.StringValue = DesktopStrings.login_password;
            lblNoAccount.StringValue = DesktopStrings.login_not_registered;
            ((TextButton)btnSignIn).Setup(DesktopStrings.desktop_signin, "BeVietnam-Bold", 15, LorvevoColors.OkColor);
            ((TextButton)btnSignIn).SetUnderline();
            btnSignIn.Activated += BtnSignIn_Activated;
            lblError.StringValue = "";

            btnForgot.Setup(DesktopStrings.login_forgot_password, "BeVietnam-Regular", 11, LorvevoColors.GrayTextColor);
            // Right-aligns the forgot-password link with the password box: for a box at X 20 with
            // width 300 and a link 100 wide, the link goes to X 220, keeping its Y and size.
            var forgotPopoverX = txtPassword.Frame.Width + txtPassword.Frame.X - btnForgot.Frame.Width;
            btnForgot.Frame = new CGRect(forgotPopoverX, btnForgot.Frame.Y, btnForgot.Frame.Width, btnForgot.Frame.Height);

            btnForgot.Activated += BtnForgot_Activated;

            txtUsername.SetPlaceholder(DesktopStrings.login_email);
            txtPassword.SetPlaceholder(DesktopStrings.login_password);

            btnLogin.Activated += BtnLogin_Activated;

            txtUsername.Changed += TxtUsername_Changed;
            txtPassword.Changed += TxtPassword_Changed;
            // Starts disabled because both fields are empty when the view loads; the Changed
            // handlers re-evaluate it on every edit.
            CanLogin = false;
        }

        private void BtnForgot_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                var url = new NSUrl(Links.forgot_pass);
                NSWorkspace.SharedWorkspace.OpenUrl(url);
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("LoginViewcontroller.ForgotPassword", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BtnSignIn_Activated(object sender, EventArgs e)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                SettingsWindowController.PushViewController("RegisterVC");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("LoginVC.SignIn", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        void TxtPassword_Changed(object sender, EventArgs e)
        {
            CheckValidInput();
        }

        void TxtUsername_Changed(object sender, EventArgs e)
        {
            CheckValidInput();
        }

        private void CheckValidInput()
        {
            // Only emptiness is checked, so a single space in each field is enough to enable
            // login.
            CanLogin = !string.IsNullOrEmpty(txtPassword.StringValue) && !string.IsNullOrEmpty(txtUsername.StringValue);
        }

        private async void BtnLogin_Activated(object sender, EventArgs e)
        {
            if (IsBusy || !CanLogin)
            {
                return;
            }

            ((BackgroundButton)btnLogin).IsLoading = true;
            // The loading state and busy flag are always undone in finally, including on the early
            // return after cancellation.
            IsBusy = true;
            try
            {
                // Passing false cancels any earlier login still in flight, so only the newest
                // request's answer is acted on.
                var ct = GetCancellationToken(false);
                var response = await AppDelegate.RestClient.Login(txtUsername.StringValue, txtPassword.StringValue, ct: ct);
                // A cancelled request returns without touching the UI; finally still clears the
                // busy and loading state.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                if (response.Result)
                {
                    // An empty value, including the empty default, sends the user to onboarding
                    // instead of the main tabs.
                    if (string.IsNullOrEmpty(AppDelegate.AppSettings.Get<string>("onboarding_shown", "")))
                    {
                        // It means the user has just installed the program
                        SettingsWindowController.PushViewController("OnBoardingVC");
                    }
                    else
                    {
                        SettingsWindowController.SetViewController("MainTabVC");
                    }

                    // Navigation has already happened before these steps, so an exception from
                    // backup startup or the database update is only logged and leaves the user on
                    // the new screen.
                    AppDelegate.Analytics.SetUserId(txtUsername.StringValue);
                    await AppDelegate.StartBackupServices();
                    AppDelegate.Analytics.LogEvent("LoggedIn", new()
                    {
                        { "Username", txtUsername.StringValue }
                    });
                    await AppDelegate.Database.UpdateCurrentUser(txtUsername.StringValue, System.Reflection.Assembly.GetExecutingAssembly().Location);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Unauthorized means rejected credentials; any other non-OK status is reported
                    // as a connectivity problem.
                    lblError.StringValue = DesktopStrings.login_wrong_user_pass;
                    HighlightError = true;
                }
                else if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    lblError.StringValue = DesktopStrings.error_check_internet;
                }
                else
                {
                    // An OK status with a false result means the server refused the login for its
                    // own reason, shown from the response's error message.
                    lblError.StringValue = response.GetResponseErrorMessage();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged only; the error label keeps whatever it held before.
                AppDelegate.Analytics.LogException("LoginViewController.LoginActivated", ex);
            }
            finally
            {
                IsBusy = false;
                ((BackgroundButton)btnLogin).IsLoading = false;
            }
        }
    }
}
