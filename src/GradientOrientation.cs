/*
 * Names the two directions a gradient can run: vertical or horizontal.
 */
namespace ValroVan
{
    public enum GradientOrientation
    {
        Vertical,
        Horizontal
    }
}
