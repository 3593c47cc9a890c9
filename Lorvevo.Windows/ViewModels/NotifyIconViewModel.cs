/*
 * Backs the tray icon. It keeps a persisted paused flag in sync through messenger notifications,
 * opens or reuses a settings window in plain, upload or download mode, and pops up a transfers
 * window next to the taskbar. It also opens the user's online space in a browser, pauses or
 * resumes transfers, and shuts the application down. Each window field holds at most one window,
 * and the closing handlers unsubscribe and clear it so the next command builds a fresh one. Popup
 * placement reads the taskbar edge from the screen's working area and the DPI from GDI device
 * caps, then scales the popup's size before positioning it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Lorvevo.App.Services;
using Lorvevo.Services;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.ViewModels
{
    /// <summary>
    /// Provides bindable properties and commands for the NotifyIcon.
    /// </summary>
    public class NotifyIconViewModel : BindableBase
    {
        /// <summary>
        /// Null while no transfers popup is open; ShowTransfersCommand sets it and
        /// TransfersWindow_Closing clears it.
        /// </summary>
        private TransfersWindow _transfersWindow;
        /// <summary>
        /// Holds SettingsWindow.Instance while that window is open; SettingsWindow_Closing clears
        /// it.
        /// </summary>
        private SettingsWindow _settingsWindow;

        private bool _transfersPaused;
        /// <summary>
        /// Bound by the tray menu; StartCommand and PauseCommand write it, and so does the handler
        /// that rereads the PAUSED setting.
        /// </summary>
        public bool TransfersPaused
        {
            get { return _transfersPaused; }
            set { SetProperty(ref _transfersPaused, value); }
        }
        /// <summary>
        /// Points at the last constructed instance; the TransfersAddedAutoMessage handler goes
        /// through this property, not through the receiver argument.
        /// </summary>
        public static NotifyIconViewModel Instance { get; private set; }

        public NotifyIconViewModel()
        {
            // Init runs before Instance is assigned, but its handlers read Instance only when a
            // message arrives later.
            Init();
            Instance = this;
        }

        private void Init()
        {
            // Seeded from the persisted PAUSED setting (default false) and reread on every
            // UpdateContextMenuMessage, so changes made elsewhere reach the menu.
            TransfersPaused = App.AppSettings.GetValueOrDefault("PAUSED", false, null);

            // The default WeakReferenceMessenger keeps only a weak reference to this view model,
            // so these registrations do not keep it alive.
            WeakReferenceMessenger.Default.Register<UpdateContextMenuMessage>(this, (r, m) =>
            {
                TransfersPaused = App.AppSettings.GetValueOrDefault("PAUSED", false, null);
            });


            WeakReferenceMessenger.Default.Register<TransfersAddedAutoMessage>(this, (r, m) =>
            {
                // Dispatcher.Invoke runs the command on the WPF UI thread, which the window code
                // needs, and blocks the sender until it finishes.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Instance?.ShowTransfersCommand.Execute(null);
                });
            });
        }

        /// <summary>
        /// Shows a window, if none is already open.
        /// </summary>
        public ICommand ShowSettingsCommand
        {
            get
            {
                // Each get returns a new command object; all state lives in the view model's
                // fields, not in the command.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            // Only the first run fetches, subscribes to and shows the window;
                            // later runs just bring it to the front, keeping whatever tab it
                            // already shows.
                            if (_settingsWindow == null)
                            {
                                _settingsWindow = SettingsWindow.Instance;
                                _settingsWindow.Closing += SettingsWindow_Closing;
                                _settingsWindow.OpenSettings(SettingsWindow.SettingsTab.None);
                                _settingsWindow.Show();
                            }
                            _settingsWindow.Activate();
                        } catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", ex);
                        }
                    }
                };
            }
        }

        public ICommand UploadCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            // Unlike ShowSettingsCommand, this also switches an already open
                            // window to manual mode.
                            if (_settingsWindow == null)
                            {
                                _settingsWindow = SettingsWindow.Instance;
                                _settingsWindow.Closing += SettingsWindow_Closing;
                                _settingsWindow.OpenManualMode(null);
                                _settingsWindow.Show();
                            }
                            else
                            {
                                _settingsWindow.OpenManualMode(null);
                            }
                            _settingsWindow.Activate();
                        }
                        catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", ex);
                        }
                    }
                };
            }
        }
        public ICommand DownloadCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            // Follows the same flow as UploadCommand but opens download mode.
                            if (_settingsWindow == null)
                            {
                                _settingsWindow = SettingsWindow.Instance;
                                _settingsWindow.Closing += SettingsWindow_Closing;
                                _settingsWindow.OpenDownloadMode(null);
                                _settingsWindow.Show();
                            }
                            else
                            {
                                _settingsWindow.OpenDownloadMode(null);
                            }
                            _settingsWindow.Activate();
                        }
                        catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", ex);
                        }
                    }
                };
            }
        }
        public ICommand MySpaceCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            // Both values are read from settings on each run, unlike
                            // MainTabViewModel.OnMySpace, which uses its bound SpaceName; missing
                            // values become empty strings.
                            var sessionId = App.AppSettings.GetValueOrDefault("session_id", "", null);
                            var spaceName = App.AppSettings.GetValueOrDefault("space_name", "", null);
                            System.Diagnostics.Process.Start("https://private." + App.RestClient.EnvPrefix + "photospace.example/users/" + spaceName + "/folders" + "?sessionid=" + sessionId);
                        }
                        catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.MySpaceCommand", ex);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Occurs when a window is closed.
        /// </summary>        
        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Unsubscribing and clearing the field make the next settings command take the
                // SettingsWindow.Instance path again instead of reusing a closing window.
                _settingsWindow.Closing -= SettingsWindow_Closing;
                _settingsWindow = null;
                SettingsWindow.ClearInstance();
            } catch (Exception ex)
            {
                App.Analytics.LogException("NotifyIconViewModel.SettingsWindow_Closing", ex);
            }
        }

        /// <summary>
        /// Queries the operating system to determine the scaling factor for the specified screen.
        /// </summary>
        /// <param name="hostingScreen">The screen the window is located on</param>
        /// <returns>The number to scale by.</returns>
        private float GetScalingFactorX(System.Windows.Forms.Screen hostingScreen)
        {
            // 96 DPI is the 100% baseline, so the factor drops below 1 on scaled screens: at 144
            // DPI it is 96 / 144 ≈ 0.667. The device context is deleted right after the single
            // query.
            IntPtr dcHandle = CreateDC(hostingScreen.DeviceName, "", "", IntPtr.Zero);

            int logPixelsX = GetDeviceCaps(dcHandle, (int)DeviceCap.LOGPIXELSX);
            DeleteDC(dcHandle);
            return 96f / logPixelsX;
        }
        /// <summary>
        /// Queries the operating system to determine the scaling factor for the specified screen.
        /// </summary>
        /// <param name="hostingScreen">The screen the window is located on</param>
        /// <returns>The number to scale by.</returns>
        private float GetScalingFactorY(System.Windows.Forms.Screen hostingScreen)
        {
            // Same as GetScalingFactorX, but for the vertical axis, and read separately.
            IntPtr dcHandle = CreateDC(hostingScreen.DeviceName, "", "", IntPtr.Zero);

            int logPixelsY = GetDeviceCaps(dcHandle, (int)DeviceCap.LOGPIXELSY);
            DeleteDC(dcHandle);
            return 96f / logPixelsY;
        }

        /// <summary>
        /// ICommand that shows the transfers popup window.
        /// </summary>
        public ICommand ShowTransfersCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            var notify = App.NotifyIcon;
                            // Falls back to the first screen, which is used when the settings
                            // window has no height.
                            var trayLocation = System.Windows.Forms.Screen.AllScreens[0];

                            var settingsWindow = SettingsWindow.Instance;
                            // A settings instance with no laid-out height is cleared rather than
                            // used to pick a screen.
                            if (settingsWindow.ActualHeight <= 0)
                            {
                                SettingsWindow.ClearInstance();
                            } else
                            {
                                // Screen.FromHandle picks the monitor that holds the largest part
                                // of the settings window.
                                trayLocation = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(settingsWindow).Handle);
                            }


                            var taskBarLocation = GetTaskBarLocation(trayLocation);

                            double scalingFactorX = GetScalingFactorX(trayLocation);
                            double scalingFactorY = GetScalingFactorY(trayLocation);

                            // Position is computed only when the popup is created; a popup that is
                            // already open is just activated where it is.
                            if (_transfersWindow == null)
                            {
                                _transfersWindow = new TransfersWindow();
                                _transfersWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                                _transfersWindow.WindowState = WindowState.Normal;
                                _transfersWindow.Deactivated += TransfersWindow_Deactivated;
                                _transfersWindow.Closing += TransfersWindow_Closing;

                                double x = 0;
                                double y = 0;
                                // Height is a fixed 470 and width comes from the window's own
                                // Width, each divided by the factor: at 144 DPI the height becomes
                                // 470 / 0.667 ≈ 705.
                                double height = 470 / scalingFactorY;
                                double width = _transfersWindow.Width / scalingFactorX;
                                bool taskBarOnTop = false;

                                // The popup sits in the working-area corner next to the taskbar:
                                // bottom-right for bottom and right taskbars, top-right for top,
                                // bottom-left for left. Example at 96 DPI: working-area right 1920
                                // and bottom 1040 with width 350 give x 1570 and y 570.
                                if (taskBarLocation == TaskBarLocation.BOTTOM)
                                {
                                    x = trayLocation.WorkingArea.Right - width;
                                    y = trayLocation.WorkingArea.Bottom - height;
                                }
                                else if (taskBarLocation == TaskBarLocation.TOP)
                                {
                                    x = trayLocation.WorkingArea.Right - width;
                                    y = trayLocation.WorkingArea.Top;
                                    taskBarOnTop = true;
                                }
                                else if (taskBarLocation == TaskBarLocation.LEFT)
                                {
                                    x = trayLocation.WorkingArea.Left;
                                    y = trayLocation.WorkingArea.Bottom - height;
                                }
                                else if (taskBarLocation == TaskBarLocation.RIGHT)
                                {
                                    x = trayLocation.WorkingArea.Right - width;
                                    y = trayLocation.WorkingArea.Bottom - height;
                                }

                                _transfersWindow.SetDesiredPosition(x, y, height, width, taskBarOnTop);
                                _transfersWindow.Show();
                            }
                            _transfersWindow.Activate();
                        } catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowTransfersCommand", ex);
                        }
                    }
                };
            }
        }

        private TaskBarLocation GetTaskBarLocation(System.Windows.Forms.Screen screen)
        {
            TaskBarLocation location = TaskBarLocation.BOTTOM;
            // A full-width working area means the taskbar takes height, so it is at the top or
            // bottom; otherwise it is at a side. Example: bounds 1920x1080 with working-area top
            // 40 give TOP, and top 0 gives BOTTOM. A working area equal to the bounds also yields
            // BOTTOM.
            if (screen.WorkingArea.Width == screen.Bounds.Width) // top ou bottom
            {
                if (screen.WorkingArea.Top > screen.Bounds.Top)
                {
                    location = TaskBarLocation.TOP;
                }
                else
                {
                    location = TaskBarLocation.BOTTOM;
                }
            }
            else
            {
                if (screen.WorkingArea.Left > screen.Bounds.Left)
                {
                    location = TaskBarLocation.LEFT;
                }
                else
                {
                    location = TaskBarLocation.RIGHT;
                }
            }
            return location;
        }

        /// <summary>
        /// Gets the hosting screen's resolution.
        /// </summary>
        /// <returns>The hosting screen size.</returns>
        private System.Windows.Size GetHostingScreenSize()
        {
            var wih = new System.Windows.Interop.WindowInteropHelper(System.Windows.Window.GetWindow(_transfersWindow));
            IntPtr dcHandle = CreateDC(System.Windows.Forms.Screen.FromHandle(wih.Handle).DeviceName, "", "", IntPtr.Zero);
            int horizontalResolution = GetDeviceCaps(dcHandle, (int)DeviceCap.DESKTOPHORZRES);
            int verticalResolution = GetDeviceCaps(dcHandle, (int)DeviceCap.DESKTOPVERTRES);
            DeleteDC(dcHandle);

            return new System.Windows.Size(horizontalResolution, verticalResolution);
        }

        /// <summary>
        /// Occurs when a window is closed.
        /// </summary>        
        private void TransfersWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // This also runs when the Deactivated handler closes the popup; both handlers are
                // removed and the field is cleared, so the next ShowTransfersCommand rebuilds and
                // repositions the popup.
                _transfersWindow.Deactivated -= TransfersWindow_Deactivated;
                _transfersWindow.Closing -= TransfersWindow_Closing;
                _transfersWindow = null;
            } catch (Exception ex)
            {
                App.Analytics.LogException("NotifyIconViewModel.TransfersWindow_Closing", ex);
            }
        }

        /// <summary>
        /// Occurs when a window is deactivated.
        /// </summary>        
        private void TransfersWindow_Deactivated(object sender, EventArgs e)
        {
            // Clicking away closes the popup unless its view model reports that a popup of its own
            // is showing; the cast expects the DataContext to be a TransfersViewModel.
            if (!(_transfersWindow.DataContext as TransfersViewModel).ShowingPopup)
            {
                _transfersWindow.Close();
            }
        }

        /// <summary>
        /// ICommand that exits the application.
        /// </summary>
        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        try
                        {
                            // Both windows are closed first, so their Closing handlers run and
                            // clear the fields before Shutdown.
                            _settingsWindow?.Close();
                            _transfersWindow?.Close();
                            System.Windows.Application.Current.Shutdown();
                        } catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ExitApplicationCommand", ex);
                        }
                    }
                };
            }
        }

        #region External methods

        [DllImport("Shell32", SetLastError = true)]
        private static extern int Shell_NotifyIconGetRect([In] ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

        [StructLayout(LayoutKind.Sequential)]
        private struct NOTIFYICONIDENTIFIER
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Index values passed to GetDeviceCaps: logical pixels per inch for each axis, and the
        /// full desktop resolution.
        /// </summary>
        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            DESKTOPVERTRES = 117,
            DESKTOPHORZRES = 118
        }

        private enum TaskBarLocation
        {
            TOP,
            BOTTOM,
            LEFT,
            RIGHT
        }
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex); 

        /// <summary>
        /// Takes the display device name; each caller here releases the returned handle with
        /// DeleteDC after reading its values.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDC(String devicename, String a, String b, IntPtr c);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);
        #endregion

        public ICommand StartCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = async () =>
                    {
                        try
                        {
                            // The flag is persisted before the property and the notification
                            // change, so anything that reads the PAUSED setting afterwards,
                            // including the UpdateContextMenuMessage handler, sees the new value.
                            App.AppSettings.AddOrUpdateValue("PAUSED", false, null);
                            TransfersPaused = false;
                            App.TransfersPausedChanged();
                        }
                        catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.StartCommand", ex);
                        }
                    }
                };
            }
        }
        public ICommand PauseCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = async () =>
                    {
                        try
                        {
                            // Mirror of StartCommand, with the flag set to true.
                            App.AppSettings.AddOrUpdateValue("PAUSED", true, null);
                            TransfersPaused = true;
                            App.TransfersPausedChanged();
                        }
                        catch (Exception ex)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.PauseCommand", ex);
                        }
                    }
                };
            }
        }
    }
}
