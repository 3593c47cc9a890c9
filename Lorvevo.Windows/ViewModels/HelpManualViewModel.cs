/*
 * Backs a help page: it logs a HelpManual analytics event when constructed and offers a close
 * command that navigates back, logging navigation errors instead of throwing.
 */
using System;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    class HelpManualViewModel : BaseViewModel
    {
        public Command CloseCommand { get; private set; }

        public HelpManualViewModel()
        {
            CloseCommand = new Command(OnClose);

            // Null-conditional, so construction still succeeds when analytics is not set.
            App.Analytics?.LogEvent("HelpManual", null);
        }

        private void OnClose()
        {
            try
            {
                Navigation.GoBack();
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("HelpManualViewModel.Close", ex);
            }
        }
    }
}
