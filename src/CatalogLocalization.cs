/*
 * Immutable pair of a localization code and the name shown for it.
 */
namespace ValroVan
{
    public struct CatalogLocalization
    {
        public readonly string DisplayName;
        public readonly string Code;

        public CatalogLocalization(string code, string displayName)
        {
            this.Code = code;
            this.DisplayName = displayName;
        }
    }
}
