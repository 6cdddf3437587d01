using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Content;
using Xamarin.Forms.Platform.Android;
using Android.Views;
using AndroidX.AppCompat.Widget;
using Android.Graphics;

namespace ValroVan
{
    public partial class ShelfNavigationPageRenderer : NavigationPageRenderer
    {
        /// <summary>
        /// Holds the toolbar the base renderer adds, so its child-added handler can be removed on
        /// dispose.
        /// </summary>
        AndroidX.AppCompat.Widget.Toolbar _toolbar;
        Context _context;

        public ShelfNavigationPageRenderer(Context context) : base(context)
        {
            _context = context;
        }

        public override void OnViewAdded(Android.Views.View child)
        {
            base.OnViewAdded(child);

            // Exact type match; a subclass of Toolbar is not picked up.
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
                // Assumes a toolbar was seen by OnViewAdded; the field is otherwise null here.
                _toolbar.ChildViewAdded -= Toolbar_ChildViewAdded;
            }

            base.Dispose(disposing);
        }
    }
}
