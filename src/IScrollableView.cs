/*
 * Lets callers reach a view's main Xamarin.Forms ScrollView through one property.
 */
using Xamarin.Forms;

namespace ValroVan
{
    public interface IScrollableView
    {
        ScrollView MainScrollView { get; }
    }
}
