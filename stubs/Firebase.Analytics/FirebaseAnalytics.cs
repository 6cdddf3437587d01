// Stand-in for Firebase Analytics: the user and the events are kept in memory, nothing is sent.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Firebase.Analytics
{
    public class FirebaseAnalytics
    {
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();

        public static FirebaseAnalytics GetInstance(Context context) => instance;

        public string UserId { get; private set; }

        public Dictionary<string, string> UserProperties { get; } = new Dictionary<string, string>();

        /// <summary>Every event logged, in order (stand-in only: what would have been sent).</summary>
        public List<(string Name, Bundle Parameters)> Events { get; } = new List<(string, Bundle)>();

        public void SetUserId(string id)
        {
            UserId = id;
        }

        public void SetUserProperty(string name, string value)
        {
            UserProperties[name] = value;
        }

        public void LogEvent(string name, Bundle parameters)
        {
            lock (Events)
            {
                Events.Add((name, parameters));
            }
        }
    }
}
