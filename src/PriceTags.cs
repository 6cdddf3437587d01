/*
 * Enumerates price tag kinds, either the default one or a monthly one.
 */
namespace ValroVan
{
    public enum PriceTags
    {
        Default,
        Monthly
    }

}
