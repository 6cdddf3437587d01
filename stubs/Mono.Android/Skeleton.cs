// Stand-in for the Android host (Mono.Android, AndroidX): the base types that the app and the other stand-ins derive from or take.
using System;
using System.Collections.Generic;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public IntPtr Handle { get; protected set; }
        public virtual void Dispose() { }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
    }

    public interface IBinder { }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5, SensorLandscape = 6, SensorPortrait = 7, ReverseLandscape = 8, ReversePortrait = 9, FullSensor = 10, UserLandscape = 11, UserPortrait = 12, FullUser = 13, Locked = 14 }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
    }

    public class ContextWrapper : Context
    {
    }

    public class Intent : Java.Lang.Object
    {
        public Intent() { }
        public Intent(string action) { Action = action; }
        public string Action { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Views
{
    public class ContextThemeWrapper : Android.Content.ContextWrapper
    {
    }
}

namespace Android.App
{
    public class Activity : Android.Views.ContextThemeWrapper
    {
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; }
        public Android.Content.Intent Intent { get; set; }
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
    }

    public class Application : Android.Content.ContextWrapper
    {
        public virtual void OnCreate() { }
    }

    public abstract class Service : Android.Content.ContextWrapper
    {
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
