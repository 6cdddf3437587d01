/*
 * Starts the bundled publication viewer once app startup and onboarding have both finished.
 */
using System;
using ValroVan;
using Xamarin.Essentials;

namespace ValroVan
{
    public static class PubPlayer
    {
        public static async void Load()
        {
            // Read before the awaits; it is null if the root page is not an XReaderPage.
            var xrPage = UIManager.Current.RootPage as XReaderPage;

            await App.OnStartupCompleted();
            await App.OnOnboardingCompleted();

            await XReader.InitViewerForBundledPayload(xrPage);
        }

        public static string BookPayloadLocation { get; private set; } = FileManager.AppResourcesFolder;
    }
}
