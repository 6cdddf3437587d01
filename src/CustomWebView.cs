using Xamarin.Forms;

namespace ValroVan
{
    /// <summary>
    /// A Forms web view drawn by the app's own Android renderer (CustomWebViewRenderer), which
    /// detaches the native clients when it is disposed.
    /// </summary>
    public class CustomWebView : WebView
    {
    }
}
