// Stand-in for Mono.Android's Android.Content (+ .Res, .PM): intents, preferences kept in a file, assets read from the Assets folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { GrantWriteUriPermission = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();
        public IntentFilter(string action) { actions.Add(action); }
        public bool HasAction(string action) => actions.Contains(action);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string file;
        readonly Dictionary<string, string> values;

        SharedPreferences(string file)
        {
            this.file = file;
            values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();

        internal static SharedPreferences Open(string name)
        {
            var file = Path.Combine(StandIn.Host.DataDirectory, "shared_prefs", name + ".json");
            lock (open)
            {
                if (!open.TryGetValue(file, out var preferences)) open[file] = preferences = new SharedPreferences(file);
                return preferences;
            }
        }

        public string GetString(string key, string defValue)
        {
            lock (values) return values.TryGetValue(key, out var v) ? v : defValue;
        }

        public ISharedPreferencesEditor Edit() => this;

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            lock (values) values[key] = value;
            return this;
        }

        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            lock (values) File.WriteAllText(file, JsonSerializer.Serialize(values));
            return true;
        }
    }

    /// <summary>Reads file: URIs; no content provider answers here.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            if (uri.Scheme != "file") throw new FileNotFoundException("No content provider for " + uri);
            return File.OpenRead(uri.Path);
        }

        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => null;
    }
}

namespace Android.Content.Res
{
    public enum Access { Random = 1, Streaming = 2 }

    /// <summary>The app's assets: the Assets folder beside the built app (StandIn.Host.AssetsDirectory).</summary>
    public class AssetManager : Java.Lang.Object
    {
        static string Locate(string path) => Path.Combine(StandIn.Host.AssetsDirectory, path.TrimStart('/'));

        public Stream Open(string fileName) => Open(fileName, Access.Streaming);

        public Stream Open(string fileName, Access accessMode)
        {
            var path = Locate(fileName);
            if (!File.Exists(path)) throw new FileNotFoundException(fileName);
            return File.OpenRead(path);
        }

        public AssetFileDescriptor OpenFd(string fileName)
        {
            var path = Locate(fileName);
            if (!File.Exists(path)) throw new FileNotFoundException(fileName);
            return new AssetFileDescriptor(new FileInfo(path).Length);
        }

        /// <summary>The names in an assets folder; empty for a file or a missing path.</summary>
        public string[] List(string path)
        {
            var dir = Locate(path);
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(long length) { Length = length; }
        public long Length { get; }
    }

    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum LaunchMode { SingleInstance = 3 }
}
