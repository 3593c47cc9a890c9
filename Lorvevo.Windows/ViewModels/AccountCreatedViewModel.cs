/*
 * View model for the screen shown after an account is created. SetExtraData fills the user, space
 * and web address from navigation data. NextCommand moves the settings window to its logged-in
 * state and records the user, and OpenWebAddressCommand opens the web address. Exceptions from
 * either command are logged through App.Analytics instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using Lorvevo.Desktop;
using System.Reflection;

namespace Lorvevo.Windows.ViewModels
{
    class AccountCreatedViewModel : BaseViewModel
    {

        public Command NextCommand { get; private set; }
        public Command OpenWebAddressCommand { get; private set; }

        public AccountCreatedViewModel()
        {
            NextCommand = new Command(OnNext);
            OpenWebAddressCommand = new Command(OnOpenWebAddress);
        }

        public override void SetExtraData(Dictionary<string, string> extraData)
        {
            // Only keys that are present overwrite the properties; a missing key leaves the
            // earlier value in place.
            if (extraData.ContainsKey("USERNAME"))
                UserName = extraData["USERNAME"];
            if (extraData.ContainsKey("SPACENAME"))
                SpaceName = extraData["SPACENAME"];
            if (extraData.ContainsKey("WEB_ADDRESS"))
                WebAddress = extraData["WEB_ADDRESS"];
        }

        string _webAddress;
        public string WebAddress
        {
            get { return _webAddress; }
            set { SetProperty(ref _webAddress, value); }
        }

        string _spaceName;
        public string SpaceName
        {
            get
            {
                return _spaceName;
            }
            set
            {
                SetProperty(ref _spaceName, value);
            }
        }

        string _userName;
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                SetProperty(ref _userName, value);
            }
        }

        private void OnNext()
        {
            try
            {
                // The window switches to its logged-in state first; the user record update then
                // runs without being awaited and receives the running executable's location.
                SettingsWindow.Instance.OnLoggedIn();
                App.Database.UpdateCurrentUser(UserName, Assembly.GetExecutingAssembly().Location).SafeFireAndForget();
            }   catch (Exception ex)
            {
                App.Analytics.LogException("AccountCreatedViewModel.OnNext", ex);
            }
        }

        private void OnOpenWebAddress()
        {
            try
            {
                // Process.Start hands the address to the shell's default handler; a null or
                // unusable address throws, and the catch below logs it.
                System.Diagnostics.Process.Start(WebAddress);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AccountCreatedViewModel.OnOpenWebAddress", ex);
            }
        }
    }
}
