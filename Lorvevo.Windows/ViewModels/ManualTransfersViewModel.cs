/*
 * Backs the manual transfers menu. Upload and download hand off to the settings window's manual
 * and download modes, help moves the main frame to a help page, and a
 * NoFilesFoundToDownloadMessage raises the no-files popup.
 */
using Lorvevo.Windows.Pages;
using System;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    internal class ManualTransfersViewModel : BaseViewModel
    {
        public Command UploadCommand { get; private set; }
        public Command DownloadCommand { get; private set; }
        public Command HelpCommand { get; private set; }

        public Command ClosePopupCommand { get; private set; }

        private bool _showingNoFilesPopup;
        public bool ShowingNoFilesPopup
        {
            get { return _showingNoFilesPopup; }
            set
            {
                SetProperty(ref _showingNoFilesPopup, value);
            }
        }

        public ManualTransfersViewModel()
        {
            UploadCommand = new Command(OnUpload);
            DownloadCommand = new Command(OnDownload);
            HelpCommand = new Command(OnHelp);
            ClosePopupCommand = new Command(OnClosePopup);

            // WeakReferenceMessenger holds this recipient weakly, so the registration alone does
            // not keep the view model alive. The popup flag set here is cleared again by
            // ClosePopupCommand.
            WeakReferenceMessenger.Default.Register<NoFilesFoundToDownloadMessage>(this, async (r, m) =>
            {
                ShowingNoFilesPopup = true;
            });
        }

        private void OnUpload()
        {
            SettingsWindow.Instance.OpenManualMode(null);
            App.Analytics.LogEvent("ManualUpload");
        }

        private void OnDownload()
        {
            SettingsWindow.Instance.OpenDownloadMode(null);
            App.Analytics?.LogEvent("ManualDownload");
        }

        private void OnClosePopup()
        {
            ShowingNoFilesPopup = false;
        }

        /// <summary>
        /// The help page's view model receives the main frame's NavigationService before the frame
        /// navigates to it. Any exception is logged, and the menu stays where it is.
        /// </summary>
        private void OnHelp()
        {
            try
            {
                var page = new HelpManualPage();
                var navigation = SettingsWindow.Instance.MainFrame.NavigationService;
                ((BaseViewModel)page.DataContext).SetNavigation(navigation);
                navigation.Navigate(page);
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ManualTransfersViewModel.OnHelp", ex);
            }
        }
    }
}
