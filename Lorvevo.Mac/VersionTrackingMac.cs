/*
 * The parts of MAUI's VersionTracking that the app uses, which MAUI Essentials does not implement
 * on AppKit: the bundle's version and build from Info.plist, and whether this is the first launch
 * on this machine, remembered in a defaults suite of its own (as MAUI does), so that clearing the
 * app's settings (AppSettings.Clear) does not make the next launch count as the first.
 */
using Foundation;

namespace Lorvevo.Mac
{
    public static class VersionTrackingMac
    {
        const string LaunchedKey = "VersionTracking.Launched";

        static bool tracked;

        /// <summary>
        /// Set by the first Track call and kept for the rest of the run.
        /// </summary>
        public static bool IsFirstLaunchEver { get; private set; }

        public static string CurrentVersion => NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString")?.ToString() ?? string.Empty;

        public static string CurrentBuild => NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion")?.ToString() ?? string.Empty;

        public static void Track()
        {
            if (tracked)
            {
                return;
            }
            tracked = true;

            var defaults = new NSUserDefaults(NSBundle.MainBundle.BundleIdentifier + ".versiontracking", NSUserDefaultsType.SuiteName);
            IsFirstLaunchEver = !defaults.BoolForKey(LaunchedKey);
            defaults.SetBool(true, LaunchedKey);
        }
    }
}
