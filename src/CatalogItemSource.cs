/*
 * Lists where catalog items can come from: all sources, the device, or the cloud.
 */
namespace ValroVan
{
    public enum CatalogItemSource
    {
        All,
        Device,
        Cloud
    }
}
