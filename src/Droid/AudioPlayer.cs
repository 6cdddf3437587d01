using System;
using Android.Media;

namespace ValroVan
{
    /// <summary>
    /// IAudioPlayer over Android's MediaPlayer. Times are in seconds. Stop returns to the start: the
    /// next Play prepares the source again and plays it from the beginning.
    /// </summary>
    public class AudioPlayer : IAudioPlayer
    {
        public event EventHandler PlaybackEnded;

        MediaPlayer player;
        bool isStopped;
        double volume = 1;
        double balance;
        float playbackSpeed = 1;
        bool loop;

        public string Source { get; private set; }

        public double Duration => player != null && !isStopped ? player.Duration / 1000.0 : 0;

        public double CurrentPosition => player != null && !isStopped ? player.CurrentPosition / 1000.0 : 0;

        public bool IsPlaying => player?.IsPlaying == true;

        public bool CanSeek => player != null;

        public double Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                ApplyVolume();
            }
        }

        /// <summary>
        /// -1 is left only, 0 both sides, 1 right only.
        /// </summary>
        public double Balance
        {
            get { return balance; }
            set
            {
                balance = Math.Clamp(value, -1, 1);
                ApplyVolume();
            }
        }

        public float PlaybackSpeed
        {
            get { return playbackSpeed; }
            set
            {
                playbackSpeed = value;
                // Android starts a paused player that is given a speed, so the speed waits for Play.
                if (IsPlaying)
                {
                    ApplySpeed();
                }
            }
        }

        public bool Loop
        {
            get { return loop; }
            set
            {
                loop = value;
                if (player != null)
                {
                    player.Looping = value;
                }
            }
        }

        public bool Load(string source)
        {
            Release();
            // A local file that is not there cannot be played; URLs are left to the player.
            if (string.IsNullOrEmpty(source) || (!source.Contains("://") && !System.IO.File.Exists(source)))
            {
                return false;
            }

            try
            {
                player = new MediaPlayer();
                player.Completion += OnCompletion;
                player.SetDataSource(source);
                player.Prepare();
                player.Looping = loop;
                Source = source;
                isStopped = false;
                ApplyVolume();
                return true;
            }
            catch (Exception)
            {
                Release();
                return false;
            }
        }

        public void Play()
        {
            if (player == null)
            {
                return;
            }

            if (isStopped)
            {
                player.Prepare();
                isStopped = false;
            }
            player.Start();
            ApplySpeed();
        }

        public void Pause()
        {
            if (player?.IsPlaying == true)
            {
                player.Pause();
            }
        }

        public void Stop()
        {
            if (player == null || isStopped)
            {
                return;
            }

            player.Stop();
            isStopped = true;
        }

        public void Seek(double position)
        {
            if (player == null)
            {
                return;
            }

            if (isStopped)
            {
                player.Prepare();
                isStopped = false;
            }
            player.SeekTo((int)(position * 1000));
        }

        public void Dispose()
        {
            Release();
            AudioManager.Current.DisposeAudioPlayer(this);
        }

        void OnCompletion(object sender, EventArgs e)
        {
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        void ApplySpeed()
        {
            player.PlaybackParams = new PlaybackParams().SetSpeed(playbackSpeed);
        }

        void ApplyVolume()
        {
            var left = volume * (balance > 0 ? 1 - balance : 1);
            var right = volume * (balance < 0 ? 1 + balance : 1);
            player?.SetVolume((float)left, (float)right);
        }

        void Release()
        {
            if (player == null)
            {
                return;
            }

            player.Completion -= OnCompletion;
            player.Release();
            player = null;
            Source = null;
        }
    }
}
