// Stand-in for Plugin.CurrentActivity: keeps the application context and activity that Init or the host gave it.
using Android.App;
using Android.Content;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public class CurrentActivityImplementation
    {
        /// <summary>The activity in front; Init keeps one it is given, the host sets the one it starts.</summary>
        public Activity Activity { get; set; }

        public Context AppContext { get; private set; }

        /// <summary>Takes the application (or an activity) that starts the app.</summary>
        public void Init(Context context)
        {
            AppContext = context;
            if (context is Activity activity)
            {
                Activity = activity;
            }
        }
    }
}
