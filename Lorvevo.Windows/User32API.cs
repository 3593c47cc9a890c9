/*
 * P/Invoke declarations from User32.dll for checking whether a window is minimized, bringing it to
 * the foreground and showing it, with SW_RESTORE as the ShowWindow command.
 */
using System;
using System.Runtime.InteropServices;


namespace Lorvevo.Windows
{
    class User32API
    {

        [DllImport("User32.dll", EntryPoint = "IsIconic")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public const int SW_RESTORE = 9;
    }
}
