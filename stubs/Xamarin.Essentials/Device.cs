// Stand-in for Xamarin.Essentials device information: fixed values of a landscape phone, online over Wi-Fi.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }

    public static class AppInfo
    {
        public static string PackageName => "com.valrovan.shelf";
        public static string VersionString => "1.0.0";
        public static string BuildString => "1";
        public static Version Version => new Version(VersionString);
    }

    public static class DeviceInfo
    {
        /// <summary>The Android version (13).</summary>
        public static Version Version => new Version(13, 0);
    }

    public enum DisplayRotation
    {
        Rotation0,
        Rotation90,
        Rotation180,
        Rotation270
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayRotation rotation)
        {
            Width = width;
            Height = height;
            Density = density;
            Rotation = rotation;
        }

        /// <summary>Width in pixels.</summary>
        public double Width { get; }
        /// <summary>Height in pixels.</summary>
        public double Height { get; }
        public double Density { get; }
        public DisplayRotation Rotation { get; }
    }

    public class DisplayInfoChangedEventArgs : EventArgs
    {
    }

    public static class DeviceDisplay
    {
        /// <summary>A 1280x800 phone held in landscape at density 2 (640x400 points).</summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1280, 800, 2, DisplayRotation.Rotation0);

        /// <summary>The display never changes here.</summary>
        public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged
        {
            add { }
            remove { }
        }
    }

    public enum EnergySaverStatus
    {
        On,
        Off
    }

    public static class Battery
    {
        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
    }

    public enum NetworkAccess
    {
        None,
        Internet
    }

    public enum ConnectionProfile
    {
        Cellular,
        WiFi
    }

    public static class Connectivity
    {
        /// <summary>Internet unless set otherwise (the setter is the stand-in's, for tests).</summary>
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;

        /// <summary>Wi-Fi.</summary>
        public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; } = new[] { ConnectionProfile.WiFi };
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public enum SensorSpeed
    {
        UI
    }

    public readonly struct AccelerometerData
    {
        public Vector3 Acceleration { get; }
    }

    public class AccelerometerChangedEventArgs : EventArgs
    {
        public AccelerometerData Reading { get; }
    }

    /// <summary>The device lies still: monitoring starts, but no reading or shake ever comes.</summary>
    public static class Accelerometer
    {
        public static bool IsMonitoring { get; private set; }

        public static void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;

        public static event EventHandler<AccelerometerChangedEventArgs> ReadingChanged
        {
            add { }
            remove { }
        }

        public static event EventHandler ShakeDetected
        {
            add { }
            remove { }
        }
    }
}
