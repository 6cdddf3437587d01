// Stand-in for Plugin.CurrentActivity: follows the activities the application creates, and keeps the application context.
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public class CurrentActivityImplementation : Java.Lang.Object, Application.IActivityLifecycleCallbacks
    {
        /// <summary>The activity in front: the last one the application created.</summary>
        public Activity Activity { get; set; }

        public Context AppContext { get; private set; }

        /// <summary>Takes the application that starts the app and follows its activities.</summary>
        public void Init(Context context)
        {
            AppContext = context;
            (context as Application)?.RegisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState) => Activity = activity;
        public void OnActivityDestroyed(Activity activity) { }
        public void OnActivityPaused(Activity activity) { }
        public void OnActivityResumed(Activity activity) => Activity = activity;
        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }
        public void OnActivityStarted(Activity activity) { }
        public void OnActivityStopped(Activity activity) { }
    }
}
