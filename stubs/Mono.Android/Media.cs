// Stand-in for Mono.Android's Android.Media (+ .Session, .Browse): a media player that keeps a player's states and clock but makes no sound.
using System;
using Android.Content;

namespace Android.Media
{
    public class PlaybackParams : Java.Lang.Object
    {
        public float Speed { get; private set; } = 1;
        public PlaybackParams SetSpeed(float speed) { Speed = speed; return this; }
    }

    /// <summary>
    /// Plain: every source lasts 60 s. The position runs with the clock (times the speed) while started, and
    /// Completion is raised on the main thread when it reaches the end. Calls in a wrong state throw IllegalStateException.
    /// </summary>
    public class MediaPlayer : Java.Lang.Object
    {
        enum State { Idle, Initialized, Preparing, Prepared, Started, Paused, Stopped, Completed, End }

        const int PlainDuration = 60000;
        readonly object sync = new object();
        State state = State.Idle;
        string source;
        int position;
        DateTime startedAt;
        int run;
        PlaybackParams playbackParams = new PlaybackParams();

        public event EventHandler Prepared;
        public event EventHandler Completion;

        public bool Looping { get; set; }
        public bool IsPlaying => state == State.Started;
        public int Duration => state >= State.Prepared && state <= State.Completed ? PlainDuration : -1;

        public int CurrentPosition
        {
            get
            {
                lock (sync) return state == State.Started ? Math.Min(PlainDuration, position + (int)((DateTime.UtcNow - startedAt).TotalMilliseconds * playbackParams.Speed)) : position;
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

        public void SetDataSource(string path)
        {
            lock (sync)
            {
                Require(State.Idle);
                source = path;
                state = State.Initialized;
            }
        }

        public void SetDataSource(Context context, Android.Net.Uri uri) => SetDataSource(uri.ToString());

        public void Prepare()
        {
            lock (sync)
            {
                Require(State.Initialized, State.Stopped);
                state = State.Prepared;
                position = 0;
            }
        }

        public void PrepareAsync()
        {
            lock (sync)
            {
                Require(State.Initialized, State.Stopped);
                state = State.Preparing;
                position = 0;
            }
            StandIn.Host.Post(() =>
            {
                lock (sync)
                {
                    if (state != State.Preparing) return;
                    state = State.Prepared;
                }
                Prepared?.Invoke(this, EventArgs.Empty);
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
                position = Math.Clamp(msec, 0, PlainDuration);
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
                    position = PlainDuration;
                    state = State.Completed;
                    run++;
                }
                Completion?.Invoke(this, EventArgs.Empty);
            }, TimeSpan.FromMilliseconds((PlainDuration - position) / Math.Max(playbackParams.Speed, 0.01f)));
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
