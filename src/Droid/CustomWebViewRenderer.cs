/*
 * Android renderer for CustomWebView, registered through the assembly attribute, that keeps the
 * stock web view behaviour and only changes disposal: when disposing explicitly, it detaches the
 * native WebView's chrome client and web view client before running the base disposal, and logs
 * any exception instead of letting it escape.
 */
using System;
using Android.Content;
using Android.Webkit;
using Java.Interop;
using ValroVan;
using ValroVan.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CustomWebView), typeof(ValroVan.Droid.CustomWebViewRenderer))]
namespace ValroVan.Droid
{
    public class CustomWebViewRenderer : WebViewRenderer
    {
        public CustomWebViewRenderer(Context context) : base(context)
        {}

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (Control != null)
                    {
                        // Both clients are cleared only while Control still exists, before
                        // base.Dispose runs.
                        Control.SetWebChromeClient(null);
                        Control.SetWebViewClient(null);
                    }
                }
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                // Any exception from detaching or from base disposal is written to the Android log
                // with Info priority and the tag "Info", then dropped.
                Android.Util.Log.WriteLine(Android.Util.LogPriority.Info, "Info", ex.Message);
            }
        }
    }
}
