/*
 * Enumerates coupon backend choices for the shelf, either default or custom.
 */
namespace ValroVan
{
    public enum ShelfCouponsBackendType
    {
        Default,
        Custom
    }
};
