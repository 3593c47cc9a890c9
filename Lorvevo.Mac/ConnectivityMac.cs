/*
 * Reports internet access and the active connection types as the Microsoft.Maui.Networking
 * NetworkAccess and ConnectionProfile enums. Both are computed from Reachability each time a
 * property is read. NetworkAccess checks Reachability.InternetConnectionStatus first and falls
 * back to Reachability.RemoteHostStatus. ConnectionProfiles maps each status from
 * Reachability.GetActiveConnectionType to a profile.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Maui.Networking;

namespace Lorvevo.Mac
{
    public static class ConnectivityMac
    {
        static NetworkAccess currentAccess;
        static List<ConnectionProfile> currentProfiles;

        public static NetworkAccess NetworkAccess => PlatformNetworkAccess;

        /// <summary>
        /// Distinct collapses repeats. For example, two unmatched statuses both yield Unknown but
        /// appear only once.
        /// </summary>
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => PlatformConnectionProfiles.Distinct();


        static NetworkAccess PlatformNetworkAccess
        {
            get
            {
                var isReachable = false;
                var wifiReachability = Reachability.InternetConnectionStatus();

                // Either a carrier data or a WiFi status is taken as Internet access. Any other
                // status falls through to the remote-host check.
                if (wifiReachability == NetworkStatus.ReachableViaCarrierDataNetwork && !isReachable || wifiReachability == NetworkStatus.ReachableViaWiFiNetwork)
                {
                    return NetworkAccess.Internet;
                }
                else
                {
                    var hostReachability = Reachability.RemoteHostStatus();
                    if (hostReachability == NetworkStatus.ReachableViaCarrierDataNetwork && !isReachable || hostReachability == NetworkStatus.ReachableViaWiFiNetwork)
                    {
                        return NetworkAccess.Internet;
                    }
                    else
                    {
                        // Reached only when neither check reports carrier data or WiFi.
                        return NetworkAccess.None;
                    }
                }
            }
        }

        static IEnumerable<ConnectionProfile> PlatformConnectionProfiles
        {
            get
            {
                // The iterator is lazy: GetActiveConnectionType runs when the sequence is
                // enumerated, and runs again on each new enumeration.
                var flags = Reachability.GetActiveConnectionType();

                foreach (var flag in flags)
                {
                    switch (flag)
                    {
                        case NetworkStatus.ReachableViaCarrierDataNetwork:
                            yield return ConnectionProfile.Cellular;
                            break;
                        case NetworkStatus.ReachableViaWiFiNetwork:
                            yield return ConnectionProfile.WiFi;
                            break;
                        default:
                            yield return ConnectionProfile.Unknown;
                            break;
                    }
                }
            }
        }
    }
}
