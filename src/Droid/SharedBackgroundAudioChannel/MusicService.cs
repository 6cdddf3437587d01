using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace ValroVan.Droid.SharedBackgroundAudioChannel
{
    /// <summary>
    /// The app's background audio service: one queue of tracks, played one after the other by its
    /// Playback, which reports to the app's shared audio channel.
    /// </summary>
    [Service]
    public class MusicService : Service
    {
        /// <summary>
        /// The running service, or null while none runs.
        /// </summary>
        public static MusicService Current { get; private set; }

        public Playback Playback { get; }

        public string CurrentQueueItemUrl => Playback.Queue.Current?.Url;

        public MusicService()
        {
            Playback = new Playback();
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Current = this;
        }

        public override void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Starts the service when none runs and waits until Android has created it.
        /// </summary>
        public static async Task EnsureServiceStarted()
        {
            if (Current == null)
            {
                Application.Context.StartService(new Intent(Application.Context, typeof(MusicService)));
                while (Current == null)
                {
                    await Task.Delay(10);
                }
            }
        }

        /// <summary>
        /// Plays the queue's current item, going on from where it was paused.
        /// </summary>
        public void PlayQueue()
        {
            Playback.Play(Playback.Queue.Current);
        }

        public void PlayQueueFromTrackUrl(string url)
        {
            var index = Playback.Queue.IndexOf(url);
            if (index >= 0)
            {
                Playback.Queue.PlayQueueItem(index);
            }
        }

        /// <summary>
        /// Stops playback and the service; the next EnsureServiceStarted starts a new one.
        /// </summary>
        public void Stop(bool notifyListeners)
        {
            Playback.Stop(notifyListeners);
            Playback.Release();
            StopSelf();
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
