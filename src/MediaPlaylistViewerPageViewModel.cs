/*
 * View model for an audio playlist viewer. It loads a playlist from JSON, drives the shared
 * background audio channel, mirrors that channel's state into bindable properties and stores the
 * last audio file and position for each catalog item. LoadDocument has to run first, because every
 * command reads Document. Play hands the item list to the channel. Channel notifications arrive
 * through MessagingCenter and refresh item statuses, labels and saved progress. The Status values
 * written by OnPlaybackStatusChanged are read back by IsAudioManagerPlayingThisPlaylist to decide
 * whether the channel currently belongs to this playlist, and CloseViewer saves, unsubscribes and
 * clears the channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using PropertyChanged;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Newtonsoft.Json;


namespace ValroVan
{
    /// <summary>
    /// Bindable state for one playlist viewer, with commands wired to the shared audio channel.
    /// </summary>
    public class MediaPlaylistViewerPageViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised at the end of CloseViewer, after progress is saved and the channel is cleared.
        /// </summary>
        public event EventHandler ViewerShouldClose;
        /// <summary>
        /// Both playback events are raised through Device.BeginInvokeOnMainThread, so handlers run
        /// on the UI thread even when the channel notifies from elsewhere.
        /// </summary>
        public event EventHandler PlaybackStatusChanged;
        public event EventHandler PlaybackPositionChanged;

        string _catalogItemId;
        /// <summary>
        /// Catalog id used as the key scope for the saved viewer preferences and for opening the
        /// PDF.
        /// </summary>
        string CatalogItemId
        {
            get
            {
                return _catalogItemId;
            }
            set
            {
                if (_catalogItemId == value)
                    return;
                _catalogItemId = value;
                OnPropertyChanged(nameof(CatalogItemId));
            }
        }

        MediaPlaylistContainer _document;
        /// <summary>
        /// Deserialized playlist; the setter is internal so only LoadDocument-style callers in the
        /// assembly replace it.
        /// </summary>
        public MediaPlaylistContainer Document
        {
            get
            {
                return _document;
            }
            internal set
            {
                if (_document != value)
                    _document = value;
                else
                    return;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Document)));
            }
        }

        bool _isPlaying;
        /// <summary>
        /// Derived in OnPlaybackStatusChanged from whether any item reports IsPlaying, not read
        /// directly from the channel.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
            private set
            {
                if (_isPlaying != value)
                    _isPlaying = value;
                else
                    return;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
            }
        }

        TimeSpan _currentAudioPosition;
        /// <summary>
        /// Each time setter also raises change for its text label, so bindings to either form
        /// refresh together.
        /// </summary>
        public TimeSpan CurrentAudioPosition
        {
            get
            {
                return _currentAudioPosition;
            }
            private set
            {
                if (TimeSpan.Equals(_currentAudioPosition, value))
                    return;
                _currentAudioPosition = value;
                OnPropertyChanged(nameof(CurrentAudioPositionLabel));
                OnPropertyChanged(nameof(CurrentAudioPosition));
            }
        }

        TimeSpan _currentAudioDuration;
        public TimeSpan CurrentAudioDuration
        {
            get
            {
                return _currentAudioDuration;
            }
            private set
            {
                if (TimeSpan.Equals(_currentAudioDuration, value))
                    return;
                _currentAudioDuration = value;
                OnPropertyChanged(nameof(CurrentAudioDurationLabel));
                OnPropertyChanged(nameof(CurrentAudioDuration));
            }
        }

        TimeSpan _currentAudioRemaining;
        /// <summary>
        /// Set as position minus duration, so during playback it is zero or negative: 1:00 into a
        /// 4:00 track gives -3:00.
        /// </summary>
        public TimeSpan CurrentAudioRemaining
        {
            get
            {
                return _currentAudioRemaining;
            }
            private set
            {
                if (TimeSpan.Equals(_currentAudioRemaining, value))
                    return;
                _currentAudioRemaining = value;
                OnPropertyChanged(nameof(CurrentAudioRemainingLabel));
                OnPropertyChanged(nameof(CurrentAudioRemaining));
            }
        }

        /// <summary>
        /// The labels show the minutes and seconds components only; hours are not part of the text.
        /// </summary>
        public string CurrentAudioPositionLabel => CurrentAudioPosition.ToString(@"mm\:ss");
        public string CurrentAudioDurationLabel => CurrentAudioDuration.ToString(@"mm\:ss");
        public string CurrentAudioRemainingLabel => CurrentAudioRemaining.ToString(@"mm\:ss");

        string _currentAudioUrl;
        /// <summary>
        /// The channel's current URL as of the last status refresh; PlayNextChapter and
        /// PlayPreviousChapter locate the current item by it.
        /// </summary>
        public string CurrentAudioUrl
        {
            get
            {
                return _currentAudioUrl;
            }
            private set
            {
                if (string.Equals(_currentAudioUrl, value))
                    return;
                _currentAudioUrl = value;
                OnPropertyChanged(nameof(CurrentAudioUrl));
            }
        }

        string _currentChapter;
        public string CurrentChapter
        {
            get
            {
                return _currentChapter;
            }
            private set
            {
                if (string.Equals(_currentChapter, value))
                    return;
                _currentChapter = value;
                OnPropertyChanged(nameof(CurrentChapter));
            }
        }

        string _currentChapterTitle;
        public string CurrentChapterTitle
        {
            get
            {
                return _currentChapterTitle;
            }
            private set
            {
                if (string.Equals(_currentChapterTitle, value))
                    return;
                _currentChapterTitle = value;
                OnPropertyChanged(nameof(CurrentChapterTitle));
            }
        }

        float _actualPlaybackSpeed = 1f;
        /// <summary>
        /// Mirrors the channel speed; OpenSpeedSelectorCommand changes the channel first and this
        /// value is refreshed from it.
        /// </summary>
        public float PlaybackSpeed
        {
            get
            {
                return _actualPlaybackSpeed;
            }
            set
            {
                if (_actualPlaybackSpeed == value)
                    return;
                _actualPlaybackSpeed = value;
                OnPropertyChanged(nameof(PlaybackSpeedLabel));
                OnPropertyChanged(nameof(PlaybackSpeed));
            }
        }
        /// <summary>
        /// Formats with one to two decimals, e.g. 1 gives "1.0X" and 1.25 gives "1.25X".
        /// </summary>
        public string PlaybackSpeedLabel => $"{PlaybackSpeed:0.0#}X";

        Command _closeViewerCommand;
        public Command CloseViewerCommand
        {
            get
            {
                return _closeViewerCommand;
            }
            protected set
            {
                if (Equals(_closeViewerCommand, value))
                    return;
                _closeViewerCommand = value;
                OnPropertyChanged(nameof(CloseViewerCommand));
            }
        }

        Command _playCommand;
        public Command PlayCommand
        {
            get
            {
                return _playCommand;
            }
            protected set
            {
                if (Equals(_playCommand, value))
                    return;
                _playCommand = value;
                OnPropertyChanged(nameof(PlayCommand));
            }
        }

        Command _playPauseCommand;
        public Command PlayPauseCommand
        {
            get
            {
                return _playPauseCommand;
            }
            protected set
            {
                if (Equals(_playPauseCommand, value))
                    return;
                _playPauseCommand = value;
                OnPropertyChanged(nameof(PlayPauseCommand));
            }
        }

        Command _seekCommand;
        public Command SeekCommand
        {
            get
            {
                return _seekCommand;
            }
            protected set
            {
                if (Equals(_seekCommand, value))
                    return;
                _seekCommand = value;
                OnPropertyChanged(nameof(SeekCommand));
            }
        }

        Command _seekDeltaCommand;
        public Command SeekDeltaCommand
        {
            get
            {
                return _seekDeltaCommand;
            }
            protected set
            {
                if (Equals(_seekDeltaCommand, value))
                    return;
                _seekDeltaCommand = value;
                OnPropertyChanged(nameof(SeekDeltaCommand));
            }
        }

        Command _prevChapterCommand;
        public Command PreviousChapterCommand
        {
            get
            {
                return _prevChapterCommand;
            }
            protected set
            {
                if (Equals(_prevChapterCommand, value))
                    return;
                _prevChapterCommand = value;
                OnPropertyChanged(nameof(PreviousChapterCommand));
            }
        }

        Command _nextChapterCommand;
        public Command NextChapterCommand
        {
            get
            {
                return _nextChapterCommand;
            }
            protected set
            {
                if (Equals(_nextChapterCommand, value))
                    return;
                _nextChapterCommand = value;
                OnPropertyChanged(nameof(NextChapterCommand));
            }
        }

        Command _openPdfCommand;
        public Command OpenPdfCommand
        {
            get
            {
                return _openPdfCommand;
            }
            protected set
            {
                if (Equals(_openPdfCommand, value))
                    return;
                _openPdfCommand = value;
                OnPropertyChanged(nameof(OpenPdfCommand));
            }
        }

        Command _openSpeedSelectorCommand;
        public Command OpenSpeedSelectorCommand
        {
            get
            {
                return _openSpeedSelectorCommand;
            }
            protected set
            {
                if (Equals(_openSpeedSelectorCommand, value))
                    return;
                _openSpeedSelectorCommand = value;
                OnPropertyChanged(nameof(OpenSpeedSelectorCommand));
            }
        }

        /// <summary>
        /// Stays false until LoadDocument finishes, which makes SavePlaybackStatus a no-op while
        /// the saved position is being restored.
        /// </summary>
        bool IsLoaded = false;
        /// <summary>
        /// Time of the last save triggered by a position tick; used to throttle those saves.
        /// </summary>
        DateTime? LastTimePlaybackPositionChangeSavedStatus = null;

        public MediaPlaylistViewerPageViewModel()
        {
            // Commands wrap async methods in async lambdas, so exceptions and completion are not
            // observed by the Command itself.
            CloseViewerCommand = new Command(async () => { await CloseViewer(); });
            PlayCommand = new Command(async (obj) => { await Play(obj as MediaPlaylistItem); });
            PlayPauseCommand = new Command(async () => { await PlayPause(); });
            // Non-TimeSpan parameters are ignored.
            SeekCommand = new Command(async (obj) => { if (!(obj is TimeSpan)) return; await this.Seek((TimeSpan)obj); });
            // A string parameter is read as seconds with the invariant culture, so "-15" seeks
            // back 15 seconds and "30" forward 30.
            SeekDeltaCommand = new Command(async (obj) => { if (obj is string seconds) obj = TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)); if (!(obj is TimeSpan)) return; await this.SeekDelta((TimeSpan)obj); });
            PreviousChapterCommand = new Command(async (obj) => { await PlayPreviousChapter(); });
            NextChapterCommand = new Command(async (obj) => { await PlayNextChapter(); });
            OpenPdfCommand = new Command(async () => { await PdfViewer.OpenViewer(CatalogItemId, Document.Current.PdfPath);; });
            OpenSpeedSelectorCommand = new Command(async () => {
                // Offers fixed speed choices; a picked entry such as "1.25x" has its "x" removed
                // and parses to 1.25.
                string result = await UIManager.Current.DisplayActionSheetAsync(null, LocalizedStrings.Cancel, null,
                                        new List<string> { "0.5x", "0.75x", "1.0x", "1.25x", "1.5x", "1.75x", "2.0x" }.ToArray());
                // An empty result, or one that doesn't parse to a positive number, leaves the
                // speed unchanged.
                if (string.IsNullOrWhiteSpace(result))
                    return;
                if (float.TryParse(result.Replace("x", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float playbackSpeed) && playbackSpeed > 0)
                {
                    AudioManager.Current.SharedBackgroundAudioChannel.PlaybackSpeed = playbackSpeed;
                    // Pulls the new speed back from the channel into PlaybackSpeed and notifies
                    // listeners.
                    OnPlaybackPositionChanged();
                }
            });


            // Subscriptions live until CloseViewer unsubscribes; the handlers' optional source
            // parameter lets them serve both as message callbacks and as direct calls.
            MessagingCenter.Subscribe<SharedBackgroundAudioChannel>(this, SharedBackgroundAudioChannel.Message.PlaybackStatusChanged, OnPlaybackStatusChanged);
            MessagingCenter.Subscribe<SharedBackgroundAudioChannel>(this, SharedBackgroundAudioChannel.Message.PlaybackPositionChanged, OnPlaybackPositionChanged);
        }

        /// <summary>
        /// Reads AudioPayload/data.json under the payload folder, then restores the saved track and
        /// position for this catalog item.
        /// </summary>
        public async Task LoadDocument(string itemId, string payloadPath)
        {
            CatalogItemId = itemId;

            MediaPlaylistContainer document =
                JsonConvert.DeserializeObject<MediaPlaylistContainer>(
                    System.IO.File.ReadAllText(Path.Combine(payloadPath, "AudioPayload/data.json"))
                    );

            // Media paths in the document are resolved relative to this AudioPayload folder.
            document.PayloadPath = Path.Combine(payloadPath, "AudioPayload");
            document.Author = CatalogManager.GetItem(itemId)?.Author;

            // Document is assigned before restoring, because Play and the status handler read
            // Document.Current.Items.
            Document = document;

            string savedAudioName = ViewerManager.GetViewerPreference(CatalogItemId, ViewerPreferenceKeys.CurrentAudioName);
            bool didRestorePreviousPosition = false;
            if (!string.IsNullOrEmpty(savedAudioName))
            {
                // The saved name is compared with each item's Audio value, matching the last URL
                // segment written by SavePlaybackStatus. If nothing matches, Play receives null
                // and falls back to resuming or starting from the first item.
                var audioItem = Document.Current.Items.FirstOrDefault(item => savedAudioName.Equals(item.Audio));
                // autoplay false loads the playlist without starting playback, so opening the
                // viewer doesn't start sound.
                await Play(audioItem, autoplay: false);

                string lastSavedAudioPosition = ViewerManager.GetViewerPreference(CatalogItemId, ViewerPreferenceKeys.CurrentAudioPosition);
                // Saved and parsed with the current culture, as TotalMilliseconds.ToString() and
                // double.TryParse without a culture argument.
                if (!String.IsNullOrEmpty(lastSavedAudioPosition) && double.TryParse(lastSavedAudioPosition, out double milliseconds))
                {
                    AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition = TimeSpan.FromMilliseconds(milliseconds);
                    didRestorePreviousPosition = true;
                }
            }

            // Without a restored position, a channel already on this playlist is rewound to the
            // start.
            if (!didRestorePreviousPosition && IsAudioManagerPlayingThisPlaylist())
                AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition = TimeSpan.Zero;

            // Enables saving only now, then refreshes statuses and labels once from the channel.
            IsLoaded = true;
            OnPlaybackStatusChanged();
        }

        /// <summary>
        /// Hands the playlist to the channel, or reuses the channel's current playlist when it
        /// already holds this content.
        /// </summary>
        public async Task Play(MediaPlaylistItem startingItem = null, bool autoplay = true)
        {
            var items = Document?.Current?.Items;
            if (items == null)
                return;

            // With no starting item, if the channel's playlist already contains any of this
            // document's URLs, it is resumed (or left alone when autoplay is false) instead of
            // being rebuilt.
            if (startingItem == null)
            {
                List<string> playlist = AudioManager.Current.SharedBackgroundAudioChannel.GetPlaylist();
                foreach (var item in items)
                {
                    if (playlist.Contains(item.AudioUrl))
                    {
                        if (autoplay)
                            await AudioManager.Current.SharedBackgroundAudioChannel.Play();
                        return;
                    }
                }
            }
            else
            {
                // Choosing the track the channel already has only starts it when nothing is
                // playing, which avoids restarting it from zero.
                if (
                    autoplay &&
                    AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl != null &&
                    AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl.Equals(startingItem.AudioUrl)
                    )
                {
                    if (AudioManager.Current.SharedBackgroundAudioChannel.PlayingUrl == null)
                        await AudioManager.Current.SharedBackgroundAudioChannel.Play();
                    return;
                }
            }

            // Label per item: chapter and title give "Chapter - Title", e.g. "3 - Arrival";
            // chapter alone gives the chapter; otherwise the title.
            var pListItems = items.Select(item =>
                !String.IsNullOrEmpty(item.Chapter) ?
                    !String.IsNullOrEmpty(item.Title) ? (item.AudioUrl, $"{item.Chapter} - {item.Title}") : (item.AudioUrl, item.Chapter)
                    :
                    (item.AudioUrl, item.Title)
                ).ToList();

            // Items without an audio URL are removed after the labels are built. The start index
            // passed below is counted among the remaining items, so it lines up with the
            // filtered list.
            pListItems = pListItems.Where(item => !string.IsNullOrEmpty(item.Item1)).ToList();

            // The start index is 0 without a starting item; otherwise it is the item's position
            // among entries with a URL, e.g. the fourth item with one URL-less item before it gets
            // index 2.
            await AudioManager.Current.SharedBackgroundAudioChannel.SetPlaylist(Document?.Current?.Title, Document.Current.CoverImage, pListItems, (startingItem == null ? 0 : items.Where(item => !string.IsNullOrEmpty(item.AudioUrl)).ToList().IndexOf(startingItem)), autoplay);
            // Refreshes item statuses right away so IsAudioManagerPlayingThisPlaylist sees the new
            // playlist.
            OnPlaybackStatusChanged();
        }

        /// <summary>
        /// Moves to the item after the one matching CurrentAudioUrl; nothing happens on the last
        /// item or when no item matches.
        /// </summary>
        public async Task PlayNextChapter()
        {
            if (String.IsNullOrEmpty(CurrentAudioUrl))
                return;

            var items = Document?.Current?.Items;
            if (items == null)
                return;

            var currentAudioItem = items.FirstOrDefault(item => CurrentAudioUrl.Equals(item.AudioUrl));
            if (currentAudioItem == null)
                return;

            int currentAudioItemIndex = items.IndexOf(currentAudioItem);
            if (currentAudioItemIndex >= items.Count - 1)
                return;

            var nextAudioItem = items[currentAudioItemIndex + 1];
            // Play with autoplay rebuilds the channel playlist starting at that item.
            await Play(nextAudioItem);
        }

        /// <summary>
        /// Mimics a typical "previous" button: within the first 3 seconds it goes to the previous
        /// item, otherwise it restarts the current one.
        /// </summary>
        public async Task PlayPreviousChapter()
        {
            if (String.IsNullOrEmpty(CurrentAudioUrl))
                return;

            var items = Document?.Current?.Items;
            if (items == null)
                return;

            var currentAudioItem = items.FirstOrDefault(item => CurrentAudioUrl.Equals(item.AudioUrl));
            if (currentAudioItem == null)
                return;

            int currentAudioItemIndex = items.IndexOf(currentAudioItem);
            // E.g. at 0:02 in the fourth item it plays the third; at 0:10 it seeks to 0:00. The
            // first item is always rewound.
            if (currentAudioItemIndex > 0 && CurrentAudioPosition < TimeSpan.FromSeconds(3))
            {
                var previousAudioItem = items[currentAudioItemIndex - 1];
                await Play(previousAudioItem);
            }
            else
            {
                await Seek(TimeSpan.Zero);
            }


        }

        /// <summary>
        /// Pauses when any item is playing; otherwise Play with no item resumes the channel's
        /// playlist or builds it from the first item.
        /// </summary>
        private async Task PlayPause()
        {
            if (IsPlaying)
            {
                await AudioManager.Current.SharedBackgroundAudioChannel.Pause();
            }
            else
            {
                await Play();
            }
        }
        /// <summary>
        /// Ignored unless the channel is on this playlist; exceptions from setting the position are
        /// swallowed.
        /// </summary>
        public async Task Seek(TimeSpan time)
        {
            if (!IsAudioManagerPlayingThisPlaylist())
                return;
            try
            {
                AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition = time;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Moves relative to the channel's position, clamped to the track: at 0:05 a -15 s delta
        /// lands on 0:00, and at 3:50 of 4:00 a +30 s delta lands on 4:00.
        /// </summary>
        public async Task SeekDelta(TimeSpan time)
        {
            if (!IsAudioManagerPlayingThisPlaylist())
                return;
            try
            {
                TimeSpan actualTargetPosition = AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition + time;
                if (actualTargetPosition < TimeSpan.Zero)
                    actualTargetPosition = TimeSpan.Zero;
                if (actualTargetPosition > AudioManager.Current.SharedBackgroundAudioChannel.CurrentDuration)
                    actualTargetPosition = AudioManager.Current.SharedBackgroundAudioChannel.CurrentDuration;

                AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition = actualTargetPosition;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Recomputes every item's Status from the channel, then the chapter labels, IsPlaying and
        /// the position values.
        /// </summary>
        void OnPlaybackStatusChanged(SharedBackgroundAudioChannel source = null)
        {
            var items = Document?.Current?.Items;
            if (items == null)
                return;

            string currentChapter = "";
            string currentChapterTitle = "";
            // PlayingUrl marks an item Playing, else CurrentUrl marks it Paused, else Idle; items
            // without a URL are always Idle. The chapter and title come from the last item that
            // matched.
            foreach (var item in items)
            {
                if (item.AudioUrl == null)
                {
                    item.Status = MediaPlaylistItem.PlaybackStatus.Idle;
                    continue;
                }
                else if (item.AudioUrl.Equals(AudioManager.Current.SharedBackgroundAudioChannel.PlayingUrl))
                {
                    item.Status = MediaPlaylistItem.PlaybackStatus.Playing;
                    currentChapter = item.Chapter;
                    currentChapterTitle = item.Title;
                }
                else if (item.AudioUrl.Equals(AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl))
                {
                    item.Status = MediaPlaylistItem.PlaybackStatus.Paused;
                    currentChapter = item.Chapter;
                    currentChapterTitle = item.Title;
                }
                else
                {
                    item.Status = MediaPlaylistItem.PlaybackStatus.Idle;
                }
            }

            // With no matched item, the labels fall back to the first item's chapter and title.
            if (items.FirstOrDefault() != null && string.IsNullOrEmpty(currentChapter) && string.IsNullOrEmpty(currentChapterTitle))
            {
                currentChapter = items.First().Chapter;
                currentChapterTitle = items.First().Title;
            }

            IsPlaying = items.Any(item => item.IsPlaying);

            CurrentAudioUrl = AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl;
            CurrentChapter = currentChapter;
            CurrentChapterTitle = currentChapterTitle;

            Device.BeginInvokeOnMainThread(() => PlaybackStatusChanged?.Invoke(this, EventArgs.Empty));

            // Statuses are written before saving, because SavePlaybackStatus checks them through
            // IsAudioManagerPlayingThisPlaylist.
            SavePlaybackStatus();
            // Reading position and duration may throw, which is swallowed so status updates still
            // stand.
            try
            {
                CurrentAudioPosition = AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition;
                CurrentAudioDuration = AudioManager.Current.SharedBackgroundAudioChannel.CurrentDuration;
                CurrentAudioRemaining = CurrentAudioPosition - CurrentAudioDuration;
                PlaybackSpeed = AudioManager.Current.SharedBackgroundAudioChannel.PlaybackSpeed;
                Device.BeginInvokeOnMainThread(() => PlaybackPositionChanged?.Invoke(this, EventArgs.Empty));
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Handles frequent position ticks: refreshes time and speed values, and saves progress at
        /// most once every two seconds.
        /// </summary>
        void OnPlaybackPositionChanged(SharedBackgroundAudioChannel source = null)
        {
            if (!IsAudioManagerPlayingThisPlaylist())
                return;

            CurrentAudioPosition = AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition;
            CurrentAudioDuration = AudioManager.Current.SharedBackgroundAudioChannel.CurrentDuration;
            CurrentAudioRemaining = CurrentAudioPosition - CurrentAudioDuration;

            PlaybackSpeed = AudioManager.Current.SharedBackgroundAudioChannel.PlaybackSpeed;

            Device.BeginInvokeOnMainThread(() => PlaybackPositionChanged?.Invoke(this, EventArgs.Empty));
            // Saves when nothing was saved yet or more than 2 s have passed, e.g. a save at 10.0 s
            // skips a tick at 11.5 s and saves again at 12.1 s.
            if (LastTimePlaybackPositionChangeSavedStatus == null || DateTime.Now - TimeSpan.FromSeconds(2) > LastTimePlaybackPositionChangeSavedStatus.Value)
            {
                SavePlaybackStatus();
                LastTimePlaybackPositionChangeSavedStatus = DateTime.Now;
            }
        }

        /// <summary>
        /// True only when the channel has a current URL and it equals the URL of the first item
        /// whose Status is not Idle. The answer relies on statuses last written by
        /// OnPlaybackStatusChanged.
        /// </summary>
        bool IsAudioManagerPlayingThisPlaylist()
        {
            string currentUrl = AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl;
            if (string.IsNullOrEmpty(currentUrl))
                return false;

            var matchingItem = Document?.Current?.Items?.FirstOrDefault(item => item.Status != MediaPlaylistItem.PlaybackStatus.Idle);
            if (matchingItem == null || !currentUrl.Equals(matchingItem.AudioUrl))
                return false;

            return true;
        }

        /// <summary>
        /// Stores the last "/" segment of the channel URL (e.g. "a/b/ch01.mp3" gives "ch01.mp3")
        /// and the position in milliseconds, keyed by catalog item.
        /// </summary>
        void SavePlaybackStatus()
        {
            if (!IsLoaded)
                return;
            if (!IsAudioManagerPlayingThisPlaylist())
                return;

            string fileName = AudioManager.Current.SharedBackgroundAudioChannel.CurrentUrl.Split("/")?.Last();
            ViewerManager.SetViewerPreference(CatalogItemId, ViewerPreferenceKeys.CurrentAudioName, fileName);
            ViewerManager.SetViewerPreference(CatalogItemId, ViewerPreferenceKeys.CurrentAudioPosition, AudioManager.Current.SharedBackgroundAudioChannel.CurrentPosition.TotalMilliseconds.ToString());
        }


        /// <summary>
        /// Saving comes before Clear so the stored position is read from the channel before it is
        /// cleared. Unsubscribing first means any notification sent during Clear is not handled
        /// here.
        /// </summary>
        public async Task CloseViewer()
        {
            SavePlaybackStatus();
            MessagingCenter.Unsubscribe<SharedBackgroundAudioChannel>(this, SharedBackgroundAudioChannel.Message.PlaybackStatusChanged);
            MessagingCenter.Unsubscribe<SharedBackgroundAudioChannel>(this, SharedBackgroundAudioChannel.Message.PlaybackPositionChanged);
            await AudioManager.Current.SharedBackgroundAudioChannel.Clear();
            ViewerShouldClose?.Invoke(this, EventArgs.Empty);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Preference keys, stored per catalog item id through ViewerManager.
        /// </summary>
        static class ViewerPreferenceKeys
        {
            public static string CurrentAudioName => "CurrentAudioName";
            public static string CurrentAudioPosition => "CurrentAudioPosition";
        }

        #region IDisposable Support
        /// <summary>
        /// Dispose only records that it ran; the MessagingCenter subscriptions are released by
        /// CloseViewer.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
