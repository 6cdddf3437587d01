using Xamarin.Forms;

namespace ValroVan
{
    /// <summary>
    /// A content view drawn by the app's own Android renderer (FlipContainerRenderer), which
    /// disposes its native children with it.
    /// </summary>
    public class FlipContainer : ContentView
    {
    }
}
