/*
 * Downloads the installer from Utils.AppInstallerUrl into the temp folder, starts it and shuts the
 * running application down. The busy flag makes repeated clicks return early while a download is
 * in progress. Failures are logged, and the finally block clears the flag.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Lorvevo.Windows.ViewModels
{
    class ForceUpdateViewModel : BaseViewModel
    {
        public Command UpdateCommand { get; private set; }

        public ForceUpdateViewModel()
        {
            UpdateCommand = new Command(() => OnUpdate().SafeFireAndForget());
        }

        private async Task OnUpdate()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                var tempPath = System.IO.Path.GetTempPath();
                var exePath = System.IO.Path.Combine(tempPath, "Lorvevo.Win.exe");

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, exePath);
                    var file = new System.IO.FileInfo(exePath);
                    // Launch and shutdown happen only if the downloaded file exists; otherwise the
                    // method ends and the app keeps running.
                    if (file.Exists)
                    {
                        System.Diagnostics.Process.Start(exePath);
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("ForceUpdateVM.OnUpdate", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
