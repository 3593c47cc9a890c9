/*
 * Looks for another process with the same name but a different id and handles only the first one
 * found. With replace it kills that process and returns false; otherwise it brings that process's
 * window forward, writes a fresh empty Open.txt under LocalAppData\.lorvevo and returns true. Any
 * exception is swallowed and leaves the result found so far.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Lorvevo.Windows
{
    public sealed class SingleInstance
    {
        public static bool AlreadyRunning(bool replace)
        {
            bool alreadyRunning = false;

            try {
                Process currentProcess = Process.GetCurrentProcess();
                Process[] processList = Process.GetProcesses();
                foreach (Process process in processList) {
                    // Matching on ProcessName while excluding this process's own id finds other
                    // copies of the same executable.
                    if ((process.Id != currentProcess.Id) && 
                        (process.ProcessName.Equals(currentProcess.ProcessName))) {
                        if (replace) {
                            process.Kill();
                        } else {
                            alreadyRunning = true;
                            var hwnd = process.MainWindowHandle;
                            // A minimized window is shown again before it is brought to the
                            // foreground.
                            if (User32API.IsIconic(hwnd))
                                User32API.ShowWindow(hwnd, User32API.SW_RESTORE);
                            User32API.SetForegroundWindow(hwnd);

                            // reload the possible upload request
                            var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".lorvevo", "Open.txt");
                            // Deleting and then creating gives an empty file with a new timestamp
                            // even if one already exists; a missing ".lorvevo" folder makes
                            // File.Create throw, which the outer catch swallows.
                            if (File.Exists(fileName)) {
                                File.Delete(fileName);
                            }

                            File.Create(fileName).Close();
                        }

                        break;
                    }
                }
            } catch { }

            return alreadyRunning;
        }
    }
}
