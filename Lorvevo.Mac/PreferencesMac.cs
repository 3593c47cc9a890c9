/*
 * The app's settings store (AppDelegate.AppSettings): MAUI's IPreferences over NSUserDefaults,
 * which MAUI Essentials does not implement on AppKit. Values are kept as invariant strings and
 * converted back to the type asked for; a sharedName picks a NSUserDefaults suite.
 */
using System;
using System.Globalization;
using Foundation;
using Microsoft.Maui.Storage;

namespace Lorvevo.Mac
{
    public class PreferencesMac : IPreferences
    {
        static NSUserDefaults GetDefaults(string sharedName)
        {
            return string.IsNullOrEmpty(sharedName) ? NSUserDefaults.StandardUserDefaults : new NSUserDefaults(sharedName, NSUserDefaultsType.SuiteName);
        }

        public bool ContainsKey(string key, string sharedName = null)
        {
            return GetDefaults(sharedName).StringForKey(key) != null;
        }

        public void Remove(string key, string sharedName = null)
        {
            GetDefaults(sharedName).RemoveObject(key);
        }

        public void Clear(string sharedName = null)
        {
            var defaults = GetDefaults(sharedName);
            foreach (var key in defaults.ToDictionary().Keys)
            {
                defaults.RemoveObject(key.ToString());
            }
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public void Set<T>(string key, T value, string sharedName = null)
        {
            if (value == null)
            {
                Remove(key, sharedName);
                return;
            }
            GetDefaults(sharedName).SetString(Convert.ToString(value, CultureInfo.InvariantCulture), key);
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            var value = GetDefaults(sharedName).StringForKey(key);
            if (value == null)
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class PreferencesMacExtensions
    {
        /// <summary>
        /// Get with the type's default value, e.g. false for a bool that was never set.
        /// </summary>
        public static T Get<T>(this IPreferences preferences, string key)
        {
            return preferences.Get(key, default(T));
        }
    }
}
