/*
 * A reader popup for audio settings whose two buttons are labelled to match whether read-aloud and
 * the soundtrack are playing. The read-aloud volume slider and the page-turn switch write directly
 * into the view model. The constructor that takes a view model subscribes to its two status events
 * and then calls both handlers once, so the labels are correct before any event fires.
 */
using ValroVan;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace ValroVan
{
	public partial class XReaderAudioSettingsView : ContentView
	{

		/// <summary>
		/// This is null when the parameterless constructor is used, and both handlers then show the
		/// start labels.
		/// </summary>
		XReaderPageViewModel ViewModel { get => BindingContext as XReaderPageViewModel; }

        public XReaderAudioSettingsView()
        {
			InitializeComponent();
        }

        public XReaderAudioSettingsView(XReaderPageViewModel vm)
        {
			FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();
			// In right-to-left layouts the two volume icons swap images, following the mirrored
			// slider.
			if (FlowDirection == FlowDirection.RightToLeft)
			{
				VolumeIcon.Source = FileManager.GetImagePath("xr_Volume_2.png");
				Volume2Icon.Source = FileManager.GetImagePath("xr_Volume.png");
			}

            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
			ReadAloudVolumeSlider.Effects.Add(Effect.Resolve("Effects.ThemedSliderEffect"));
			SoundtrackVolumeSlider.Effects.Add(Effect.Resolve("Effects.ThemedSliderEffect"));
			BindingContext = vm;
			vm.MediaOverlayStatusChanged += OnMediaOverlayStatusChanged;
			vm.SoundtrackPlaybackStatusChanged += OnSoundtrackPlaybackStatusChanged;
			ReadAloudVolumeSlider.ValueChanged += (o, e) =>
			{
				ViewModel.MediaOverlayVolume = e.NewValue;
			};
			ReadAloudTurnPageAutomaticallySwitch.Toggled += (o, e) =>
			{
				ViewModel.MediaOverlayTurnsPageAutomatically = ReadAloudTurnPageAutomaticallySwitch.IsToggled;
			};
			OnMediaOverlayStatusChanged();
			OnSoundtrackPlaybackStatusChanged();
        }

        async void Handle_CloseBtn_Clicked(System.Object sender, System.EventArgs e)
		{
			await UIManager.Current.PopPopup(true);
		}


		/// <summary>
		/// The default parameters let the constructor call this directly as well as use it as an
		/// event handler.
		/// </summary>
		void OnMediaOverlayStatusChanged(object sender = null, EventArgs e = null)
        {
			if (ViewModel == null || !ViewModel.MediaOverlayIsPlaying)
			{
				ReadAloudActionBtn.Text = LocalizedStrings.StartReadAloud;
			}
			else
            {
				ReadAloudActionBtn.Text = LocalizedStrings.StopReadAloud;
            }
        }

		void OnSoundtrackPlaybackStatusChanged(object sender = null, EventArgs e = null)
		{
			if (ViewModel == null || !ViewModel.SoundtrackIsPlaying)
			{
				SoundtrackActionBtn.Text = LocalizedStrings.StartSoundtrack;
			}
			else
			{
				SoundtrackActionBtn.Text = LocalizedStrings.StopSoundtrack;
			}
		}
    }
}
