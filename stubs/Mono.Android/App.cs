// Stand-in for Mono.Android's Android.App: the attributes on the app's classes and the notification service (recorded, nothing shown).
using System;
using System.Collections.Generic;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public enum NotificationImportance { Low = 2 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    /// <summary>Records the channels created; shows nothing.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        public IList<NotificationChannel> NotificationChannels { get; } = new List<NotificationChannel>();
        public void CreateNotificationChannel(NotificationChannel channel) => NotificationChannels.Add(channel);
    }
}

namespace AndroidX.Core.App
{
    /// <summary>Holds the namespace that MainActivity imports; no member of it is called.</summary>
    public static class ActivityCompat
    {
    }
}

namespace AndroidX.Preference
{
    /// <summary>Holds the namespace that CatalogManager imports; no member of it is called.</summary>
    public static class PreferenceManager
    {
    }
}
