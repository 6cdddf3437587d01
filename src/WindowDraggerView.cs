/*
 * BoxView subclass that adds no members beyond an empty constructor.
 */
namespace ValroVan
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public class WindowDraggerView : BoxView
    {
        public WindowDraggerView()
        {
        }
    }
}
