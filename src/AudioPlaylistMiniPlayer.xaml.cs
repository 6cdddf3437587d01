/*
 * Loads a compiled XAML view, adds the default theme's basic style sheet to its resources, and
 * re-raises its tap gesture as Tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AudioPlaylistMiniPlayer : ContentView
    {
        public event EventHandler Tapped;


        public AudioPlaylistMiniPlayer()
		{
			InitializeComponent();
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
		}

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Sends this view as sender, not the gesture recognizer; skipped when nobody
            // subscribes.
            Tapped?.Invoke(this, EventArgs.Empty);
        }
	}
}
