/*
 * Full-screen audio playlist viewer that mirrors a playlist view model's playback state into the
 * play button, time labels and seek slider, and turns taps, slider drags, downward swipes and the
 * back button into view model commands. The constructor creates the view model and binding
 * context, with sample data in design mode and event and gesture wiring only in production.
 * Playback events are subscribed in OnAppearing and dropped in OnDisappearing, so the UI only
 * tracks playback while visible. Init loads the document, and closing runs from ViewerShouldClose
 * through popup removal to MediaPlaylistViewer.CloseViewer.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AudioPlaylistViewerPage : ContentPage, IViewer
    {
        #region Private Properties

        MediaPlaylistViewerPageViewModel _viewModel { get; set; }
        /// <summary>
        /// Set while OnPlaybackPositionChanged writes the slider, so the ValueChanged event raised
        /// by that write is not sent back as a seek, and so the handler cannot re-enter itself.
        /// </summary>
        bool IsUpdatingAudioSliderUI = false;
        /// <summary>
        /// Time of the last user-driven slider change; position updates leave the slider value
        /// alone for half a second after it.
        /// </summary>
        DateTime? LastAudioSliderValueChangedTrigger = null;

        #endregion

        #region Public Properties

        public MediaPlaylistViewerPageViewModel ViewModel { get => _viewModel;
            private set
            {
                // Assigning the same instance again raises no PropertyChanged.
                if (object.Equals(_viewModel, value)) return;

                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        public string ViewerIdentifier => "AudioPlaylistViewer";

        #endregion

        #region Constructor

        public AudioPlaylistViewerPage()
        {
            // Move for right-to-left layout
            FlowDirection = App.CurrentFlowDirection;

            InitializeComponent();

            // Move for right-to-left layout
            if (FlowDirection == FlowDirection.RightToLeft)
            {
                // The layout is mirrored, so the two seek icons are swapped and the play icon is
                // flipped around its Y axis to match.
                SeekBackwardButton.Source = FileManager.GetImagePath("mp_forward_15.png");
                SeekForwardButton.Source = FileManager.GetImagePath("mp_rewind_15.png");
                PlayPauseButton.RotationY = 180;
            }

            if (App.IsDesignMode)
            {
                // DESIGN MODE

                ViewModel = new MediaPlaylistViewerPageViewModel()
                {
                    Document = new MediaPlaylistContainer()
                    {
                        Localizations = new System.Collections.Generic.Dictionary<string, MediaPlaylist>()
                        {
                            {
                                "en", new MediaPlaylist()
                                {
                                    Items = new System.Collections.Generic.List<MediaPlaylistItem>()
                                    {
                                        new MediaPlaylistItem()
                                        {
                                            Chapter = "Chapter 1",
                                            Title = "A new school",
                                            Ref = "8"
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                // Design mode binds to sample data only and skips the stylesheet, close handler
                // and gesture setup.
                BindingContext = ViewModel;
            }
            else
            {
                // PRODUCTION MODE

                // Init ViewModel
                ViewModel = new MediaPlaylistViewerPageViewModel();

                // Set context
                BindingContext = ViewModel;

                // Set the Stylesheet
                Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

                // Prepare Close event handler
                ViewModel.ViewerShouldClose += OnCloseViewerRequest;

				// On iOS, set CoverImage and TitleLabel to react to swipe gestures;
				//   on the other platforms, set MainLayout to react to gestures instead.
				if (Device.RuntimePlatform == "iOS")
				{
					CoverImage.GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Down, Command = ViewModel.CloseViewerCommand });
					TitleLabel.GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Down, Command = ViewModel.CloseViewerCommand });
				}
				else
				{
					MainLayout.GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Down, Command = ViewModel.CloseViewerCommand });
				}

                if (Device.RuntimePlatform == "Android" &&
                    DeviceInfo.Version.Major < 6)
                {
                    // API v5
                    PlaybackSpeedButton.IsVisible = false;
                }
            }
        }

        #endregion

        #region UI Methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ViewModel.PlaybackStatusChanged += OnPlaybackStatusChanged;
            ViewModel.PlaybackPositionChanged += OnPlaybackPositionChanged;

            // Called once directly, with null sender and args, so the UI shows the current state
            // before any event arrives.
            OnPlaybackStatusChanged();
            OnPlaybackPositionChanged();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Keeps subscriptions paired with OnAppearing so a hidden page receives no updates and
            // handlers are not added twice.
            ViewModel.PlaybackStatusChanged -= OnPlaybackStatusChanged;
            ViewModel.PlaybackPositionChanged -= OnPlaybackPositionChanged;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // iOS only: set SafeArea as margin
            var safeArea = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            // The close button takes only the top and right insets, while the main layout takes
            // all of them.
            CloseButton.Margin = new Thickness(0, safeArea.Top, safeArea.Right, 0);
            MainLayout.Margin = safeArea;

            // Check if we're running on a phone or a tablet
            if (width > height && width > 768)
            {
                // Running on a tablet
                AbsoluteLayout.SetLayoutBounds(MainLayout, new Rectangle(0.5, 0, 768, 1));
                // X and height are proportional and width is absolute: on a 1024x768 landscape
                // screen this gives a full-height 768-wide column centred horizontally. A 768x1024
                // portrait tablet fails the width test and gets the full-screen phone layout.
                AbsoluteLayout.SetLayoutFlags(MainLayout, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.HeightProportional);
            }
            else
            {
                // Running on a phone
                AbsoluteLayout.SetLayoutBounds(MainLayout, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(MainLayout, AbsoluteLayoutFlags.All);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Intercept hardware back button on Android in order to close the page using a custom animation
            ViewModel?.CloseViewerCommand?.Execute(null);

            // Returning true suppresses default back navigation; the close command handles it
            // instead.
            return true;
        }

        /// <summary>
        /// Must be awaited after construction; the view model loads the playlist from the given
        /// item and payload path.
        /// </summary>
        public async Task Init(string itemId, string payloadPath)
        {
            // Init view
            await ViewModel.LoadDocument(itemId, payloadPath);
        }

        #endregion

        #region Media Player methods

		void OnPlaybackStatusChanged(object sender = null, EventArgs args = null)
		{
			// Playback status has changed, maybe the audio has started/paused/ended
			PlayPauseButton.Source =  ViewModel?.IsPlaying == true ? "mp_pause.png" : "mp_play.png";
            // A null view model counts as not playing, both for the icon and for the accessibility
            // name.
            AutomationProperties.SetName(PlayPauseButton, ViewModel?.IsPlaying == true ? "Stop" : "Play");
		}

        void OnPlaybackPositionChanged(object sender = null, EventArgs args = null)
		{
			if (IsUpdatingAudioSliderUI) return;
			IsUpdatingAudioSliderUI = true;

            // A zero duration, such as before audio is loaded, keeps the previous maximum instead
            // of collapsing the slider.
            if (ViewModel.CurrentAudioDuration.TotalSeconds > 0) { AudioSlider.Maximum = ViewModel.CurrentAudioDuration.TotalSeconds; }

            AudioPositionLabel.Text = ViewModel.CurrentAudioPositionLabel;
            AudioDurationLabel.Text = ViewModel.CurrentAudioDurationLabel;
            if (!LastAudioSliderValueChangedTrigger.HasValue ||
                DateTime.Now - TimeSpan.FromSeconds(.5) >= LastAudioSliderValueChangedTrigger.Value)
            {
                // Skipped within 0.5 s of a user drag so the thumb does not jump back before the
                // seek lands: a drag at 0.0 s blocks an update at 0.3 s, while an update at 0.6 s
                // applies.
                AudioSlider.Value = ViewModel.CurrentAudioPosition.TotalSeconds;
            }

            // Cleared so later position events and user slider changes are handled again.
            IsUpdatingAudioSliderUI = false;
        }

        #endregion

        /// <summary>
        /// The tapped row's item is passed as the play command parameter.
        /// </summary>
        void OnPlaylistItemRowTapped(object sender, ItemTappedEventArgs e) => ViewModel?.PlayCommand?.Execute(e.Item);

        void AudioSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
			if (IsUpdatingAudioSliderUI) return;

            LastAudioSliderValueChangedTrigger = DateTime.Now;
            // The slider works in seconds, so its value is converted to a TimeSpan for the seek.
            ViewModel?.SeekCommand?.Execute(TimeSpan.FromSeconds(AudioSlider.Value));
        }

        async void OnCloseViewerRequest(object sender, EventArgs args)
        {
            // Unsubscribed first so a second close request raised during the awaits below does not
            // start another close.
            ViewModel.ViewerShouldClose -= OnCloseViewerRequest;

            // Close any open popup, then the viewer
            await UIManager.Current.PopAllPopups(true);
			// Popups are removed before the viewer itself is closed.
			await MediaPlaylistViewer.CloseViewer(this);
        }

        // This method is requested by IViewer interface
        public async Task CloseViewer()
        {
            // Cleanup
            await ViewModel?.CloseViewer();
        }
    }
}
