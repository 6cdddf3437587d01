/*
 * Lists the library items that have updates, as a dynamic shelf page. GetDynamicItemsIds maps each
 * updatable item to its original item's id, and GetDynamicPage turns those ids into a catalog page
 * with an items section, plus an Update All link when there is more than one, or else an
 * empty-state picture. For a readable item with an update available, the page viewer's default
 * action is labelled Update and fetches the item; other items fall back to the base behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ValroVan
{
    public class ShelfLibraryUpdatesPage : ShelfLibraryPage
    {
        protected ToolbarItem RefreshToolbarItem;

        public ShelfLibraryUpdatesPage(bool forLibraryContainer = true) : base(ShelfLibraryContainerPage.Views.Updates)
        {
            IconImageSource = Device.RuntimePlatform == Device.Android ? "tabbar_library_updates.png" : "tabbar_library_updates.png";

            if (forLibraryContainer)
            {
                AutoLoadPageOnAppearing = false;
            }

			// Refresh asks UIManager to check for library updates rather than only rebuilding this
			// page.
			ToolbarItems.Add(RefreshToolbarItem = new ToolbarItem()
		    {
			    Text = "Refresh",
			    IconImageSource = Device.RuntimePlatform.Equals("Android") ? "ic_sync_black_24dp.png" : "toolbar_sync.png",
			    Priority = 10,
				Command = new Command(async () => await UIManager.Current.CheckForLibraryUpdates())
            });

		    AutomationProperties.SetName(RefreshToolbarItem, LocalizedStrings.Update);
		}

        protected override CatalogPage GetDynamicPage()
        {
            var ids = GetDynamicItemsIds();
            var page = new CatalogPage("shelf.library.updates")
			{
				Title = LocalizedStrings.Updates
            };

			if (ids.Count > 0)
			{
                // The Update All link needs at least two ids: one id gives just the items section,
                // while three give the link followed by the section.
                if (ids.Count > 1)
                {
                    page.Sections.Add(new CatalogPageSectionHtmlCodeContainer("library.updateall")
                    {
                        code = "<p class=\"text-center\" style=\"margin: 20px 0 0;\"><a class=\"btn btn-primary\" onclick=\"javascript:ValroVan.updateAllLibrary()\">" + LocalizedStrings.UpdateAll + "</a></p>"
                    });
                }
                page.Sections.Add(new CatalogPageSectionItemsContainer("library.section", ids) { _CssClasses = "library-section library-updates-section" });
            }
            else
            {
                // With no ids, a single centered picture from the page theme replaces all
                // sections, titled with the no-updates text and an empty abstract.
                page.SetSinglePosterSection(new CatalogPageSectionCenteredImage("library.empty")
                {
                    Image = "file://" + ThemeManager.GetTheme(page.Theme).GetPicture("library.section.empty.picture"),
                    Title = LocalizedStrings.NoUpdatesAvailable,
                    Abstract = ""
                });
            }

            return page;
        }

        protected override List<string> GetDynamicItemsIds()
        {
            // Updatable items are reported by their original item's id, so the page lists the
            // originals.
            return CatalogManager.GetUpdatableItems().Select(i => CatalogManager.GetOriginalItem(i).Id).ToList();
        }

        protected override void UpdateToolbarButtons()
        {
            UpdateFormsToolbar();
        }

        public override string GetItemDefaultActionLabelForPageViewer(CatalogItem.Status status, string itemId, CatalogItem cachedItem = null)
	    {
		    var item = (cachedItem != null) ? cachedItem : CatalogManager.GetItem(itemId);

			if (item == null)
			{
				return null;
			}

			// For an item that is not installed, its proof is used when there is one, its status
			// is recomputed, and it is passed on as the cached item so the base label works from
			// the same object.
			if(!item.IsInstalled)
			{
				item = CatalogManager.GetItemProof(item) ?? item;
				cachedItem = item;
				status = CatalogManager.GetItemStatus(item.Id, item);
			}

		    // Readable with an update pending gives Update; any other status, or no update, defers
		    // to the base page.
		    if ((status == CatalogItem.Status.Readable) && item.UpdateAvailable )
		    {
			    return LocalizedStrings.Update;
		    }

		    return base.GetItemDefaultActionLabelForPageViewer(status, itemId, cachedItem);
	    }

	    /// <summary>
	    /// Mirrors the label rule with a freshly computed status: where the label would be Update,
	    /// the item is fetched, otherwise the base action runs.
	    /// </summary>
	    protected override async void PerformItemDefaultActionForPageViewer(CatalogItem item)
	    {
		    if (item == null)
		    {
			    return;
		    }

			if (!item.IsInstalled)
			{
				item = CatalogManager.GetItemProof(item) ?? item;
			}

		    if ((CatalogManager.GetItemStatus(item.Id, item) == CatalogItem.Status.Readable) && item.UpdateAvailable)
		    {
			    await FetchItem(item);
		    }
		    else
		    {
			    base.PerformItemDefaultActionForPageViewer(item);
		    }
	    }
	}
}
