/*
 * Android renderer for AutodetectLinksLabel: it turns web URLs and email addresses in the label
 * text into tappable links on the native TextView. The link settings are applied only when the
 * renderer gets its element.
 */
[assembly: Xamarin.Forms.ExportRenderer(typeof(ValroVan.Views.Controls.AutodetectLinksLabel), typeof(ValroVan.Droid.AutodetectLinksLabelRenderer))]

namespace ValroVan.Droid
{
    using System.ComponentModel;
    using Android.Content;
    using Android.Text.Method;
    using Android.Text.Util;
    using Android.Widget;
    using ValroVan.Views.Controls;
    using Xamarin.Forms;
    using Xamarin.Forms.Platform.Android;

    public class AutodetectLinksLabelRenderer : LabelRenderer
    {
        public AutodetectLinksLabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // Return early when there is no native view or element, as when the renderer is being
            // detached.
            TextView nativeTextView = Control;
            if (nativeTextView == null)
            {
                return;
            }

            AutodetectLinksLabel element = (AutodetectLinksLabel)Element;
            if (element == null)
            {
                return;
            }

            // Color.Default keeps the platform link color; any other LinkColor is converted and
            // applied.
            nativeTextView.AutoLinkMask = MatchOptions.WebUrls | MatchOptions.EmailAddresses;
            if (element.LinkColor != Color.Default)
                nativeTextView.SetLinkTextColor(element.LinkColor.ToAndroid());
            nativeTextView.LinksClickable = true;
            // With LinkMovementMethod set, taps on detected links are handled rather than ignored.
            nativeTextView.MovementMethod = LinkMovementMethod.Instance;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
        }
    }
}
