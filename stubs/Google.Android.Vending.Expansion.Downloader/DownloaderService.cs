// Stand-in for Google Play's APK expansion file downloader: the app ships no expansion files here, so no download is ever required.
using System;
using Android.App;
using Android.Content;

namespace Google.Android.Vending.Expansion.Downloader
{
    public abstract class DownloaderService : Service
    {
        public abstract string PublicKey { get; }

        public abstract string AlarmReceiverClassName { get; }

        public abstract byte[] GetSalt();

        public static void StartDownloadServiceIfRequired(Context context, Intent intent, Type serviceType)
        {
        }
    }
}
