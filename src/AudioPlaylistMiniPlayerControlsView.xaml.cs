/*
 * Sets up the mini player controls view, adds the default theme's basic style sheet, and hides the
 * playback speed button on older Android.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	public partial class AudioPlaylistMiniPlayerControlsView : ContentView
	{
		public AudioPlaylistMiniPlayerControlsView()
		{
			InitializeComponent();

			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			// Only Android versions below 6 hide the button; any other platform or version leaves
			// it as it is.
			if (Device.RuntimePlatform == Device.Android && DeviceInfo.Version.Major < 6)
			{
				PlaybackSpeedButton.IsVisible = false;
			}
		}
	}
}
