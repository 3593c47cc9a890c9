/*
 * Shared helpers for the Windows client: an internet connectivity probe through wininet, file-name
 * and video-extension checks, the installer download address, and the shell change-notification
 * import with its flag enums. ProcessVersionXml parses the latest-version XML that
 * AccountViewModel fetches. It stores the available build and the force-update flag in
 * App.AppSettings, and asks App to show the forced-update screen when required.
 * AccountViewModel.CheckUpToDate later reads the stored build back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Windows;

using Lorvevo.Models;
using Lorvevo.Windows.Properties;

namespace Lorvevo.Windows
{
    public static class Utils
    {
        /// <summary>
        /// IsFileVideo compares lowercased extensions against this list, so every entry must be
        /// lowercase and include the leading dot.
        /// </summary>
        public static readonly List<string> VideoExtensions = new List<string> { ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".3gp", ".mts", ".m2ts", ".flv" };

        /// <summary>
        /// The installer address is built from the REST client's host path, and OnUpdate in
        /// AccountViewModel downloads from it.
        /// </summary>
        public static string AppInstallerUrl { get { return App.RestClient.AppHostUrlPath + "Lorvevo.Win.exe"; } }

        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);

        public static bool IsInternetAvailable()
        {
            int description;
            // Only the returned state is used; the connection description flags are discarded.
            return InternetGetConnectedState(out description, 0);
        }

        public static string ReplaceInvalidFileNameChars(string filename)
        {
            char[] invalidchars = Path.GetInvalidFileNameChars();
            // Each invalid character becomes one underscore: "a:b?c" splits into three parts and
            // joins as "a_b_c", and "a<>b" gives "a__b" because the empty part between the two
            // symbols is kept.
            return string.Join("_", filename.Split(invalidchars));
        }

        public static void ProcessVersionXml(string xmlLatest)
        {
            bool upToDate = true;
            bool mandatoryUpdate = false;

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xmlLatest);
            var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            int releaseBuild = 0;

            var version = xmlDoc.DocumentElement.SelectSingleNode("/version");
            if (version != null)
            {
                // A build value that cannot be parsed stops here and leaves the stored settings
                // untouched; a missing version element instead falls through with build 0 and no
                // forced update.
                if (!int.TryParse(version.Attributes["build"].Value, out releaseBuild))
                    return;

                // Example: with running build 120 and release build 125 the app is outdated, so
                // forceUpdate is consulted; a release build of 120 or lower keeps it current.
                if (releaseBuild > appVersion.Build)
                    upToDate = false;

                if (!upToDate)
                {
                    // If bool.TryParse cannot read the value, mandatoryUpdate stays false.
                    bool.TryParse(version.Attributes["forceUpdate"].Value, out mandatoryUpdate);
                }
                else
                {
                    mandatoryUpdate = false;
                }
            }

            if (mandatoryUpdate)
            {
                App.ShowForceUpdate();
            }

            // Both values are written even when the document has no version element, and
            // CheckUpToDate treats a stored 0 as up to date.
            App.AppSettings.AddOrUpdateValue("VersionAvailable", releaseBuild);
            App.AppSettings.AddOrUpdateValue("ForceUpdate", mandatoryUpdate);
        }

        [Flags]
        public enum HChangeNotifyEventID
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x8000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEIMAGE = 0x00008000,
        }

        [Flags]
        public enum HChangeNotifyFlags
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }

        /// <summary>
        /// The enum types above give callers typed event and flag values for this shell call.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static bool IsFileVideo(string path)
        {
            // Lowercasing makes ".MP4" match ".mp4"; a path with no extension yields an empty
            // extension, which is not in the list.
            string ext = Path.GetExtension(path).ToLower();
            return VideoExtensions.Contains(ext);
        }
    }
}
