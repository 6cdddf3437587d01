#pragma warning disable 1591

namespace ValroVan
{
	using System;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorSectionCenteredImage : ShelfPageContentViewRazorBaseBase
	{
		public ShelfPageContentView Model { get; set; }

		public override void Execute()
		{
			CatalogPageSectionCenteredImage renderingSection = Model.CurrentRenderingSection as CatalogPageSectionCenteredImage;

			WriteLiteral("\n\n\t<div");
			WriteAttribute("id", " id=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", renderingSection.Id, false)
			});
			WriteAttribute("class", " class=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "row", true),
				Tuple.Create<string, object, bool>(" ", "section", true),
				Tuple.Create<string, object, bool>(" ", "section-centered-image", true),
				Tuple.Create<string, object, bool>(" ", renderingSection.CssClassAttribute, false)
			});
			WriteLiteral(">\n\t    <div");
			WriteLiteral(" class=\"col-lg-12 col-md-12 col-sm-12 col-xs-12\"");
			WriteLiteral(">\n");

			if (!string.IsNullOrEmpty(renderingSection.Image))
			{
				WriteLiteral("\t    \t<img");
				WriteLiteral(" class=\"centered-image\"");
				WriteAttribute("src", " src=\"", "\"", new Tuple<string, object, bool>[] {
					Tuple.Create<string, object, bool>("", renderingSection.Image, false)
				});
				WriteLiteral(" />\n");
			}

			if (renderingSection.Title.Length > 0)
			{
				WriteLiteral("\t    \t<div");
				WriteLiteral(" class=\"section-title\"");
				WriteLiteral(">");
				Write(renderingSection.Title);
				WriteLiteral("</div>\n");
			}

			if (renderingSection.Abstract.Length > 0)
			{
				WriteLiteral("\t    \t<div");
				WriteLiteral(" class=\"section-abstract\"");
				WriteLiteral(">");
				Write(renderingSection.Abstract);
				WriteLiteral("</div>\n");
			}

			WriteLiteral("\t    </div>\n    </div>");
		}
	}
}
#pragma warning restore 1591
