/*
 * Enumerates reader toolbar placements: pop-up, fixed, one of four floating corners, or none.
 */
namespace ValroVan
{
    public enum ReaderToolbarMode
    {
        PopUp,
        Fixed,
        FloatingTopLeft,
        FloatingTopRight,
        FloatingBottomLeft,
        FloatingBottomRight,
        None
    }
}
