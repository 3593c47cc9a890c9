/*
 * Runs the account registration screen. It localises the texts and keeps the register button
 * disabled until the terms box is ticked and all three fields are filled. On submit it validates
 * the input, creates the account through the REST client and then logs in with the same
 * credentials. After a successful login it shows the account-created page with the returned space
 * details, starts backup services and records analytics. IsBusy and the button's loading state
 * block overlapping submissions and are reset on every outcome, while Cancel pops back to the
 * previous controller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;
using Lorvevo.Models.Auth;
using Lorvevo.Services;

namespace Lorvevo.Mac
{
	[Register("RegisterViewController")]
	public class RegisterViewController : BaseViewController
    {
        #region Constructors

        // Called when created from unmanaged code
        public RegisterViewController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public RegisterViewController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        // Call to load from the XIB/NIB file
		public RegisterViewController() : base("RegisterView", NSBundle.MainBundle)
        {
            Initialize();
        }
        // Shared initialization code
        void Initialize()
        {
        }

        #endregion

        //strongly typed view accessor
        public new RegisterView View
        {
            get
            {
                // The cast throws if the loaded base view is not a RegisterView.
                return (RegisterView)base.View;
            }
        }
  

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			lblTitle.StringValue = DesktopStrings.desktop_register_title;
			lblSubtitle.StringValue = DesktopStrings.register_title;

			// Placeholder modifications
			txtEmail.SetPlaceholder(DesktopStrings.login_email);
			txtPassword.SetPlaceholder(DesktopStrings.login_password);
            txtConfirmPassword.SetPlaceholder(DesktopStrings.register_password_confirm);

            // All three fields share one handler, so every edit re-evaluates the button state and
            // clears any error shown.
            txtEmail.Changed += InputTextChanged;
			txtPassword.Changed += InputTextChanged;
			txtConfirmPassword.Changed += InputTextChanged;

			lblNewsletter.StringValue = DesktopStrings.register_subscribe;


            btnCancel.SetText(DesktopStrings.cancel);
			btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
			btnCancel.Activated += BtnCancel_Activated;

			btnRegister.SetText(DesktopStrings.desktop_register_register);
			btnRegister.Activated += BtnRegister_Activated;

			btnTerms.Setup(DesktopStrings.register_read_conditions, "BeVietnam-Regular", 12, LorvevoColors.OkColor);
			btnTerms.Enabled = true;
			btnTerms.Activated += BtnTerms_Activated;

			// Newsletter starts opted in and terms unticked, so the CheckCanRegister call below
			// leaves Register disabled at first.
			checkBoxNewsletter.Checked = true;
			checkBoxTerms.Checked = false;
			checkBoxTerms.CheckedChanged += CheckBoxTerms_CheckedChanged;

			CheckCanRegister();

		}

		void InputTextChanged(object sender, EventArgs e)
		{
			CheckCanRegister();
		}

		void CheckBoxTerms_CheckedChanged(object sender, bool e)
		{
			CheckCanRegister();
		}

		/// <summary>
		/// Register is enabled only when terms are accepted and no field is empty. For example,
		/// terms ticked with an empty confirm field still disables it. Clearing lblError here hides
		/// the previous error on any edit.
		/// </summary>
		void CheckCanRegister()
		{
			btnRegister.IsDisabled = !checkBoxTerms.Checked
									|| string.IsNullOrEmpty(txtEmail.StringValue)
				                    || string.IsNullOrEmpty(txtPassword.StringValue)
				                    || string.IsNullOrEmpty(txtConfirmPassword.StringValue);

			lblError.StringValue = string.Empty;
		}

		void BtnTerms_Activated(object sender, EventArgs e)
		{
			NSUrl url = new NSUrl(Links.terms);
			NSWorkspace.SharedWorkspace.OpenUrl(url);
		}

		async void BtnRegister_Activated(object sender, EventArgs e)
		{
			// Returns early while an earlier submission is still running or the form is
			// incomplete.
			if (IsBusy || btnRegister.IsDisabled)
				return;

			btnRegister.IsLoading = true;
			IsBusy = true;

			try
			{
				// Each validation failure returns early, and the finally block still clears IsBusy
				// and the loading state.
				if (!Lorvevo.Utils.IsValidEmail(txtEmail.StringValue))
				{
					lblError.StringValue = Errors.error_82;
					return;
				}

				if (!txtPassword.StringValue.Equals(txtConfirmPassword.StringValue))
				{
					lblError.StringValue = DesktopStrings.register_password_mismatch;
					return;
				}

				if (!Utils.IsInternetAvailable())
				{
					lblError.StringValue = DesktopStrings.error_check_internet;
					return;
				}

				// Only es, fr, de and it pass through unchanged. Any other UI language, for
				// example pt, is sent as en.
				string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
				if (!lang.Equals("es") && !lang.Equals("fr") && !lang.Equals("de") && !lang.Equals("it"))
					lang = "en";


				// After each awaited call the token is checked, and the handler returns without
				// touching the UI if cancellation was requested.
				var ct = GetCancellationToken(false);
				ResponseResultGeneric<RegisterResponse> response = await AppDelegate.RestClient.RegisterUser(txtEmail.StringValue, txtPassword.StringValue, checkBoxNewsletter.Checked, lang, ct);

				if (ct.IsCancellationRequested)
					return;

				// Success needs both HTTP 201 Created and a non-null result. Any other response is
				// turned into a message by GetResponseErrorMessage.
				if (response.StatusCode == System.Net.HttpStatusCode.Created && response.Result != null)
				{
					// Login
					ResponseResultGeneric<bool> logResponse = await AppDelegate.RestClient.Login(txtEmail.StringValue, txtPassword.StringValue, null, ct);

					if (ct.IsCancellationRequested)
						return;
					
					if (logResponse.Result)
					{
						// The account-created page must be pushed before Setup, because Setup acts
						// on whatever controller is current after the push. Setup receives the
						// space name and private URL from the registration result, not from the
						// login.
						await AppDelegate.Database.UpdateCurrentUser(txtEmail.StringValue, Assembly.GetExecutingAssembly().Location);

                        // Go to thank you page
                        SettingsWindowController.PushViewController("AccountCreatedVC");
                        (SettingsWindowController.CurrentViewController as AccountCreatedViewController).Setup(txtEmail.StringValue, response.Result.SpaceName, response.Result.PrivateURL);

                        // Update analytics
                        AppDelegate.Analytics.SetUserId(txtEmail.StringValue);
						// Backup services start after the analytics user id is set, and the
						// LoggedIn event records the email as Username.
						await AppDelegate.StartBackupServices();
						AppDelegate.Analytics.LogEvent("LoggedIn", new Dictionary<string, string>
						{
							{ "Username", txtEmail.StringValue }
						});

						await AppDelegate.Database.UpdateCurrentUser(txtEmail.StringValue, Assembly.GetExecutingAssembly().Location);
					}
					else
					{
						// Registration returned Created but login failed, so only a generic error
						// is shown.
						lblError.StringValue = DesktopStrings.error_something_wrong;
					}
				}
				else
				{
					lblError.StringValue = Lorvevo.Utils.GetResponseErrorMessage(response);
				}
			}
			catch (Exception ex)
			{
				// Any exception, including from login or from starting backups, is logged under
				// this handler's name and shown as a generic error.
				AppDelegate.Analytics.LogException("RegisterViewController.BtnRegister_Activated", ex);
				lblError.StringValue = DesktopStrings.error_something_wrong;
			}
			finally
			{
				IsBusy = false;
				btnRegister.IsLoading = false;
			}
		}

		void BtnCancel_Activated(object sender, EventArgs e)
		{
			try
			{
				// Failures while returning to the previous settings page are logged, not shown to
				// the user.
				SettingsWindowController.PopViewController();
			}
			catch (Exception ex)
			{
				AppDelegate.Analytics.LogException("RegisterViewController.Cancel", ex);
			}
        }

		[Outlet]
		BackgroundButton btnCancel { get; set; }

		[Outlet]
		BackgroundButton btnRegister { get; set; }

		[Outlet]
		TextButton btnTerms { get; set; }

		[Outlet]
		CheckBoxButton checkBoxNewsletter { get; set; }

		[Outlet]
		CheckBoxButton checkBoxTerms { get; set; }

		[Outlet]
		NSTextField lblError { get; set; }

		[Outlet]
		NSTextField lblNewsletter { get; set; }

		[Outlet]
		NSTextField lblSubtitle { get; set; }

		[Outlet]
		NSTextField lblTitle { get; set; }

		[Outlet]
		InputPasswordBox txtConfirmPassword { get; set; }

		[Outlet]
		InputTextBox txtEmail { get; set; }

		[Outlet]
		InputPasswordBox txtPassword { get; set; }

		/// <summary>
		/// Disposes each outlet that is set and nulls it, so a second call does nothing more.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (btnCancel != null)
			{
				btnCancel.Dispose();
				btnCancel = null;
			}

			if (btnRegister != null)
			{
				btnRegister.Dispose();
				btnRegister = null;
			}

			if (btnTerms != null)
			{
				btnTerms.Dispose();
				btnTerms = null;
			}

			if (checkBoxNewsletter != null)
			{
				checkBoxNewsletter.Dispose();
				checkBoxNewsletter = null;
			}

			if (checkBoxTerms != null)
			{
				checkBoxTerms.Dispose();
				checkBoxTerms = null;
			}

			if (lblError != null)
			{
				lblError.Dispose();
				lblError = null;
			}

			if (lblNewsletter != null)
			{
				lblNewsletter.Dispose();
				lblNewsletter = null;
			}

			if (lblSubtitle != null)
			{
				lblSubtitle.Dispose();
				lblSubtitle = null;
			}

			if (lblTitle != null)
			{
				lblTitle.Dispose();
				lblTitle = null;
			}

			if (txtEmail != null)
			{
				txtEmail.Dispose();
				txtEmail = null;
			}

			if (txtPassword != null)
			{
				txtPassword.Dispose();
				txtPassword = null;
			}

			if (txtConfirmPassword != null)
			{
				txtConfirmPassword.Dispose();
				txtConfirmPassword = null;
			}
		}
	}
}
