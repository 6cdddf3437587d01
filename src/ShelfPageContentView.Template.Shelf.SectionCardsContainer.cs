#pragma warning disable 1591

namespace ValroVan
{
	using System;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorSectionCardsContainer : ShelfPageContentViewRazorSectionCardsContainerBase
	{
		public ShelfPageContentView Model { get; set; }

		public override void Execute()
		{
			CatalogPageSectionCardsContainer renderingSection = Model.CurrentRenderingSection as CatalogPageSectionCardsContainer;

			WriteLiteral("\n\n\t<div");
			WriteAttribute("id", " id=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", renderingSection.Id, false)
			});
			WriteAttribute("class", " class=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "row", true),
				Tuple.Create<string, object, bool>(" ", "section", true),
				Tuple.Create<string, object, bool>(" ", "section-cards", true),
				Tuple.Create<string, object, bool>(" ", renderingSection.CssClassAttribute, false)
			});
			WriteLiteral(">\n");

			if (renderingSection.Title.Length > 0)
			{
				WriteLiteral("\t    <div");
				WriteLiteral(" class=\"section-title col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
				WriteLiteral(">");
				Write(renderingSection.Title);
				WriteLiteral("</div>\n");
			}

			WriteLiteral("\t    ");

			if (renderingSection.Abstract.Length > 0)
			{
				WriteLiteral("\t    <div");
				WriteLiteral(" class=\"section-abstract col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
				WriteLiteral(">");
				Write(renderingSection.Abstract);
				WriteLiteral("</div>\n");
			}

			WriteLiteral("\n\t\t<!-- Slider main container -->\n\t\t<div");
			WriteLiteral(" class=\"swiper\"");
			WriteLiteral(">\n\t\t  <!-- Additional required wrapper -->\n\t\t  <div");
			WriteLiteral(" class=\"swiper-wrapper\"");
			WriteLiteral(">\n\t\t\t<!-- Slides -->\n");

			foreach (CatalogPageSectionCardsContainer.Card card in renderingSection.Cards)
			{
				WriteLiteral("\t    \t<div");
				WriteLiteral(" class=\"swiper-slide\"");
				WriteLiteral(" data-PageLink=\"");
				Write(card.PageRef);
				WriteLiteral("\"");
				WriteLiteral(" data-DetailLink=\"");
				Write(card.ItemRef);
				WriteLiteral("\"");
				WriteLiteral(" data-ExternalLink=\"");
				Write(card.Link);
				WriteLiteral("\"");
				WriteLiteral("\n\t\t\t\t ");

				if (renderingSection.HasCssClass("target-blank"))
				{
					WriteLiteral("data-ExternalLink-OpenInBrowser=\"true\")");
				}

				WriteLiteral("><img");
				WriteAttribute("src", " src=\"", "\"", new Tuple<string, object, bool>[] {
					Tuple.Create<string, object, bool>("", card.ImageUrl, false)
				});
				WriteLiteral(" style=\"width: 100%;\"");
				WriteLiteral("/></div>\n");
			}

			WriteLiteral("\t\t  </div>\n\t\t  <!-- If we need pagination -->\n\t\t  <div");
			WriteLiteral(" class=\"swiper-pagination\"");
			WriteLiteral("></div>\n\t\t</div>\n\n\t\t<script");
			WriteLiteral(" type=\"text/javascript\"");
			WriteLiteral(">\n\t\t\tconst ");
			WriteLiteral("swiper_" + renderingSection.Id);
			WriteLiteral(" = new Swiper('#");
			Write(renderingSection.Id);
			WriteLiteral(" .swiper', {\n\t\t\t\t// Optional parameters\n\t\t\t\tdirection: 'horizontal',\n\t\t\t\tcenteredSlides: true,\n\t\t\t\tautoHeight: true,\n\t\t\t\tspaceBetween: 15,\n");

			if (renderingSection.Cards.Count > 1 && !renderingSection.HasCssClass("disable-autoplay"))
			{
				WriteLiteral("loop: true, ");
				WriteLiteral("autoplay: { delay: 2500, disableOnInteraction: true }, ");
			}
			else
			{
				WriteLiteral("loop: false, ");
				WriteLiteral("autoplay: false, ");
			}

			WriteLiteral("\t\t\t\tpagination: {\n\t\t\t\t\tel: '.swiper-pagination',\n\t\t\t\t},\n\t\t\t});\n\t\t</script>\n\n    </div>");
		}
	}
}
#pragma warning restore 1591
