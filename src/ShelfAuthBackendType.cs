/*
 * Defines the choices of shelf authorization backend and the handling modes for locked items.
 */
namespace ValroVan
{
	public enum ShelfAuthBackendType
	{
		Default,
        ShelfBackend,
        Publisher,
        Custom
	}

    public enum ShelfAuthLockedItemsMode
    {
        Default,
        Reset,
        ResetAndExpire
    }
}
