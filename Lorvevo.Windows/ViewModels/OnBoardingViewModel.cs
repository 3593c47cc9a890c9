/*
 * Drives a three-step onboarding screen. Each tap swaps the bound title and body text and advances
 * PageIndex. The tap after the third page records that onboarding was shown and sends the main
 * frame to the transfer mode page. The class also holds a helper that registers two assemblies
 * with regasm from an elevated command prompt.
 */
using Lorvevo.Desktop.Resources;
using RenraVan;
using System;
using System.Diagnostics;
using System.IO;
using Xamarin.Forms;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Lorvevo.Windows.ViewModels
{
    internal class OnBoardingViewModel : BaseViewModel
    {
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                SetProperty(ref _title, value);
            }
        }

        private string _bodyText;
        public string BodyText
        {
            get { return _bodyText; }
            set
            {
                SetProperty(ref _bodyText, value);
            }
        }

        private int _pageIndex;
        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                SetProperty(ref _pageIndex, value);
            }
        }

        public Command TappedCommand { get; private set; }


        /// <summary>
        /// Starts on the first page; the texts for later pages are set only by OnTapped.
        /// </summary>
        public OnBoardingViewModel()
        {
            PageIndex = 0;
            BodyText = DesktopStrings.on_boarding_text_1;
            Title = DesktopStrings.on_boarding_title_1;
            TappedCommand = new Command(OnTapped);
        }

        /// <summary>
        /// PageIndex is the page shown before the tap: 0 moves to page two, 1 moves to page three,
        /// and 2 or more stores "onboarding_shown" and navigates on. The index is incremented
        /// unless an exception is logged, so a tap at 2 leaves it at 3, and any later tap repeats
        /// the store and the navigation.
        /// </summary>
        private void OnTapped()
        {
            try
            {
                if (PageIndex == 0)
                {
                    BodyText = DesktopStrings.on_boarding_text_2;
                    Title = DesktopStrings.on_boarding_title_2;
                }
                else if (PageIndex == 1)
                {
                    BodyText = DesktopStrings.on_boarding_text_3;
                    Title = DesktopStrings.on_boarding_title_3;
                }
                else
                {
                    App.AppSettings.AddOrUpdateValue("onboarding_shown", "true");

                    SettingsWindow.Instance.MainFrame.Navigate(new Uri("Pages/TransferModePage.xaml", UriKind.RelativeOrAbsolute));
                }

                PageIndex++;
            }
            catch(Exception ex)
            {
                App.Analytics.LogException("OnBoardingViewModel.OnTapped", ex);
            }
        }

        /// <summary>
        /// Builds one "cmd /C" line whose steps are joined with "&amp;", so each step runs even if
        /// an earlier one fails. regasm.exe is copied from its folder into the temp folder and run
        /// there, registering the DllRegister and SelleTor.DllRegister assemblies with /codebase.
        /// The "runas" verb with UseShellExecute asks Windows for elevation. Exceptions are shown
        /// in a message box.
        /// </summary>
        private void RegisterDlls()
        {
            try
            {
                DllRegister dllRegister = new DllRegister();
                string regasmPath = dllRegister.GetRegasmFolder();
                string dllPath = dllRegister.GetDllPath();
                string dllOverlaysPath = new SelleTor.DllRegister().GetDllPath();

                string cmdPath = $@"cd ""{regasmPath}""";
                string cmdCopy = $@"copy regasm.exe ""{Path.GetTempPath()}""";
                string cmdTempPath = $@"cd ""{Path.GetTempPath()}""";
                string cmdRegisterDll = $@"regasm /codebase ""{dllPath}""";
                string cmdRegisterOverlaysDll = $@"regasm /codebase ""{dllOverlaysPath}""";

                LogMessage("1: " + cmdPath);
                LogMessage("2: " + cmdCopy);
                LogMessage("3: " + cmdTempPath);
                LogMessage("4: " + cmdRegisterDll);
                LogMessage("5: " + cmdRegisterOverlaysDll);

                Process proc = new Process();
                proc.StartInfo.FileName = "CMD.exe";
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.Arguments = "/C " + cmdPath + " & " + cmdCopy + " & " + cmdTempPath + " & " + cmdRegisterDll + " & " + cmdRegisterOverlaysDll;
                proc.Start();
            }
            catch (Exception ex)
            {
                LogMessage("Exception: " + ex.ToString());
                MessageBox.Show(ex.ToString());
            }
        }

        private void LogMessage(string message)
        {
        }
    }
}
