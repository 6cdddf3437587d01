/*
 * Models a catalog page with theme, cover images, footer and an ordered list of sections. Its
 * theme and cover default to the default theme's values. The page records the app localization
 * that was current when it was built. SetSinglePosterSection swaps in one section and flags the
 * page, and GetAllItemRefs collects item references across the item-container sections.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValroVan
{
    public class CatalogPage
    {
        public string Id { get; set; }
        public string Title { get; set; } = "Page";
        public string Abstract { get; set; } = "";
        public string Theme { get; set; } = ThemeManager.DefaultTheme.Name;
        public string CoverImage { get; set; } = "file://" + ThemeManager.DefaultTheme.GetPicture("pages.section.default.cover.picture");
        public string HeadCoverImage { get; set; } = "";
        public string TitleBarImage { get; set; }
        public List<CatalogPageSection> Sections { get; set; } = new List<CatalogPageSection>();
        public string Footer { get; set; } = "";
        public string FooterHtml { get; set; } = "";
        public bool HasSinglePosterSection { get; set; }

        /// <summary>
        /// Taken from App.CurrentLocalization in the constructor and not updated afterwards.
        /// </summary>
        public readonly string Localization;

        public CatalogPage(string PageId)
        {
            this.Localization = App.CurrentLocalization;
            this.Id = PageId;
        }

        public void SetSinglePosterSection(CatalogPageSection section)
        {
            this.Sections = new List<CatalogPageSection> { section };
            this.HasSinglePosterSection = true;
        }

        /// <summary>
        /// Walks the sections in order and only reads CatalogPageSectionItemsContainer ones. Each
        /// item ref is returned once, in the order first seen: refs [a,b] then [b,c] give [a,b,c].
        /// </summary>
        public List<string> GetAllItemRefs()
        {
            HashSet<string> alreadyExisted = new HashSet<string>();
            List<string> result = new List<string>();
            foreach (CatalogPageSection section in Sections)
                if (section is CatalogPageSectionItemsContainer)
                    foreach (string itemRef in (section as CatalogPageSectionItemsContainer).itemrefs)
                        if (!alreadyExisted.Contains(itemRef))
                        {
                            alreadyExisted.Add(itemRef);
                            result.Add(itemRef);
                        }
            return result;
        }
    }
}
