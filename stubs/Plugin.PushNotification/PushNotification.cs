// Stand-in for Plugin.PushNotification: no push service here, so there is no token and no notification unless a test gives a token (GiveToken).
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Plugin.PushNotification
{
    public class PushNotificationTokenEventArgs : EventArgs
    {
        public PushNotificationTokenEventArgs(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }

    public class PushNotificationDataEventArgs : EventArgs
    {
        public IDictionary<string, object> Data { get; } = new Dictionary<string, object>();
    }

    public static class CrossPushNotification
    {
        public static PushNotificationManager Current { get; } = new PushNotificationManager();
    }

    // Notifications never arrive here, so their events are never raised.
    #pragma warning disable CS0067
    public class PushNotificationManager
    {
        public static string DefaultNotificationChannelId { get; set; }

        public static string DefaultNotificationChannelName { get; set; }

        public static int IconResource { get; set; }

        public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
        }

        /// <summary>An intent that opened the app never carries a notification here.</summary>
        public static void ProcessIntent(Activity activity, Intent intent, bool enableDelayedResponse = true)
        {
        }

        /// <summary>Stand-in only, called by tests, never by the app: the push service gives this token.</summary>
        public static void GiveToken(string token)
        {
            CrossPushNotification.Current.Token = token;
            CrossPushNotification.Current.OnTokenRefresh?.Invoke(CrossPushNotification.Current, new PushNotificationTokenEventArgs(token));
        }

        public string Token { get; private set; }

        public event EventHandler<PushNotificationTokenEventArgs> OnTokenRefresh;

        public event EventHandler<PushNotificationDataEventArgs> OnNotificationReceived;

        public event EventHandler<PushNotificationDataEventArgs> OnNotificationOpened;

        public event EventHandler<PushNotificationDataEventArgs> OnNotificationAction;
    }
}
