// Stand-in for Xamarin.Essentials Preferences and SecureStorage: key/value pairs persisted to a JSON file each in the app's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    static class KeyValueFile
    {
        static readonly object gate = new object();

        static string PathOf(string name) => Path.Combine(StandIn.Host.DataDirectory, name + ".json");

        static Dictionary<string, string> Read(string name)
        {
            var path = PathOf(name);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }

        public static string Get(string name, string key)
        {
            lock (gate)
            {
                return Read(name).TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>Stores the value; null removes the key. Returns whether the key was there before.</summary>
        public static bool Set(string name, string key, string value)
        {
            lock (gate)
            {
                var values = Read(name);
                var existed = values.Remove(key);
                if (value != null)
                    values[key] = value;
                Directory.CreateDirectory(StandIn.Host.DataDirectory);
                File.WriteAllText(PathOf(name), JsonSerializer.Serialize(values));
                return existed;
            }
        }
    }

    public static class Preferences
    {
        const string FileName = "essentials-preferences";

        public static string Get(string key, string defaultValue) => KeyValueFile.Get(FileName, key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue) => bool.TryParse(KeyValueFile.Get(FileName, key), out var value) ? value : defaultValue;

        public static int Get(string key, int defaultValue) => int.TryParse(KeyValueFile.Get(FileName, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static void Set(string key, string value) => KeyValueFile.Set(FileName, key, value);

        public static void Set(string key, bool value) => KeyValueFile.Set(FileName, key, value.ToString());

        public static void Set(string key, int value) => KeyValueFile.Set(FileName, key, value.ToString(CultureInfo.InvariantCulture));

        public static void Remove(string key) => KeyValueFile.Set(FileName, key, null);
    }

    public static class SecureStorage
    {
        const string FileName = "essentials-securestorage";

        public static Task<string> GetAsync(string key) => Task.FromResult(KeyValueFile.Get(FileName, key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            KeyValueFile.Set(FileName, key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => KeyValueFile.Set(FileName, key, null);
    }
}
