using System.Threading.Tasks;
using Android.App;

namespace ValroVan.Droid.SharedBackgroundAudioChannel
{
    /// <summary>
    /// The app's background audio service: one queue of tracks, played one after the other by its
    /// Playback, which reports to the app's shared audio channel.
    /// </summary>
    public class MusicService : Service
    {
        /// <summary>
        /// The running service, or null while none runs.
        /// </summary>
        public static MusicService Current { get; private set; }

        public Playback Playback { get; }

        public string CurrentQueueItemUrl => Playback.Queue.Current?.Url;

        MusicService()
        {
            Playback = new Playback();
        }

        /// <summary>
        /// Starts the service when none runs. The host starts no services by itself, so the
        /// service is created here, as Android does on StartService.
        /// </summary>
        public static Task EnsureServiceStarted()
        {
            if (Current == null)
            {
                Current = new MusicService();
            }
            return Task.CompletedTask;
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
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
