/*
 * Backs a help page: it logs a HelpAuto analytics event when constructed and offers a close
 * command that navigates back, logging navigation errors instead of throwing.
 */
using System;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    class HelpAutoViewModel : BaseViewModel
    {
        public Command CloseCommand { get; private set; }

        public HelpAutoViewModel()
        {
            CloseCommand = new Command(OnClose);

            // Null-conditional, so construction still succeeds when analytics is not set.
            App.Analytics?.LogEvent("HelpAuto", null);
        }

        private void OnClose()
        {
            try
            {
                Navigation.GoBack();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("HelpAutoViewModel.Close", ex);
            }
        }
    }
}
