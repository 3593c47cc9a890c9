/*
 * Handles the choice between manual and automatic transfer: each mode command opens the matching
 * tab of the settings window, and each help command shows a help page inside that window's frame.
 * Help pages are handed the frame's NavigationService before being shown.
 */
using Lorvevo.Windows.Pages;
using System;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Lorvevo.Windows.ViewModels
{
    internal class TransferModeViewModel : BaseViewModel
    {
        #region Properties

        #region Commands
        public Xamarin.Forms.Command ManualCommand { get; private set; }
        public Xamarin.Forms.Command AutoCommand { get; private set; }
        
        public Xamarin.Forms.Command HelpManualCommand { get; private set; }
        public Xamarin.Forms.Command HelpAutoCommand { get; private set; }

        #endregion Commands

        #endregion Properties

        public TransferModeViewModel() : base()
        {
            ManualCommand = new Xamarin.Forms.Command(OnManual);
            AutoCommand = new Xamarin.Forms.Command(OnAutomatic);

            HelpManualCommand = new Xamarin.Forms.Command(OnHelpManual);
            HelpAutoCommand = new Xamarin.Forms.Command(OnHelpAuto);
        }

        #region Events
        private void OnManual()
        {
            // Opens the Manual tab of the settings window instance.
            SettingsWindow.Instance.OpenSettings(SettingsWindow.SettingsTab.Manual);
        }

        private void OnAutomatic()
        {
            // Automatic transfer opens the Backup tab.
            SettingsWindow.Instance.OpenSettings(SettingsWindow.SettingsTab.Backup);
        }

        private void OnHelpManual()
        {
            try
            {
                var page = new HelpManualPage();
                // The page's view model gets the same NavigationService used to show the page, so
                // its own navigation stays in the settings frame; a DataContext that is not a
                // BaseViewModel throws, and the exception is logged.
                NavigationService navigationService = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)page.DataContext).SetNavigation(navigationService);

                navigationService.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransferModeViewModel.OnHelpManual", ex);
            }
        }

        private void OnHelpAuto()
        {
            try
            {
                var page = new HelpAutoPage();
                // Same sequence as the manual help page, with the automatic help page.
                NavigationService navigationService = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)page.DataContext).SetNavigation(navigationService);

                navigationService.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("TransferModeViewModel.OnHelpAuto", ex);
            }
        }
        #endregion Events
    }
}
