/*
 * Enumerates subscription backend modes: server-backed, all-you-can-eat, or its legacy variant.
 */
namespace ValroVan
{
    public enum ShelfSubscriptionsBackendType
    {
        ServerBacked,
        AllYouCanEat,
        AllYouCanEatLegacy
    }
};
