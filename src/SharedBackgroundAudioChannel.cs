/*
 * Drives background audio on Android by wrapping the shared MusicService. SetPlaylist loads a
 * queue, Play, Pause and Clear control it, and the properties report the playing URL, position,
 * duration and speed. OnPlaybackStatusChanged has to be called on each playback state change: it
 * caches the current URL, runs a 500 ms timer that posts position messages while playing, and
 * posts a status message through MessagingCenter. Until a loaded queue first plays, position and
 * duration come from local fields and a requested seek is held, then applied on that first play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValroVan.Droid;
using ValroVan.Droid.SharedBackgroundAudioChannel;
using Xamarin.Forms;
using MusicService = ValroVan.Droid.SharedBackgroundAudioChannel.MusicService;

namespace ValroVan
{
    public class SharedBackgroundAudioChannel
    {
        public static class Message
        {
            public static readonly string PlaybackStatusChanged = "AudioManager.PlaybackStatusChanged";
            public static readonly string PlaybackPositionChanged = "AudioManager.PlaybackPositionChanged";
        }

        /// <summary>
        /// Set only by SetPlaylist and cleared by Clear; status changes and speed updates are
        /// ignored while it is false.
        /// </summary>
        private bool isInited = false;
        /// <summary>
        /// True until the loaded queue first plays; while it is set, seeks are stored in startPos
        /// instead of reaching the player.
        /// </summary>
        private bool isFirstQueuePlay = true;

        private float playbackSpeed = 1f;
        List<(string Url, string Title)> CurrentPlaylist = null;
        string CurrentLabel = null;
        string CurrentCoverImage = null;
        /// <summary>
        /// Last URL seen on a status change, used by CurrentUrl when the service reports none.
        /// </summary>
        string CachedCurrentUrl = null;

        System.Timers.Timer PlaybackPositionChangedTimer;

        public SharedBackgroundAudioChannel()
        {
            PlaybackPositionChangedTimer = new System.Timers.Timer(500)
            {
                AutoReset = true,
                Enabled = false
            };
            PlaybackPositionChangedTimer.Elapsed += (sender, te) => 
            {
                // Any exception from a subscriber is discarded so it never escapes the timer
                // thread.
                try
                {
                    MessagingCenter.Send(this, Message.PlaybackPositionChanged);
                }
                catch
                {
                }
            };
        }

        public void OnPlaybackStatusChanged()
        {
            if (!isInited)
            {
                return;
            }

            var newState = MusicService.Current?.Playback?.State;
            CachedCurrentUrl = MusicService.Current?.CurrentQueueItemUrl;

            if (newState == Android.Media.Session.PlaybackStateCode.Playing)
            {
                // First play of a freshly loaded queue jumps to the position chosen beforehand,
                // e.g. a startPos of 90 s seeks to 90000 ms; after that, seeks go straight to the
                // player.
                if (isFirstQueuePlay)
                {
                    isFirstQueuePlay = false;
                    MusicService.Current?.Playback.SeekTo((int)startPos.TotalMilliseconds);

                }
                UpdateCurrentPlayerSettings();
                PlaybackPositionChangedTimer.Enabled = true;
            }
            else
            {
                PlaybackPositionChangedTimer.Enabled = false;
            }

            try
            {
                MessagingCenter.Send(this, Message.PlaybackStatusChanged);
            }
            catch
            {
            }

        }

        public void OnQueueCompleted()
        {
            isFirstQueuePlay = true;
            MusicService.Current?.Playback?.Stop(true);
            startPos = TimeSpan.Zero;
            // Reloads the same playlist at the first track without autoplay, so the player is
            // ready to start over.
            SetPlaylist(CurrentLabel, CurrentCoverImage, CurrentPlaylist, 0, false);
        }

        public string PlayingUrl
        {
            get
            {
                try
                {
                    // Yields a URL only while audio is actually playing; a player in an invalid
                    // state throws IllegalStateException, which is reported as null.
                    if (MusicService.Current?.Playback?.IsPlaying == true)
                    {
                        return MusicService.Current?.CurrentQueueItemUrl;
                    }

                    return null;
                }
                catch (Java.Lang.IllegalStateException)
                {
                    return null;
                }
            }
        }

        public string CurrentUrl
        {
            get
            {
                return MusicService.Current?.CurrentQueueItemUrl ?? CachedCurrentUrl;
            }
        }

        private TimeSpan startDuration = TimeSpan.Zero;
        public TimeSpan CurrentDuration
        {
            get
            {
                // Before first play the player's duration is not used; startDuration is returned
                // instead, and Clear resets it to zero.
                if (isFirstQueuePlay)
                {
                    return startDuration;
                }

                return TimeSpan.FromMilliseconds(MusicService.Current?.Playback?.CurrentStreamDuration ?? 0);
            }
        }

        private TimeSpan startPos = TimeSpan.Zero;
        public TimeSpan CurrentPosition
        {
            set
            {
                // The value is kept for the first Playing status, and a position message is sent
                // right away so listeners can redraw.
                if (isFirstQueuePlay)
                {
                    startPos = value;
                    MessagingCenter.Send(this, Message.PlaybackPositionChanged);
                    return;
                }

                // Milliseconds are truncated to int, so fractions of a millisecond are dropped.
                MusicService.Current?.Playback?.SeekTo((int)value.TotalMilliseconds);
            }
            get
            {
                if (isFirstQueuePlay)
                {
                    return startPos;
                }

                return TimeSpan.FromMilliseconds(MusicService.Current?.Playback?.CurrentStreamPosition ?? 0);
            }
        }

        public float PlaybackSpeed
        {
            set
            {
                playbackSpeed = value;

                // The speed is stored either way; when it is not applied here,
                // UpdateCurrentPlayerSettings applies it on the next Playing status.
                if (!isInited || isFirstQueuePlay || string.IsNullOrWhiteSpace(PlayingUrl))
                {
                    return;
                }

                UpdateCurrentPlayerSettings();
            }
            get
            {
                return playbackSpeed;
            }

        }

        private void UpdateCurrentPlayerSettings()
        {
            if (!isInited || isFirstQueuePlay)
            {
                return;
            }


            // PlaybackParams exists only from API level 23, so older devices keep normal speed.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                if (MusicService.Current?.Playback?.Player != null)
                {
                    var playbackParams = new Android.Media.PlaybackParams();
                    playbackParams.SetSpeed(playbackSpeed);
                    MusicService.Current.Playback.Player.PlaybackParams = playbackParams;
                }
            }

        }

        /// <summary>
        /// Replaces the whole queue and selects currentIndex, which plays only with autoplay.
        /// </summary>
        public async Task SetPlaylist(string label, string coverImage, List<(string Url, string Title)> urlsWithTitles, int currentIndex, bool autoplay = true)
        {
            await MusicService.EnsureServiceStarted();
            var playback = MusicService.Current.Playback;

            // The old queue is emptied before the new items go in, so currentIndex counts within
            // the new list.
            await playback.Queue.Clear(false); 
            await playback.Queue.Add(urlsWithTitles.Select(item => 
            {
                // Each item takes the shared label and cover, a fixed "Lanrovan" second field, and
                // its own URL and title.
                return new MediaQueueItem(label, "Lanrovan", item.Url, coverImage, item.Title, "");
            }));
            await playback.Queue.PlayQueueItem(currentIndex, autoplay);

            CurrentLabel = label;
            CurrentCoverImage = coverImage;
            CurrentPlaylist = urlsWithTitles;

            // Set last, so status changes raised while the queue is being built are ignored.
            isInited = true;
        }

        public List<string> GetPlaylist()
        {
            var result = new List<string>();
            if (CurrentPlaylist != null)
            {
                // Returns URLs only; with no playlist set, the result is an empty list rather
                // than null.
                result = CurrentPlaylist.Select(item => item.Url).ToList();
            }

            return result;
        }
        

        public async Task Play(string url = null)
        {
            await MusicService.EnsureServiceStarted();

            if (!string.IsNullOrEmpty(url))
            {
                // Starting from a given URL is followed by reapplying the stored speed, which
                // UpdateCurrentPlayerSettings skips until the first play.
                MusicService.Current.PlayQueueFromTrackUrl(url);
                UpdateCurrentPlayerSettings();
            }
            else
            {
                MusicService.Current.PlayQueue();
            }
 
        }

        public async Task Pause()
        {
            MusicService.Current?.Playback?.Pause();
        }

        public async Task Clear()
        {
            // The service is stopped before the fields are reset, returning the channel to its
            // uninitialised state.
            MusicService.Current?.Stop(false);
            
            CachedCurrentUrl = null;
            isInited = false;
            isFirstQueuePlay = true;
            startPos = TimeSpan.Zero;
            startDuration = TimeSpan.Zero;
        }

    }
}
