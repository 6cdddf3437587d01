/*
 * Opens and closes a web-based reader shown as a modal page, with its files served by a local HTTP
 * server. OpenViewer dismisses popups and initializes the shared XReaderWebServer once, using the
 * "epubjs" folder under the library folder. It then starts the server rooted at the library
 * folder, builds URLs for the item payload and the reader files, and pushes the page only after
 * the reader reports success. The server keeps running while the viewer is open, and CloseViewer
 * is what pops the page, notifies ViewerManager and stops it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Plugin.CurrentActivity;
using Rg.Plugins.Popup.Pages;
using Unosquare.Labs.EmbedIO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
    public static class EpubJsViewer
    {
        public static async Task<IViewer> OpenViewer(string itemId, string payloadFolder)
        {
            await UIManager.Current.PopAllPopups(true);

            string dstFolder = System.IO.Path.Combine(FileManager.LibraryFolder, "epubjs");
            if (!XReaderWebServer.IsInited)
                XReaderWebServer.Init(dstFolder);

            // payloadFolder must start with LibraryFolder, since cutting that prefix leaves the
            // path to append to the server URL: library "/lib" and payload "/lib/items/42" give
            // "/items/42". A shorter payloadFolder throws here, before the server starts and
            // outside the try.
            var relativePayloadFolder = payloadFolder.Substring(FileManager.LibraryFolder.Length);
            string serverRoot = XReaderWebServer.Current.Start(FileManager.LibraryFolder, new List<string>() { ".mp3" });

            try
            {
                var itemUrl = StringUtils.CombineUrl(serverRoot, relativePayloadFolder);
                var dstRelativeFolder = dstFolder.Substring(FileManager.LibraryFolder.Length);
                var baseReaderUrl = StringUtils.CombineUrl(serverRoot, dstRelativeFolder);
                var viewer = new EpubJsViewerPage();
                bool result = await viewer.InitReader(itemId, payloadFolder, itemUrl, baseReaderUrl);
                // A false result is turned into an exception so the catch block stops the server
                // and clears the temporary orientation settings.
                if (!result)
                    throw new Exception("Reader initialization failed");
                DeviceManager.SetImmersiveMode(true);
                // The push runs from a one-shot timer (returning false stops it), so the viewer is
                // returned before the page appears, and the push task is not awaited.
                Device.StartTimer(TimeSpan.FromSeconds(0.1), () => {
                    UIManager.Current.Navigation.PushModalAsync(viewer);
                    return false;
                });
                return viewer;
            }
            catch (Exception e)
            {                
                XReaderWebServer.Current?.Stop();
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();                
                throw e;
            }
        }

        public static async Task CloseViewer(IViewer viewer)
        {
            // The pop is skipped on an empty modal stack, but ViewerManager is still notified and
            // the server is still stopped.
            if (UIManager.Current.Navigation.ModalStack.Count > 0)
                await UIManager.Current.Navigation.PopModalAsync(true);
            ViewerManager.OnViewerClosed(viewer);
            XReaderWebServer.Current?.Stop();            
        }
    }
}
