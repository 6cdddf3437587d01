/*
 * Splash view that shows the launch background and logo images from the Android asset folder and
 * animates a progress bar.
 */
using System;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class XReaderSplashView : ContentView
    {
        public XReaderSplashView()
        {
            InitializeComponent();

            SplashBackgroundImage.Source = FileManager.ReadLocalImage(Path.Combine("/android_asset/", "PubPlayerResources/LaunchScreenBackground.png"));
            SplashForegroundImage.Source = FileManager.ReadLocalImage(Path.Combine("/android_asset/", "PubPlayerResources/LaunchScreenLogo.png"));
        }

        public async void SetProgress(double value)
        {
            // Values above 1 are clamped to 1, and each call animates to the new value over 100
            // ms. The method is async void, so callers cannot await it.
            await SplashProgress.ProgressTo(value >= 1 ? 1 : value, 100, Easing.SpringOut);
        }
    }
}
