// Stand-in for Plugin.Settings (Xam.Plugins.Settings), not served here: the members the Windows app calls.
// ISettings is also the core's IPreferences, so App.AppSettings goes where the core takes one.
// Values persist as JSON in %LOCALAPPDATA%\.lorvevo\lorvevo_transfer\settings.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings : IPreferences
    {
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        int GetValueOrDefault(string key, int defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
        bool AddOrUpdateValue(string key, int value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        static readonly Lazy<ISettings> current = new Lazy<ISettings>(() => new FileSettings(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".lorvevo", "lorvevo_transfer", "settings.json")));

        public static ISettings Current => current.Value;
    }

    public class FileSettings : ISettings
    {
        readonly string path;
        readonly Dictionary<string, string> values;

        public FileSettings(string path)
        {
            this.path = path;
            values = File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        /// <summary>
        /// sharedName is ignored, so every key shares the one dictionary and the one settings.json,
        /// whereas Microsoft.Maui.Storage.Preferences keeps a separate store for each shared name.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            lock (values)
                return values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        public void Set<T>(string key, T value, string sharedName = null)
        {
            lock (values)
            {
                if (value == null) values.Remove(key);
                else values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                Save();
            }
        }

        public bool ContainsKey(string key, string sharedName = null) { lock (values) return values.ContainsKey(key); }

        public void Remove(string key, string sharedName = null) { lock (values) { values.Remove(key); Save(); } }

        public void Clear(string sharedName = null) { lock (values) { values.Clear(); Save(); } }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values));
        }

        /// <summary>
        /// fileName is ignored as well, whereas in the plugin it names a separate settings store.
        /// </summary>
        public string GetValueOrDefault(string key, string defaultValue, string fileName = null) => Get(key, defaultValue);
        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null) => Get(key, defaultValue);
        public int GetValueOrDefault(string key, int defaultValue, string fileName = null) => Get(key, defaultValue);
        public bool AddOrUpdateValue(string key, string value, string fileName = null) { Set(key, value); return true; }
        public bool AddOrUpdateValue(string key, bool value, string fileName = null) { Set(key, value); return true; }
        public bool AddOrUpdateValue(string key, int value, string fileName = null) { Set(key, value); return true; }
    }
}
