// Stand-in for Android's start of the app: the host set up, MainApplication and MainActivity created as Android creates them, then the main thread run until the process is stopped.
using System;
using Android.Runtime;
using StandIn;
using ValroVan.Droid;

namespace Launcher
{
    public static class Program
    {
        /// <summary>
        /// Usage: Launcher [app data folder]. The folder (else the setting VALROVAN_DATA, else
        /// ./valrovan-data) holds what the app keeps between runs.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Host.DataDirectory = args[0];
            }
            Host.Post(() => Start());
            Host.RunMainLoop();
        }

        /// <summary>
        /// Android's part of a start, on the main thread: the application's OnCreate, then the
        /// launcher activity's OnCreate with no saved state.
        /// </summary>
        public static MainActivity Start()
        {
            var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            var activity = new MainActivity();
            activity.PerformCreate(null);
            return activity;
        }
    }
}
