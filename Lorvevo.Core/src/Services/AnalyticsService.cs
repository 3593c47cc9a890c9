/*
 * Records events and errors of the apps. No analytics service is at hand, so they are written to
 * the debug output and the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Lorvevo.Services
{
    public class AnalyticsService
    {
        private string _userId;

        public void SetUserId(string userId)
        {
            _userId = userId;
        }

        public void LogEvent(string name)
        {
            LogEvent(name, null);
        }

        public void LogEvent(string name, Dictionary<string, string> properties)
        {
            var props = properties == null ? string.Empty : " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Write($"Event {name}{props}");
        }

        public void LogException(string where, Exception e)
        {
            Write($"Exception in {where}: {e}");
        }

        private void Write(string message)
        {
            var line = $"{DateTime.UtcNow:O} [{_userId}] {message}";
            Debug.WriteLine(line);
            Console.WriteLine(line);
        }
    }
}
