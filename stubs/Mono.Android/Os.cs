// Stand-in for Mono.Android's Android.OS, .Runtime, .Util, .Provider, .Net, .Net.Wifi, .Database: a fixed device, folders under the app's data folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.OS
{
    public enum BuildVersionCodes { Tiramisu = 33 }

    public static class Build
    {
        public static string Model => "Stand-in Phone";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public static class Environment
    {
        /// <summary>The data folder: "data" under the app's data folder.</summary>
        public static Java.IO.File DataDirectory
        {
            get
            {
                var path = Path.Combine(StandIn.Host.DataDirectory, "data");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }

    /// <summary>The free space of the volume that holds the path.</summary>
    public class StatFs : Java.Lang.Object
    {
        readonly DriveInfo drive;
        public StatFs(string path) { drive = new DriveInfo(Path.GetFullPath(path)); }
        public long BlockSizeLong => 4096;
        public long AvailableBlocksLong => drive.AvailableFreeSpace / BlockSizeLong;
    }

    public class Message : Java.Lang.Object
    {
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public enum LogPriority { Info = 4 }

    public static class Log
    {
        public static int WriteLine(LogPriority priority, string tag, string msg)
        {
            System.Diagnostics.Debug.WriteLine($"{priority} {tag}: {msg}");
            return 0;
        }
    }

    /// <summary>A fixed screen: 1280x800 pixels at density 2 (640x400 dp, a phone held in landscape).</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels => 1280;
        public int HeightPixels => 800;
        public float Density => 2;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Net
{
    /// <summary>A URI as Android parses it: the path decoded.</summary>
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        readonly System.Uri uri;

        Uri(string text)
        {
            this.text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

        public string Scheme => uri?.Scheme;
        public string Authority => uri?.Authority;
        public string Host => uri?.Host;
        public string Path => uri == null ? null : System.Uri.UnescapeDataString(uri.AbsolutePath);
        public override string ToString() => text;
    }

    /// <summary>The loopback network: address 127.0.0.1 with a full mask, bytes lowest first as Android keeps them.</summary>
    public class DhcpInfo : Java.Lang.Object
    {
        public int IpAddress = 0x0100007F;
        public int Netmask = -1;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public WifiInfo ConnectionInfo { get; } = new WifiInfo();
        public DhcpInfo DhcpInfo { get; } = new DhcpInfo();
    }

    public class WifiInfo : Java.Lang.Object
    {
        public string SSID => "\"StandIn-WiFi\"";
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }

    /// <summary>A cursor over rows held in memory.</summary>
    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();
        int position = -1;

        public MatrixCursor(string[] columnNames) { columns = columnNames; }

        public void AddRow(object[] columnValues) => rows.Add(columnValues);
        public bool MoveToFirst() => (position = 0) < rows.Count;
        public bool MoveToNext() => ++position < rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public string GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
        public int GetInt(int columnIndex) => Convert.ToInt32(rows[position][columnIndex]);
        public long GetLong(int columnIndex) => Convert.ToInt64(rows[position][columnIndex]);
        public void Close() { }
    }
}
