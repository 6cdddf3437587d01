/*
 * Android renderer for FlipContainer, registered through the assembly attribute, that on disposal
 * may dispose its child views itself before handing off to the base renderer.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRendererAttribute(typeof(ValroVan.FlipContainer), typeof(ValroVan.Droid.Renderers.FlipContainerRenderer))]
namespace ValroVan.Droid.Renderers
{
    public class FlipContainerRenderer : VisualElementRenderer<ContentView>
    {
        public FlipContainerRenderer(Context context) : base(context)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // With no children, viewGroup is this, so it is non-null and the loop is skipped; with
            // children, the loop runs only when the first child is not a ViewGroup.
            ViewGroup viewGroup = this.ChildCount == 0 ? this : this.GetChildAt(0) as ViewGroup;
            if (viewGroup == null)
            {
                for (int i = 0; i < ChildCount; i++)
                {
                    GetChildAt(i).Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
