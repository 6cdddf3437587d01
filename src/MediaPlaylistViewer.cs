/*
 * Opens an audio playlist page as a modal after closing all open popups, and shows a progress
 * dialog while the page initializes. CloseViewer pops the top modal page and then reports the
 * viewer to ViewerManager.
 */
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace ValroVan
{
    public static class MediaPlaylistViewer
    {

        public static async Task<IViewer> OpenViewer(string itemId, string payloadFolder)
        {
            await UIManager.Current.PopAllPopups(true);


            // The dialog lives only for this using block, so it is disposed once the page has been
            // pushed or if Init or the push throws. Because AutoShow is true only on Android,
            // other platforms create the dialog without showing it.
            using (var progress = UserDialogs.Instance.Progress(

                new ProgressDialogConfig
                {

                    Title = "",
                    IsDeterministic = false,
                    AutoShow = (Device.RuntimePlatform == Device.Android)

                }))
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    await Task.Delay(100);
                }

                var viewer = new AudioPlaylistViewerPage(); 

                await viewer.Init(itemId, payloadFolder);

                await UIManager.Current.Navigation.PushModalAsync(viewer);

                return viewer;
            }

          
        }


        public static async Task CloseViewer(IViewer viewer)
        {
            // PopModalAsync removes whichever modal page is on top; the viewer argument is used
            // only for the ViewerManager notification.
            await UIManager.Current.Navigation.PopModalAsync(true);

            ViewerManager.OnViewerClosed(viewer);

        }

    }
}
