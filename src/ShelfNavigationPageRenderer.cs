/*
 * Android renderer for ShelfNavigationPage that gives text views added to its toolbar the font the
 * default theme names for the navigation bar. OnViewAdded subscribes to the toolbar's
 * ChildViewAdded, and Dispose removes that handler.
 */
using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Content;
using Xamarin.Forms.Platform.Android;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Android.Graphics;

[assembly: Xamarin.Forms.ExportRenderer(typeof(ValroVan.ShelfNavigationPage), typeof(ValroVan.ShelfNavigationPageRenderer))]

namespace ValroVan
{
    public partial class ShelfNavigationPageRenderer : NavigationPageRenderer
    {
        AndroidX.AppCompat.Widget.Toolbar _toolbar;
        Context _context;

        public ShelfNavigationPageRenderer(Context context) : base(context)
        {
            _context = context;
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);

            // The exact type must match, so a subclass of Toolbar isn't picked up.
            if (child.GetType() == typeof(AndroidX.AppCompat.Widget.Toolbar))
            {
                _toolbar = (AndroidX.AppCompat.Widget.Toolbar)child;

                _toolbar.ChildViewAdded += Toolbar_ChildViewAdded;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The field is null here if OnViewAdded never saw a toolbar.
                if (_toolbar != null)
                    _toolbar.ChildViewAdded -= Toolbar_ChildViewAdded;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The title view the toolbar adds takes the theme's navigation bar font.
        /// </summary>
        void Toolbar_ChildViewAdded(object sender, ViewGroup.ChildViewAddedEventArgs e)
        {
            // The font is looked up again for each added child; if none is found, or the child
            // isn't a TextView, nothing changes.
            Typeface font = ValroVan.Droid.TypefaceHelper.GetTypeface(ThemeManager.DefaultTheme.GetString("navigationbar.font"));
            if (font != null && e.Child is Android.Widget.TextView title)
            {
                title.Typeface = font;
            }
        }
    }
}
