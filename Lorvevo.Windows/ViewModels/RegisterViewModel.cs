/*
 * Backs the account registration form. The field setters clear any error state and recompute
 * CanRegister, which gates the register command. OnRegister validates the email and the password
 * match, checks connectivity, picks a supported language and calls the registration API. When the
 * account is created, it logs in and passes the account details to the settings window. Cancel
 * cancels the pending token and calls the settings window's OnLoggedOut.
 */
using Lorvevo.Core.Resources;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    internal class RegisterViewModel : BaseViewModel
    {
        private string _username;
        public string Username
        {
            get { return _username; }
            // Editing any of the three text fields clears the message and that field's highlight,
            // so old errors disappear as the user types, and then re-evaluates CanRegister.
            set
            {
                SetProperty(ref _username, value);

                HighlightEmailError = false;
                ErrorMessage = null;

                UpdateCanRegister();
            }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set
            {
                SetProperty(ref _password, value);

                HighlightPasswordError = false;
                ErrorMessage = null;

                UpdateCanRegister();
            }
        }

        private string _passwordConfirm;
        public string PasswordConfirm
        {
            get { return _passwordConfirm; }
            set
            {
                SetProperty(ref _passwordConfirm, value);

                HighlightPasswordError = false;
                ErrorMessage = null;

                UpdateCanRegister();
            }
        }

        /// <summary>
        /// Subscribe is sent with the registration request but does not affect CanRegister;
        /// AcceptTerms does.
        /// </summary>
        private bool _subscribe = false;
        public bool Subscribe
        {
            get { return _subscribe; }
            set
            {
                SetProperty(ref _subscribe, value);
            }
        }

        private bool _acceptTerms = false;
        public bool AcceptTerms
        {
            get { return _acceptTerms; }
            set
            {
                SetProperty(ref _acceptTerms, value);
                UpdateCanRegister();
            }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                SetProperty(ref _errorMessage, value);
            }
        }

        private bool _highlightEmailError = false;
        public bool HighlightEmailError
        {
            get { return _highlightEmailError; }
            set
            {
                SetProperty(ref _highlightEmailError, value);
            }
        }

        private bool _highlightPasswordError = false;
        public bool HighlightPasswordError
        {
            get { return _highlightPasswordError; }
            set
            {
                SetProperty(ref _highlightPasswordError, value);
            }
        }

        private bool _canRegister = false;
        public bool CanRegister
        {
            get { return _canRegister; }
            set
            {
                SetProperty(ref _canRegister, value);
            }
        }

        public Command SubscribeCommand { get; private set; }
        public Command AcceptTermsCommand { get; private set; }
        public Command RegisterCommand { get; private set; }
        public Command CancelCommand { get; private set; }
        public Command TermsCommand { get; private set; }

        public RegisterViewModel()
        {
            SubscribeCommand = new Command(() => { Subscribe = !Subscribe; });
            AcceptTermsCommand = new Command(() => { AcceptTerms = !AcceptTerms; });
            RegisterCommand = new Command(() => { OnRegister().SafeFireAndForget(); });
            CancelCommand = new Command(OnCancel);
            TermsCommand = new Command(OnTerms);
        }

        private void OnTerms()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                Process.Start(Links.terms);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.OnTerms", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// True only when all three text fields are non-empty and the terms are accepted.
        /// Whitespace counts as content, so format checks are left to OnRegister.
        /// </summary>
        private void UpdateCanRegister()
        {
            try
            {
                CanRegister = !String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password) && !String.IsNullOrEmpty(PasswordConfirm) && AcceptTerms;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.UpdateCanRegister", ex);
            }
        }

        /// <summary>
        /// These public entry points go through the property setters, so error clearing and the
        /// CanRegister update still happen.
        /// </summary>
        public void OnPasswordChanged(string newPassword)
        {
            Password = newPassword;
        }

        public void OnPasswordConfirmChanged(string newPasswordConfirm)
        {
            PasswordConfirm = newPasswordConfirm;
        }

        private void OnCancel()
        {
            try
            {
                CancelCancellationToken();

                SettingsWindow.Instance.OnLoggedOut();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("RegisterViewModel.OnCancel", ex);
            }
        }

        /// <summary>
        /// Returns early when busy or when CanRegister is false, which also ensures Password is
        /// non-empty before Equals is called on it. Checks run in order: email format, then an
        /// exact case-sensitive password match, then connectivity. The first failure sets its
        /// message, and the first two also highlight a field. IsBusy is cleared in finally on every
        /// return path.
        /// </summary>
        private async Task OnRegister()
        {
            if (IsBusy || !CanRegister)
                return;

            IsBusy = true;

            try
            {
                if (!Lorvevo.Utils.IsValidEmail(Username))
                {
                    ErrorMessage = Errors.error_82;
                    HighlightEmailError = true;
                    return;
                }

                if (!Password.Equals(PasswordConfirm))
                {
                    ErrorMessage = DesktopStrings.register_password_mismatch;
                    HighlightPasswordError = true;
                    return;
                }

                if (!Utils.IsInternetAvailable())
                {
                    ErrorMessage = DesktopStrings.error_check_internet;
                    return;
                }

                // Only es, fr, de and it pass through; any other UI language, such as "pt", is
                // sent as "en".
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                if (!(lang.Equals("es") || lang.Equals("fr") || lang.Equals("de") || lang.Equals("it")))
                    lang = "en";

                var ct = GetCancellationToken(false);
                var response = await App.RestClient.RegisterUser(Username, Password, Subscribe, lang, ct);
                // Checked after each awaited call, so a cancelled token stops the flow before any
                // further UI or state change.
                if (ct.IsCancellationRequested)
                    return;

                // Success needs both a Created status and a result body. The same credentials are
                // then used to log in. The space name and private URL from the registration result
                // go to the account-created view, login completion starts without being awaited,
                // and the current user row is updated with the running assembly's path.
                if (response.StatusCode == System.Net.HttpStatusCode.Created && response.Result != null)
                {
                    var loginResult = await App.RestClient.Login(Username, Password, null, ct);
                    if (ct.IsCancellationRequested)
                        return;

                    if (loginResult.Result)
                    {
                        System.Collections.Generic.Dictionary<string, string> param = new System.Collections.Generic.Dictionary<string, string>();
                        param.Add("USERNAME", Username);
                        param.Add("SPACENAME", response.Result.SpaceName);
                        param.Add("WEB_ADDRESS", response.Result.PrivateURL);

                        SettingsWindow.Instance.OnAccountCreated(param);
                        App.Instance.OnLoggedIn().SafeFireAndForget();
                        await App.Database.UpdateCurrentUser(Username, Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        ErrorMessage = DesktopStrings.error_something_wrong;
                    }

                    return;
                }

                // Any other response shows the message derived from it, and error code 81 also
                // highlights the email field.
                ErrorMessage = Lorvevo.Utils.GetResponseErrorMessage(response);

                if (response.ErrorCode == 81)
                {
                    HighlightEmailError = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, and ErrorMessage keeps whatever it held before.
                App.Analytics.LogException("RegisterViewModel.OnRegister", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
