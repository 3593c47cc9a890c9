/*
 * Declares Windows Restart Manager and kernel32 entry points for use from managed code. The
 * session handle from RmStartSession is what RmRegisterResources, RmShutdown, RmRestart and
 * RmEndSession take, and RmEndSession releases it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SelleTor
{
    public static class NativeMethods
    {

        [DllImport(@"rstrtmgr.dll", CharSet = CharSet.Auto)]
        internal static extern int RmStartSession(out IntPtr pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport(@"rstrtmgr.dll")]
        internal static extern int RmEndSession(IntPtr pSessionHandle);

        /// <summary>
        /// Each count argument gives the length of the array passed beside it.
        /// </summary>
        [DllImport(@"rstrtmgr.dll", CharSet = CharSet.Auto)]
        internal static extern int RmRegisterResources(IntPtr pSessionHandle, UInt32 nFiles, string[] rgsFilenames, UInt32 nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications, UInt32 nServices, string[] rgsServiceNames);

        [DllImport(@"rstrtmgr.dll")]
        internal static extern int RmShutdown(IntPtr pSessionHandle, RM_SHUTDOWN_TYPE lActionFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

        [DllImport(@"rstrtmgr.dll")]
        internal static extern int RmRestart(IntPtr dwSessionHandle, int dwRestartFlags, RM_WRITE_STATUS_CALLBACK fnStatus);

        [DllImport("kernel32.dll")]
        internal static extern bool GetProcessTimes(IntPtr hProcess,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpExitTime,
            out System.Runtime.InteropServices.ComTypes.FILETIME lpKernelTime, out System.Runtime.InteropServices.ComTypes.FILETIME lpUserTime);

        /// <summary>
        /// Identifies a process by its id together with its start time, so a later process that
        /// reuses the id does not match; GetProcessTimes can supply the creation time for
        /// ProcessStartTime.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Marked as flags so the two shutdown options can be combined with a bitwise OR.
        /// </summary>
        [Flags]
        internal enum RM_SHUTDOWN_TYPE : uint
        {
            RmForceShutdown = 0x1,
            RmShutdownOnlyRegistered = 0x10
        }

        /// <summary>
        /// Receives the completion percentage while a shutdown or restart is in progress.
        /// </summary>
        internal delegate void RM_WRITE_STATUS_CALLBACK(UInt32 nPercentComplete);
    }
}
