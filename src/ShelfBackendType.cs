/*
 * Enumerates shelf backend choices, either the ShelfCMS backend or no backend.
 */
namespace ValroVan
{
    public enum ShelfBackendType
    {
        ShelfCMS,
        None
    }
};
