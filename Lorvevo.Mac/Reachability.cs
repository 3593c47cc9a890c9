/*
 * Tells whether the internet, or the app's web host, can be reached with the current network
 * configuration, from SystemConfiguration's reachability flags. A Mac has no carrier data network,
 * so every reachable status is reported as WiFi.
 */
using System.Collections.Generic;
using System.Net;
using SystemConfiguration;

namespace Lorvevo.Mac
{
    public enum NetworkStatus
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaWiFiNetwork
    }

    public static class Reachability
    {
        public const string HostName = "api.lorvevo.example";

        static NetworkReachability defaultRouteReachability;
        static NetworkReachability remoteHostReachability;

        /// <summary>
        /// The default route (0.0.0.0) stands for the internet as a whole.
        /// </summary>
        public static NetworkStatus InternetConnectionStatus()
        {
            if (defaultRouteReachability == null)
            {
                defaultRouteReachability = new NetworkReachability(new IPAddress(0));
            }
            return GetStatus(defaultRouteReachability);
        }

        public static NetworkStatus RemoteHostStatus()
        {
            if (remoteHostReachability == null)
            {
                remoteHostReachability = new NetworkReachability(HostName);
            }
            return GetStatus(remoteHostReachability);
        }

        /// <summary>
        /// Empty when nothing is reachable.
        /// </summary>
        public static IEnumerable<NetworkStatus> GetActiveConnectionType()
        {
            var status = InternetConnectionStatus();
            if (status != NetworkStatus.NotReachable)
            {
                yield return status;
            }
        }

        /// <summary>
        /// Reachable only when no connection has to be set up first.
        /// </summary>
        static NetworkStatus GetStatus(NetworkReachability reachability)
        {
            if (reachability.TryGetFlags(out var flags)
                && (flags & NetworkReachabilityFlags.Reachable) != 0
                && (flags & NetworkReachabilityFlags.ConnectionRequired) == 0)
            {
                return NetworkStatus.ReachableViaWiFiNetwork;
            }
            return NetworkStatus.NotReachable;
        }
    }
}
