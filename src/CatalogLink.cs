/*
 * Pairs a display label with a URL.
 */
namespace ValroVan
{
    public struct CatalogLink
    {
        public string Label { get; set; }
        public string Url { get; set; }
    }
}
