// Stand-in for the Android host (Mono.Android, AndroidX): the base types that the app and the other stand-ins derive from or take.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public IntPtr Handle { get; protected set; }
        public virtual void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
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
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0 }

    public enum ScreenOrientation { Unspecified = -1, Portrait = 1, SensorLandscape = 6, SensorPortrait = 7 }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string DownloadService = "download";
        public const string NotificationService = "notification";
        public const string WifiService = "wifi";

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        public virtual string PackageName => "com.valrovan.droid";
        public virtual Context ApplicationContext => Android.App.Application.Context;
        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        DownloadService => new Android.App.DownloadManager(),
                        NotificationService => new Android.App.NotificationManager(),
                        WifiService => new Android.Net.Wifi.WifiManager(),
                        _ => null,
                    };
                    services[name] = service;
                }
                return service;
            }
        }

        /// <summary>Shared preferences, kept in a file under the app's data folder (shared_prefs/NAME.json).</summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        /// <summary>The app's external files folder: external/files[/type] under the app's data folder.</summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var path = Path.Combine(StandIn.Host.DataDirectory, "external", "files");
            if (!string.IsNullOrEmpty(type))
            {
                path = Path.Combine(path, type.StartsWith(StandIn.Host.DataDirectory) ? Path.GetRelativePath(StandIn.Host.DataDirectory, type) : type.TrimStart('/'));
            }
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public void StartActivity(Intent intent) => StandIn.Host.Print($"start activity: {intent.Action} {intent.Data}");

        /// <summary>Starts the intent's service on the main thread, as Android does (see Service).</summary>
        public void StartService(Intent intent) => StandIn.Host.Post(() => Android.App.Service.Start(intent));

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add((receiver, filter, this));
            return null;
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ActivityFlags flags) => RegisterReceiver(receiver, filter);

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers) receivers.RemoveAll(r => r.Receiver == receiver);
        }

        /// <summary>Delivers the intent on the main thread to every receiver registered for its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            lock (receivers)
            {
                foreach (var r in receivers.FindAll(r => r.Filter.HasAction(intent.Action)))
                {
                    StandIn.Host.Post(() => r.Receiver.OnReceive(r.Context, intent));
                }
            }
        }
    }

    public class ContextWrapper : Context
    {
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }
        internal Type Component { get; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent PutExtra(string name, long value) { extras[name] = value; return this; }
        public long GetLongExtra(string name, long defaultValue) => extras.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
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
        public Android.Content.Intent Intent { get; set; } = new Android.Content.Intent();
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public Android.Media.Session.MediaController MediaController { get; set; }

        /// <summary>Stand-in only: starts the activity as Android does, by calling OnCreate (call it on StandIn.Host's main thread).</summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>Stand-in only: the activity leaves the screen, then comes back, as Android does by calling OnPause and OnResume (call them on the main thread).</summary>
        public void PerformPause() => OnPause();
        public void PerformResume() => OnResume();

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) => Application.Current?.ActivityCreated(this, savedInstanceState);
        protected virtual void OnNewIntent(Android.Content.Intent intent) { }
        protected virtual void OnPause() { }
        protected virtual void OnResume() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        public virtual void OnBackPressed() { }

        public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;

        /// <summary>Every permission asked is granted; the answer comes back on the main thread, as on a device.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            StandIn.Host.Print("permissions asked: " + string.Join(", ", permissions));
            var granted = Array.ConvertAll(permissions, _ => Android.Content.PM.Permission.Granted);
            StandIn.Host.Post(() => OnRequestPermissionsResult(requestCode, permissions, granted));
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }
    }

    public class Application : Android.Content.ContextWrapper
    {
        internal static Application Current;
        static Android.Content.Context context;
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
            Current = this;
            context = this;
            // As Mono.Android does, the BCL's local application data is the app's files folder.
            var files = Directory.CreateDirectory(Path.Combine(StandIn.Host.DataDirectory, "files")).FullName;
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", files);
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

        public static Android.Content.Context Context => context ??= new Application();

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

        internal void ActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState)
        {
            foreach (var callback in callbacks.ToArray()) callback.OnActivityCreated(activity, savedInstanceState);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public enum StartCommandResult { Sticky = 1 }

    public enum StartCommandFlags { }

    /// <summary>
    /// A service declared with [Service] runs once started: the first start creates it and calls OnCreate, every
    /// start calls OnStartCommand; StopSelf stops it and OnDestroy follows, all on the main thread, as on Android.
    /// </summary>
    public abstract class Service : Android.Content.ContextWrapper
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        static int lastStartId;

        internal static void Start(Android.Content.Intent intent)
        {
            if (!Attribute.IsDefined(intent.Component, typeof(ServiceAttribute))) return;
            if (!running.TryGetValue(intent.Component, out var service))
            {
                running[intent.Component] = service = (Service)Activator.CreateInstance(intent.Component);
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++lastStartId);
        }

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Android.Content.Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }

        public void StopSelf()
        {
            running.Remove(GetType());
            StandIn.Host.Post(OnDestroy);
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }

    public static class AppCompatDelegate
    {
        public const int ModeNightNo = 1;
        public static int DefaultNightMode { get; set; }
    }
}
