/*
 * Declares callbacks for when a view is presented and when it is dismissed.
 */
namespace ValroVan
{
    public interface IPresentableDismissableView
    {
        void Presented();
        void Dismissed();
    }
}
