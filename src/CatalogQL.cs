/*
 * Models the sections that make up a catalog page and the data each kind of section carries. The
 * abstract base holds an id, a title, an abstract and a raw space-separated CSS class string, and
 * derives from that string the class array, the class attribute and an optional page link. Each
 * subclass adds one kind of content: a fixed list of item ids, a list of item ids rebuilt on every
 * read from the library and from items in transit, JSON-bound cards, page references, a single
 * image, or a block of HTML code.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;
using XLabs.Serialization.JsonNET;

namespace ValroVan
{
	public abstract class CatalogPageSection
	{
		public string Id { get; set; }
        public string Title { get; set; } = "";
        public string Abstract { get; set; } = "";
        /// <summary>
        /// Raw space-separated class string, which can only be written from outside; all reads go
        /// through CssClassesArray, and a null value is treated as empty.
        /// </summary>
        public string _CssClasses { private get; set; } = "";
        public string CssClassAttribute => string.Join(" ", CssClassesArray);
        /// <summary>
        /// Splitting an empty string yields one empty entry, so the array is never empty, and
        /// consecutive spaces also produce empty entries.
        /// </summary>
        public virtual string[] CssClassesArray => (_CssClasses??"").Split(" ");
        /// <summary>
        /// Takes the first class that starts with "pagelink-" and strips those 9 characters, so
        /// "hero pagelink-offers" gives "offers"; when no class matches, the result is an empty
        /// string.
        /// </summary>
        public string PageLink => CssClassesArray?.Where((className) => className.StartsWith("pagelink-")).FirstOrDefault()?.Substring(9) ?? "";
		public string PageLinkTitle => LocalizedStrings.PageLinkTitle;

		public CatalogPageSection(string sectionId)
		{
            // Dots are replaced by underscores, so "home.top" becomes "home_top"; a null or empty
            // id leaves Id null.
            if (!string.IsNullOrEmpty(sectionId)) {
                Id = sectionId.Replace(".", "_");
            }
		}

        public bool HasCssClass(string className)
        {
            // This is an exact, case-sensitive match against the split entries.
            return CssClassesArray.Contains(className);
        }
	}

	public class CatalogPageSectionItemsContainer : CatalogPageSection
	{
		/// <summary>
		/// The property is virtual so that a subclass can compute the list each time it is read;
		/// the setter is private, so the contents change only through the list itself.
		/// </summary>
		public virtual List<string> itemrefs { get; private set; } = new List<string>();

		public CatalogPageSectionItemsContainer(string sectionId) : base(sectionId) { }

		/// <summary>
		/// Ids are copied in their given order and duplicates are kept; a null sequence leaves the
		/// list empty.
		/// </summary>
		public CatalogPageSectionItemsContainer(string sectionId, IEnumerable<string> itemsIds) : this(sectionId)
		{
			if (itemsIds != null) {
				foreach (var itemId in itemsIds) {
					itemrefs.Add(itemId);
				}
			}
		}
	}

    public class CatalogPageSectionCloudItemsContainer : CatalogPageSectionItemsContainer
    {
        /// <summary>
        /// Rebuilt on every read, in this order: installed items sorted by title, then ids still
        /// being fetched, then restorable items sorted by title. Each id is appended only if it is
        /// absent, so it appears once, at its first position, and later reads can return a
        /// different list.
        /// </summary>
        public override List<string> itemrefs
        {
            get
            {
                var ids = CatalogManager.LibraryCatalog.GetInstalledItems(true).OrderBy((item) => item.Title).Select((item) => item.Id).ToList<string>();
                foreach (var fetchedId in CatalogManager.GetItemsBeingFetched()) {
                    if (!ids.Contains(fetchedId)) {
                        ids.Add(fetchedId);
                    }
                }
                foreach (var restorableId in CatalogManager.GetRestorableItems().OrderBy((item) => item.Title).Select((item) => item.Id).ToList<string>()) {
                    if (!ids.Contains(restorableId)) {
                        ids.Add(restorableId);
                    }
                }
                return ids;
            }
        }
        public CatalogPageSectionCloudItemsContainer(string sectionId) : base(sectionId) { }
    }

	public class CatalogPageSectionCardsContainer : CatalogPageSection
	{
		public class Card
		{
			/// <summary>
			/// The fields bind to lower-case JSON keys; title, description, link and both images
			/// are read through the catalog's localized converters rather than as plain strings.
			/// </summary>
			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonConverter(typeof(CatalogLocalizedStringConverter))]
			[JsonProperty("title")]
			public string Title { get; set; }

			[JsonConverter(typeof(CatalogLocalizedStringConverter))]
			[JsonProperty("description")]
			public string Description { get; set; }

			[JsonConverter(typeof(CatalogLocalizedStringConverter))]
			[JsonProperty("link")]
			public string Link { get; set; }

			[JsonProperty("pageRef")]
			public string PageRef { get; set; }

			[JsonProperty("itemRef")]
			public string ItemRef { get; set; }

			[JsonConverter(typeof(CatalogLocalizedImageConverter))]
			[JsonProperty("images_mobile")]
			public string MobileImageUrl { get; set; }

			[JsonConverter(typeof(CatalogLocalizedImageConverter))]
			[JsonProperty("images_tablet")]
			public string TabletImageUrl { get; set; }

			public string ImageUrl
			{
				get
				{
					// Phones prefer the mobile image; other devices, or a phone without a mobile
					// image, use the tablet image when it is set. Otherwise the mobile value is
					// returned even if it is blank, so a phone with only a tablet image gets the
					// tablet URL.
					if(Device.Idiom == TargetIdiom.Phone && !string.IsNullOrWhiteSpace(MobileImageUrl)){
						return MobileImageUrl;
					}
					if(!string.IsNullOrWhiteSpace(TabletImageUrl)){
						return TabletImageUrl;
					}
					return MobileImageUrl;
				}
			}
		}

		/// <summary>
		/// The list stays null until it is assigned, for example by deserialization.
		/// </summary>
		public List<Card> Cards { get; set; }

		public CatalogPageSectionCardsContainer(string sectionId) : base(sectionId) { }
	}

	public class CatalogPageSectionPagesContainer : CatalogPageSection
	{
		public List<string> pagerefs { get; private set; } = new List<string>();

		public CatalogPageSectionPagesContainer(string sectionId) : base(sectionId) { }
	}

	public class CatalogPageSectionCenteredImage : CatalogPageSection
	{
		public string Image { get; set; }

		public CatalogPageSectionCenteredImage(string sectionId) : base(sectionId) { }
	}

    public class CatalogPageSectionHtmlCodeContainer : CatalogPageSection
    {
        public string code { get; set; } = "";

        public CatalogPageSectionHtmlCodeContainer(string sectionId) : base(sectionId) { }
    }
}
