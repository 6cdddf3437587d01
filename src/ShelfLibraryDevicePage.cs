/*
 * Builds the device tab of the library shelf as a catalog page listing installed items.
 * GetDynamicPage gets ids from GetDynamicItemsIds and shows them in one items section, or an
 * empty-library poster when there are none. The id list is the installed items, newest install
 * first, with ids still being fetched moved to the front.
 */
namespace ValroVan
{
    using System.Collections.Generic;
    using System.Linq;
    using Xamarin.Forms;

    /// <summary>
    /// Device shelf library page.
    /// </summary>
    public class ShelfLibraryDevicePage : ShelfLibraryPage
    {
        /// <inheritdoc/>
        protected override CatalogItemSource SearchDefaultSource => CatalogItemSource.Device;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShelfLibraryDevicePage"/> class.
        /// </summary>
        public ShelfLibraryDevicePage() : base(ShelfLibraryContainerPage.Views.Device)
        {
            Icon = "tabbar_library_device.png";

            // The container page triggers loading through RefreshPage instead of this page loading
            // itself on appearing.
            AutoLoadPageOnAppearing = false;
        }

        /// <inheritdoc/>
        protected override CatalogPage GetDynamicPage()
        {
            List<string> itemsIds = GetDynamicItemsIds();
            CatalogPage catalogPage = new CatalogPage("shelf.library.device")
            {
                Title = LocalizedStrings.Device
            };

            // An empty id list is shown as a single centered empty-library image instead of an
            // items section.
            if (itemsIds.Count > 0)
            {
                catalogPage.Sections.Add(new CatalogPageSectionItemsContainer("library.section", itemsIds)
                {
                    _CssClasses = "library-section library-device-section"
                });
            }
            else
            {
                catalogPage.SetSinglePosterSection(new CatalogPageSectionCenteredImage("library.empty")
                {
                    Image = "file://" + ThemeManager.GetTheme(catalogPage.Theme).GetPicture("library.section.empty.picture"),
                    Title = LocalizedStrings.LibraryIsEmpty,
                    Abstract = LocalizedStrings.LibraryIsEmptyExplanation
                });
            }

            return catalogPage;
        }

        /// <inheritdoc/>
        protected override List<string> GetDynamicItemsIds()
        {
            List<string> itemsIds = CatalogManager.LibraryCatalog.GetInstalledItems(true)
                .OrderByDescending(item => item.InstallDate)
                .ToList()
                .Select(item => item.Id)
                .ToList();

            // Items being fetched (downloading...) are also put the top.
            List<string> itemsBeingFetchedIds = CatalogManager.GetItemsBeingFetched();
            // Fetched ids are added even when not installed. Each one is moved to index 0, so the
            // last fetched id ends up first.
            foreach (string itemBeingFetchedId in itemsBeingFetchedIds)
            {
                if (itemsIds.Contains(itemBeingFetchedId))
                {
                    itemsIds.Remove(itemBeingFetchedId);
                }

                itemsIds.Insert(0, itemBeingFetchedId);
            }

            // Example: installed [A newest, B] and fetching [B, C] give [B, A], then [C, B, A].
            return itemsIds;
        }
    }
}
