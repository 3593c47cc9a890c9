// Stand-in for Microsoft.AppCenter (+ .Analytics, .Crashes), not served here: the app's analytics go through
// the core's AnalyticsService, so starting the App Center client does nothing.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}
