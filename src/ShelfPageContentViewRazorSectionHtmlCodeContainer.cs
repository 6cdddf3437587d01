#pragma warning disable 1591

namespace ValroVan
{
	using System;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorSectionHtmlCodeContainer : ShelfPageContentViewRazorBaseBase
	{
		public ShelfPageContentView Model { get; set; }

		public override void Execute()
		{
			CatalogPageSectionHtmlCodeContainer renderingSection = Model.CurrentRenderingSection as CatalogPageSectionHtmlCodeContainer;

			WriteLiteral("\n\n\t<div");
			WriteAttribute("id", " id=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", renderingSection.Id, false)
			});
			WriteAttribute("class", " class=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "row", true),
				Tuple.Create<string, object, bool>(" ", "section", true),
				Tuple.Create<string, object, bool>(" ", "section-html", true),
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

			if (renderingSection.Abstract.Length > 0)
			{
				WriteLiteral("\t    <div");
				WriteLiteral(" class=\"section-abstract col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
				WriteLiteral(">");
				Write(renderingSection.Abstract);
				WriteLiteral("</div>\n");
			}

			// The section's code is the catalog's own HTML and is written as it is.
			WriteLiteral("\t    <div");
			WriteLiteral(" class=\"section-html-code col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
			WriteLiteral(">");
			WriteLiteral(renderingSection.code);
			WriteLiteral("</div>\n    </div>");
		}
	}
}
#pragma warning restore 1591
