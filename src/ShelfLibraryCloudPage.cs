/*
 * Builds the cloud tab of the library shelf as a catalog page listing restorable items.
 * GetDynamicPage asks GetDynamicItemsIds for the ids, then shows them in one items section or
 * shows an empty-library poster. The id list starts from every library catalog item, newest
 * install first. Restorable and in-progress ids are then moved to the front, and at the end only
 * ids in the restorable list are kept.
 */
namespace ValroVan
{
    using System.Collections.Generic;
    using System.Linq;
    using Xamarin.Forms;

    /// <summary>
    /// Cloud shelf library page.
    /// </summary>
    public class ShelfLibraryCloudPage : ShelfLibraryPage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShelfLibraryCloudPage"/> class.
        /// </summary>
        public ShelfLibraryCloudPage() : base(ShelfLibraryContainerPage.Views.Cloud)
        {
            Icon = "tabbar_library_cloud.png";

            // Loading is left to the container, which calls RefreshPage when this tab is selected
            // or the container appears.
            AutoLoadPageOnAppearing = false;
        }

        /// <inheritdoc/>
        protected override CatalogPage GetDynamicPage()
        {
            List<string> itemsIds = GetDynamicItemsIds();
            CatalogPage catalogPage = new CatalogPage("shelf.library.cloud")
            {
                Title = LocalizedStrings.Cloud
            };

            // An empty id list swaps the items section for a single centered empty-library image.
            if (itemsIds.Count > 0)
            {
                catalogPage.Sections.Add(new CatalogPageSectionItemsContainer("library.section", itemsIds)
                {
                    _CssClasses = "library-section library-cloud-section"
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
            List<string> itemsIds = CatalogManager.LibraryCatalog.GetAllItemsFromCatalog(false)
                .OrderByDescending(item => item.InstallDate)
                .ToList()
                .Select(item => item.Id)
                .ToList();

            // Restorable items are added to the top.
            List<string> restorableItemsIds = CatalogManager.GetRestorableItemsIds();
            // Each missing restorable id goes to index 0, so they end up in reverse order ahead of
            // the catalog items.
            foreach (string restorableItemId in restorableItemsIds)
            {
                if (!itemsIds.Contains(restorableItemId))
                {
                    itemsIds.Insert(0, restorableItemId);
                }
            }

            // Items being fetched (downloading...) are also put the top.
            List<string> itemsBeingFetchedIds = CatalogManager.GetItemsBeingFetched();
            // A fetched id is removed and reinserted at index 0, so ids still downloading lead,
            // the last fetched one first.
            foreach (string itemBeingFetchedId in itemsBeingFetchedIds)
            {
                if (itemsIds.Contains(itemBeingFetchedId))
                {
                    itemsIds.Remove(itemBeingFetchedId);
                }

                itemsIds.Insert(0, itemBeingFetchedId);
            }

            // Remove the ones not restorable
            itemsIds.RemoveAll(itemId => !restorableItemsIds.Contains(itemId));

            // Example: catalog [A newest, B], restorable [B, C, D], fetching [C] gives [C, A, B],
            // then [D, C, A, B], then [C, D, A, B], and filtering out A returns [C, D, B].
            return itemsIds;
        }
    }
}
