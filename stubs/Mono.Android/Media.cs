// Stand-in for Mono.Android's Android.Media (+ .Session, .Browse): a media player that keeps a player's states and clock but makes no sound.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using NLayer;

namespace Android.Media
{
    public class PlaybackParams : Java.Lang.Object
    {
        public float Speed { get; private set; } = 1;
        public PlaybackParams SetSpeed(float speed) { Speed = speed; return this; }
    }

    /// <summary>
    /// A source lasts as long as its MP3 audio (a path, a file: URI, or an http URL fetched whole), read on prepare; one that
    /// can't be read fails as on Android. The position runs with the clock (times the speed) while started, and
    /// Completion is raised on the main thread when it reaches the end. Calls in a wrong state throw IllegalStateException.
    /// </summary>
    public class MediaPlayer : Java.Lang.Object
    {
        enum State { Idle, Initialized, Preparing, Prepared, Started, Paused, Stopped, Completed, End, Error }

        static readonly HttpClient http = new HttpClient();
        readonly object sync = new object();
        State state = State.Idle;
        string source;
        int duration;
        int position;
        DateTime startedAt;
        int run;
        PlaybackParams playbackParams = new PlaybackParams();

        public event EventHandler Prepared;
        public event EventHandler Completion;
        public event EventHandler<ErrorEventArgs> Error;

        public bool Looping { get; set; }
        public bool IsPlaying => state == State.Started;
        public int Duration => state >= State.Prepared && state <= State.Completed ? duration : -1;

        public int CurrentPosition
        {
            get
            {
                lock (sync) return state == State.Started ? Math.Min(duration, position + (int)((DateTime.UtcNow - startedAt).TotalMilliseconds * playbackParams.Speed)) : position;
            }
        }

        public PlaybackParams PlaybackParams
        {
            get => playbackParams;
            set
            {
                lock (sync)
                {
                    Hold();
                    playbackParams = value;
                    Schedule();
                }
            }
        }

        /// <summary>A path or a file: URI that is not there throws IOException, as on Android.</summary>
        public void SetDataSource(string path)
        {
            lock (sync)
            {
                Require(State.Idle);
                if (!path.StartsWith("http") && !File.Exists(LocalPath(path))) throw new Java.IO.IOException("setDataSource failed.");
                source = path;
                state = State.Initialized;
            }
        }

        public void SetDataSource(Context context, Android.Net.Uri uri) => SetDataSource(uri.ToString());

        /// <summary>Reads the source; one that can't be read throws IOException, as on Android.</summary>
        public void Prepare()
        {
            lock (sync)
            {
                Require(State.Initialized, State.Stopped);
                duration = ReadDuration(source);
                state = State.Prepared;
                position = 0;
            }
        }

        /// <summary>
        /// Reads the source off the main thread, then raises Prepared on it; a source that can't be read goes to
        /// the Error listeners instead, and when none handles it, Completion follows, as on Android.
        /// </summary>
        public void PrepareAsync()
        {
            string path;
            lock (sync)
            {
                Require(State.Initialized, State.Stopped);
                state = State.Preparing;
                position = 0;
                path = source;
            }
            Task.Run(() =>
            {
                int length = -1;
                try { length = ReadDuration(path); } catch (Java.IO.IOException) { }
                StandIn.Host.Post(() =>
                {
                    lock (sync)
                    {
                        if (state != State.Preparing || source != path) return;
                        state = length < 0 ? State.Error : State.Prepared;
                        duration = length;
                    }
                    if (length >= 0)
                    {
                        Prepared?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    var error = new ErrorEventArgs { Handled = Error != null };
                    Error?.Invoke(this, error);
                    if (!error.Handled) Completion?.Invoke(this, EventArgs.Empty);
                });
            });
        }

        public void Start()
        {
            lock (sync)
            {
                Require(State.Prepared, State.Started, State.Paused, State.Completed);
                if (state == State.Started) return;
                if (state == State.Completed) position = 0;
                state = State.Started;
                Schedule();
            }
            StandIn.Host.Print("audio plays: " + source);
        }

        public void Pause()
        {
            lock (sync)
            {
                Require(State.Started, State.Paused);
                Hold();
                state = State.Paused;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                Require(State.Prepared, State.Started, State.Paused, State.Completed, State.Stopped);
                Hold();
                state = State.Stopped;
            }
        }

        public void SeekTo(int msec)
        {
            lock (sync)
            {
                Require(State.Prepared, State.Started, State.Paused, State.Completed);
                position = Math.Clamp(msec, 0, duration);
                Schedule();
            }
        }

        public void SetVolume(float leftVolume, float rightVolume) { }

        public void Reset()
        {
            lock (sync)
            {
                run++;
                state = State.Idle;
                source = null;
                position = 0;
            }
        }

        public void Release()
        {
            lock (sync)
            {
                run++;
                state = State.End;
            }
        }

        static string LocalPath(string source) => source.StartsWith("file:") ? new Uri(source).LocalPath : source;

        /// <summary>The length in milliseconds of the MP3 audio at a path, a file: URI or an http URL; IOException when it can't be read.</summary>
        static int ReadDuration(string source)
        {
            try
            {
                using (var mp3 = source.StartsWith("http") ? new MpegFile(new MemoryStream(http.GetByteArrayAsync(source).GetAwaiter().GetResult())) : new MpegFile(LocalPath(source)))
                    return (int)mp3.Duration.TotalMilliseconds;
            }
            catch (Exception e)
            {
                throw new Java.IO.IOException("Prepare failed.: " + e.Message);
            }
        }

        void Require(params State[] states)
        {
            if (Array.IndexOf(states, state) < 0) throw new Java.Lang.IllegalStateException("MediaPlayer is " + state);
        }

        /// <summary>Fixes the position reached so far.</summary>
        void Hold()
        {
            position = CurrentPosition;
            run++;
        }

        /// <summary>Restarts the clock from the position and sets the completion at the end.</summary>
        void Schedule()
        {
            startedAt = DateTime.UtcNow;
            int current = ++run;
            if (state != State.Started) return;
            StandIn.Host.PostDelayed(() =>
            {
                lock (sync)
                {
                    if (current != run || state != State.Started) return;
                    if (Looping)
                    {
                        position = 0;
                        Schedule();
                        return;
                    }
                    position = duration;
                    state = State.Completed;
                    run++;
                }
                Completion?.Invoke(this, EventArgs.Empty);
            }, TimeSpan.FromMilliseconds((duration - position) / Math.Max(playbackParams.Speed, 0.01f)));
        }

        public class ErrorEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }
    }
}

namespace Android.Media.Session
{
    public enum PlaybackStateCode { None = 0, Stopped = 1, Paused = 2, Playing = 3, Buffering = 6 }

    public class MediaController : Java.Lang.Object
    {
        readonly TransportControls controls = new TransportControls();

        public TransportControls GetTransportControls() => controls;

        public class TransportControls : Java.Lang.Object
        {
            public void PlayFromMediaId(string mediaId, Android.OS.Bundle extras) { }
        }
    }
}

namespace Android.Media.Browse
{
    public class MediaBrowser : Java.Lang.Object
    {
        public class MediaItem : Java.Lang.Object
        {
            public bool IsPlayable { get; set; }
            public string MediaId { get; set; }
        }
    }
}
