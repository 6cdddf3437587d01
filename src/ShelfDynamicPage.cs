/*
 * Base for shelf pages whose content is built on demand by subclasses through GetDynamicPage,
 * which the constructor's null page, Init (unless OverridePageOnInit is false) and every refresh
 * rely on. When a catalog item's status changes, the page is rebuilt in two cases: an available or
 * in-flight item is not yet among the viewer's related items, or an item with an OriginalId is
 * neither available nor being fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ValroVan
{
    public abstract class ShelfDynamicPage : ShelfPage
    {
        protected abstract CatalogPage GetDynamicPage();

        protected abstract List<string> GetDynamicItemsIds();

        protected virtual bool OverridePageOnInit => true;

        public ShelfDynamicPage() : base(null)
        {
        }

        protected override void Init(CatalogPage page)
        {
            base.Init(OverridePageOnInit ? GetDynamicPage() : page);
        }

        protected override CatalogPage GetRefreshedBoundPage()
        {
            return GetDynamicPage();
        }

		protected override void OnCatalogItemStatusChanged(CatalogItem item)
		{
            base.OnCatalogItemStatusChanged(item);

			if (item == null)
			{
				return;
			}

            if(PageViewer == null)
            {
                return;
            }

			if (CatalogManager.LibraryCatalog.IsItemAvailable(item.Id) ||
			    CatalogManager.IsItemBeingFetched(item.Id))
			{
				// The page is stale because it does not list this item yet; returning skips the
				// check below, which cannot match here anyway.
				if (!PageViewer.RelatedItemRefs.Contains(item.Id))
				{
					RefreshPage(false);
                    return;
				}
			}

			if (!String.IsNullOrEmpty(item.OriginalId) &&
			    !CatalogManager.LibraryCatalog.IsItemAvailable(item.Id) &&
			    !CatalogManager.IsItemBeingFetched(item.Id))
			{
				RefreshPage(false);
			}
		}
	}
}
