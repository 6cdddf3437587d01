#pragma warning disable 1591

namespace ValroVan
{
	using System;
	using System.Collections.Generic;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorSectionItemsContainer : ShelfPageContentViewRazorBaseBase
	{
		public ShelfPageContentView Model { get; set; }

		public override void Execute()
		{
			CatalogPageSectionItemsContainer sic = Model.CurrentRenderingSection as CatalogPageSectionItemsContainer;
			List<string> itemrefs = sic.itemrefs;

			WriteLiteral("\n\n\t\t<div");
			WriteAttribute("id", " id=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", sic.Id, false)
			});
			WriteAttribute("class", " class=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "row", true),
				Tuple.Create<string, object, bool>(" ", "section", true),
				Tuple.Create<string, object, bool>(" ", "section-items", true),
				Tuple.Create<string, object, bool>(" ", sic.CssClassAttribute, false)
			});
			WriteLiteral(">\n");

			if (sic.Title.Length > 0)
			{
				WriteLiteral("\t\t\t<div");
				WriteLiteral(" class=\"section-title col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
				WriteLiteral(">\n\t\t\t\t<span");
				WriteLiteral(" class=\"title\"");
				WriteLiteral(">");
				Write(sic.Title);
				WriteLiteral("</span>\n");
				if (sic.PageLink.Length > 0)
				{
					WriteLiteral("\t\t\t\t<span");
					WriteLiteral(" class=\"pageLink accent-color\"");
					WriteLiteral(" data-PageLink=\"");
					Write(sic.PageLink);
					WriteLiteral("\"");
					WriteLiteral(">");
					Write(sic.PageLinkTitle);
					WriteLiteral("</span>\n");
				}
				WriteLiteral("\t\t\t</div>\n");
			}

			if (sic.Abstract.Length > 0)
			{
				WriteLiteral("\t\t\t<div");
				WriteLiteral(" class=\"section-abstract col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
				WriteLiteral(">");
				Write(sic.Abstract);
				WriteLiteral("</div>\n");
			}

			WriteLiteral("\t\t\t<div");
			WriteLiteral(" class=\"items-container col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
			WriteLiteral(">\n");

			foreach (var itemref in itemrefs)
			{
				CatalogItem item = CatalogManager.GetItem(itemref);
				if (item == null) continue;

				WriteLiteral("\t\t\t\t<div");
				WriteLiteral(" class=\"item\"");
				WriteLiteral(">\n\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-box-content\"");
				WriteLiteral(" data-ItemId=\"");
				Write(item.Id);
				WriteLiteral("\"");
				WriteLiteral(">\n\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-cover\"");
				WriteLiteral(" role=\"button\"");
				WriteAttribute("aria-label", " aria-label=\"", "\"", new Tuple<string, object, bool>[] {
					Tuple.Create<string, object, bool>("", item.Title, false)
				});
				WriteLiteral(">\n");

				var type = "DetailLink";
				if (sic.HasCssClass("cover-ActionLink"))
				{
					type = "ActionLink";
				}

				WriteLiteral("\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-cover-image\"");
				WriteAttribute("style", " style=\"", "\"", new Tuple<string, object, bool>[] {
					Tuple.Create<string, object, bool>("", "background-image:", true),
					Tuple.Create<string, object, bool>(" ", "url(", true),
					Tuple.Create<string, object, bool>("", item.CoverImage, false),
					Tuple.Create<string, object, bool>("", ")", true)
				});
				WriteLiteral(" ");
				Write("data-" + type);
				WriteLiteral("=\"");
				Write(item.Id);
				WriteLiteral("\"></div>\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-progress-bar hidden\"");
				WriteLiteral(">\n\t\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"progress-bar-value\"");
				WriteLiteral(" style=\"width: 0%;\"");
				WriteLiteral("></div>\n\t\t\t\t\t\t\t</div>\n\t\t\t\t\t\t</div>\n\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-metadata\"");
				WriteLiteral(">\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-title\"");
				WriteLiteral(" aria-hidden=\"true\"");
				WriteLiteral(">");
				Write(item.Title);
				WriteLiteral("</div>\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-series\"");
				WriteLiteral(" aria-hidden=\"true\"");
				WriteLiteral(">");
				Write(item.Series);
				WriteLiteral("</div>\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-author\"");
				WriteLiteral(" aria-hidden=\"true\"");
				WriteLiteral(">");
				Write(item.Author);
				WriteLiteral("</div>\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-publisher\"");
				WriteLiteral(" aria-hidden=\"true\"");
				WriteLiteral(">");
				Write(item.Publisher);
				WriteLiteral("</div>\n\t\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-releasedate\"");
				WriteLiteral(" aria-hidden=\"true\"");
				WriteLiteral(">");
				Write(item.ReleaseDate);
				WriteLiteral("</div>\n\t\t\t\t\t\t</div>\n\t\t\t\t\t\t<div");
				WriteLiteral(" class=\"item-actions\"");
				WriteLiteral(">\n");

				CatalogItem.Status status = CatalogManager.GetItemStatus(item.Id, item);
				String btnColor = (status == CatalogItem.Status.Readable) ? "btn-success" : "btn-primary";

				WriteLiteral("\t\t\t\t\t\t\t<a");
				WriteAttribute("class", " class=\"", "\"", new Tuple<string, object, bool>[] {
					Tuple.Create<string, object, bool>("", "btn", true),
					Tuple.Create<string, object, bool>(" ", btnColor, false)
				});
				WriteLiteral(" role=\"button\"");
				WriteLiteral(" data-ActionLink=\"");
				Write(item.Id);
				WriteLiteral("\"");
				WriteLiteral(">");
				Write(Model.ShelfPage.GetItemDefaultActionLabelForPageViewer(status, item.Id, item));
				WriteLiteral("</a>\n\t\t\t\t\t\t</div>\n\t\t\t\t\t</div>\n\t\t\t\t</div>\n");
			}

			WriteLiteral("\t\t\t</div>\n        </div>");
		}
	}
}
#pragma warning restore 1591
