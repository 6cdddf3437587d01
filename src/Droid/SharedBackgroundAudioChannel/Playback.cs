using System;
using Android.Media;
using Android.Media.Session;

namespace ValroVan.Droid.SharedBackgroundAudioChannel
{
    /// <summary>
    /// Plays the items of its queue on one media player. Every state it takes is reported to the
    /// shared audio channel; when the last item ends, the channel is told the queue completed.
    /// Positions and durations are in milliseconds.
    /// </summary>
    public class Playback
    {
        MediaQueueItem loadedItem;
        MediaQueueItem preparingItem;

        public MediaPlayer Player { get; private set; }
        public PlaybackStateCode State { get; private set; } = PlaybackStateCode.None;
        public MediaQueue Queue { get; }

        public bool IsPlaying => Player?.IsPlaying == true;
        public int CurrentStreamPosition => loadedItem != null ? Player.CurrentPosition : 0;
        public int CurrentStreamDuration => loadedItem != null ? Player.Duration : 0;

        public Playback()
        {
            Queue = new MediaQueue(this);
        }

        /// <summary>
        /// Plays the item: the one already loaded goes on from where it was, another is loaded and
        /// starts as soon as it is prepared.
        /// </summary>
        internal void Play(MediaQueueItem item)
        {
            if (item == null)
            {
                return;
            }

            if (item == loadedItem)
            {
                Player.Start();
                SetState(PlaybackStateCode.Playing);
                return;
            }

            if (Player == null)
            {
                Player = new MediaPlayer();
                Player.Prepared += OnPrepared;
                Player.Completion += OnCompletion;
            }
            else
            {
                Player.Reset();
            }
            loadedItem = null;
            preparingItem = item;
            Player.SetDataSource(item.Url);
            Player.PrepareAsync();
            SetState(PlaybackStateCode.Buffering);
        }

        public void Pause()
        {
            if (IsPlaying)
            {
                Player.Pause();
            }
            else if (State != PlaybackStateCode.Buffering)
            {
                return;
            }
            // Paused while still preparing, the item stays loaded without starting.
            SetState(PlaybackStateCode.Paused);
        }

        public void SeekTo(int milliseconds)
        {
            if (loadedItem != null)
            {
                Player.SeekTo(milliseconds);
            }
        }

        /// <summary>
        /// Stops and unloads the item; playing it again starts from its beginning.
        /// </summary>
        public void Stop(bool notifyListeners)
        {
            Player?.Reset();
            loadedItem = null;
            preparingItem = null;
            State = PlaybackStateCode.Stopped;
            if (notifyListeners)
            {
                AudioManager.Current.SharedBackgroundAudioChannel.OnPlaybackStatusChanged();
            }
        }

        internal void Release()
        {
            Player?.Release();
            Player = null;
        }

        void OnPrepared(object sender, EventArgs e)
        {
            loadedItem = preparingItem;
            preparingItem = null;
            if (State == PlaybackStateCode.Buffering)
            {
                Player.Start();
                SetState(PlaybackStateCode.Playing);
            }
        }

        void OnCompletion(object sender, EventArgs e)
        {
            if (!Queue.PlayNext())
            {
                AudioManager.Current.SharedBackgroundAudioChannel.OnQueueCompleted();
            }
        }

        void SetState(PlaybackStateCode state)
        {
            State = state;
            AudioManager.Current.SharedBackgroundAudioChannel.OnPlaybackStatusChanged();
        }
    }
}
