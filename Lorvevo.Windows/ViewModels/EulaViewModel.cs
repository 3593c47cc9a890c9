/*
 * Backs a page whose close command navigates back, logging any navigation failure to analytics
 * instead of letting it escape the command.
 */
using System;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    class EulaViewModel : BaseViewModel
    {
        public Command CloseCommand { get; private set; }

        public EulaViewModel()
        {
            CloseCommand = new Command(OnClose);
        }

        private void OnClose()
        {
            try
            {
                Navigation.GoBack();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("EulaViewModel.Close", ex);
            }
        }
    }
}
