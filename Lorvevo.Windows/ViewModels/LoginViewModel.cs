/*
 * Holds the login form state and runs sign-in. The Username and Password setters clear any shown
 * error and recompute CanLogin, so the login command returns early until both are non-empty. The
 * password reaches the view model through OnPasswordChanged. A login request takes a fresh
 * cancellation token and calls the REST client. On success it notifies the settings window and the
 * app, logs analytics and stores the user in the database; failures are turned into an error
 * message. Opening registration cancels any token still held.
 */
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Services;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        string _username;
        string _password;
        string _errorMessage;
        bool _highlightError;
        bool _canLogin;

        public Command LoginCommand { get; private set; }
        public Command RegisterCommand { get; private set; }
        public Command ForgotPasswordCommand { get; private set; }

        public string Username
        {
            get => _username;
            set
            {
                SetProperty(ref _username, value);
                ErrorMessage = null;
                HighlightError = false;
                // Reads through the properties; when the constructor sets Username, Password is
                // still null, so CanLogin starts false.
                CanLogin = !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username);
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                SetProperty(ref _password, value);
                ErrorMessage = null;
                HighlightError = false;
                CanLogin = !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set { SetProperty(ref _errorMessage, value); }
        }

        public bool HighlightError
        {
            get => _highlightError;
            set { SetProperty(ref _highlightError, value); }
        }

        public bool CanLogin
        {
            get => _canLogin;
            set { SetProperty(ref _canLogin, value); }
        }

        public LoginViewModel()
        {
            LoginCommand = new Command(() => OnLoginRequested().SafeFireAndForget());
            RegisterCommand = new Command(OnShowRegister);
            ForgotPasswordCommand = new Command(OpenForgotPassword);

            // Prefills the last saved e-mail, or an empty string. This also runs the Username
            // setter, which initialises CanLogin and clears errors.
            Username = App.AppSettings.GetValueOrDefault("user_email", "", null);
        }

        /// <summary>
        /// Called by the view with the new password text; an exception while setting it is logged,
        /// not rethrown.
        /// </summary>
        public void OnPasswordChanged(string newPassword)
        {
            try
            {
                Password = newPassword;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("LoginViewModel.OnPasswordChanged", ex);
            }
        }

        private async Task OnLoginRequested()
        {
            if (IsBusy || !CanLogin)
                return;

            IsBusy = true;
            try
            {
                // Cancels and replaces any earlier token source before the request starts.
                var ct = GetCancellationToken();
                var response = await App.RestClient.Login(Username, Password, null, ct);
                // If the token was cancelled while the call was awaited, for example by Dispose,
                // the response is dropped without touching the UI.
                if (ct.IsCancellationRequested)
                    return;

                if (response.Result)
                {
                    App.Analytics?.SetUserId(Username);

                    SettingsWindow.Instance.OnLoggedIn();
                    // Not awaited, so the database update below does not wait for the app-level
                    // logged-in work.
                    App.Instance.OnLoggedIn().SafeFireAndForget();

                    App.Analytics?.LogEvent("LoggedIn", new Dictionary<string, string> { { "Username", Username } });

                    //Save user login & app path
                    await App.Database.UpdateCurrentUser(Username, Assembly.GetExecutingAssembly().Location);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ErrorMessage = DesktopStrings.login_wrong_user_pass;
                    HighlightError = true;
                }
                else if (response.StatusCode != HttpStatusCode.OK && !Utils.IsInternetAvailable())
                {
                    ErrorMessage = DesktopStrings.error_check_internet;
                }
                else
                {
                    ErrorMessage = Lorvevo.Utils.GetResponseErrorMessage(response);
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("LoginViewModel.OnLoginRequested", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens the forgot-password link through the shell. IsBusy only blocks re-entry during
        /// this synchronous call.
        /// </summary>
        private void OpenForgotPassword()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                System.Diagnostics.Process.Start(Links.forgot_pass);

                App.Analytics?.LogEvent("OpenForgotPassord", null);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("LoginViewModel.OpenForgotPassword", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnShowRegister()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                // Cancels and releases the token source left by the last login before the register
                // page is shown.
                CancelCancellationToken();
                SettingsWindow.Instance.ShowRegisterPage();

                App.Analytics.LogEvent("ShowRegisterPage", null);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("LoginViewModel.OnShowRegister", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
