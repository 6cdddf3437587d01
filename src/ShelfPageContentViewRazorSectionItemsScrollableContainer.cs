using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace ValroVan
{
	#region RazorSectionItemsScrollable
	/// <summary>
	/// Razor Template, generated from "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml".
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorSectionItemsScrollableContainer : ShelfPageContentViewRazorSectionItemsScrollableContainerBase
{
#line 1 "ShelfPageContentView.Razor.Sections.Items.Scrollable.cshtml"
      
	public ShelfPageContentView Model { get; set; }

#line default
#line hidden
		
		public override void Execute()
		{

#line 7 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
CatalogPageSectionItemsContainer sic = (Model.CurrentRenderingSection as CatalogPageSectionItemsContainer);

#line default
#line hidden
#line 7 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
List<string> itemrefs = sic.itemrefs;

#line default
#line hidden
WriteLiteral("\n\n\t\t<div");

WriteAttribute("id", " id=\"", "\"", new System.Tuple<string, object, bool>[]
{
new System.Tuple<string, object, bool>("", (object)sic.Id, false),
});
WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[]
{
new System.Tuple<string, object, bool>("", (object)"row", true),
new System.Tuple<string, object, bool>(" ", (object)"section", true),
new System.Tuple<string, object, bool>(" ", (object)"section-items", true),
new System.Tuple<string, object, bool>(" ", (object)sic.CssClassAttribute, false),
});
WriteLiteral(">\n");

#line 9 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
			 if(sic.Title.Length > 0){

#line default
#line hidden
WriteLiteral("\t\t\t<div");

WriteLiteral(" class=\"section-title col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

WriteLiteral(">\n\t\t\t\t<span");

WriteLiteral(" class=\"title\"");

WriteLiteral(">");

#line 11 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
Write(sic.Title);

#line default
#line hidden
WriteLiteral("</span>\n");

#line 12 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
				 if(sic.PageLink.Length > 0){

#line default
#line hidden
WriteLiteral("\t\t\t\t<span");

WriteLiteral(" class=\"pageLink accent-color\"");

WriteLiteral(" data-PageLink=\"");

#line 13 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                 Write(sic.PageLink);

#line default
#line hidden
WriteLiteral("\"");

WriteLiteral(">");

#line 13 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                        Write(sic.PageLinkTitle);

#line default
#line hidden
WriteLiteral("</span>\n");

#line 14 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
				}

#line default
#line hidden
WriteLiteral("\t\t\t</div>\n");

#line 16 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
			}

#line default
#line hidden
WriteLiteral("\t\t\t");

#line 17 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
		     if(sic.Abstract.Length > 0) {

#line default
#line hidden
WriteLiteral("\t\t\t<div");

WriteLiteral(" class=\"section-abstract col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

WriteLiteral(">");

#line 18 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                 Write(sic.Abstract);

#line default
#line hidden
WriteLiteral("</div>\n");

#line 18 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                   }

#line default
#line hidden
WriteLiteral("\t\t\t<div");

WriteLiteral(" class=\"items-container col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

WriteLiteral(">\n\t\t\t\t<div");

WriteLiteral(" class=\"items-scroller\"");

WriteLiteral(">\n");

#line 20 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
					  foreach(var itemref in itemrefs) { 

#line default
#line hidden
#line 20 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
						  	CatalogItem item = CatalogManager.GetItem(itemref);

#line default
#line hidden
#line 21 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
						  if(item != null) { 

#line default
#line hidden
WriteLiteral("        \t\t\t<div");

WriteLiteral(" class=\"item\"");

WriteLiteral(">\n");

WriteLiteral("\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-box-content\"");

WriteLiteral(" data-ItemId=\"");

#line 23 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                Write(item.Id);

#line default
#line hidden
WriteLiteral("\"");

WriteLiteral(">\n\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-cover\"");

WriteLiteral(" role=\"button\"");

WriteAttribute("aria-label", " aria-label=\"", "\"", new System.Tuple<string, object, bool>[]
{
new System.Tuple<string, object, bool>("", (object)item.Title, false),
});
WriteLiteral(">\n");

#line 24 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
								var type = "DetailLink";
								if(sic.HasCssClass("cover-ActionLink"))
								{
									type = "ActionLink";
								}

#line default
#line hidden
WriteLiteral("\n\t\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-cover-image\"");

WriteAttribute("style", " style=\"", "\"", new System.Tuple<string, object, bool>[]
{
new System.Tuple<string, object, bool>("", (object)"background-image:", true),
new System.Tuple<string, object, bool>(" ", (object)"url(", true),
new System.Tuple<string, object, bool>("", (object)item.CoverImage, false),
new System.Tuple<string, object, bool>("", (object)")", true),
});
WriteLiteral(" ");

#line 27 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
								Write("data-" + type);

#line default
#line hidden
WriteLiteral("=\"");

#line 27 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                Write(item.Id);

#line default
#line hidden
WriteLiteral("\"></div>\n\t                \t\t\t<div");

WriteLiteral(" class=\"item-progress-bar hidden\"");

WriteLiteral(">\n\t\t\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"progress-bar-value\"");

WriteLiteral(" style=\"width: 0%;\"");

WriteLiteral("></div>\n\t\t\t\t\t\t\t\t</div>\n\t\t\t\t\t\t\t\t<svg");

WriteLiteral(" class=\"item-progress-ring hidden\"");

WriteLiteral(">\n\t\t\t\t\t\t\t\t\t<circle");

WriteLiteral(" class=\"progress-ring-background\"");

WriteLiteral(" />\n\t\t\t\t\t\t\t\t\t<circle");

WriteLiteral(" class=\"progress-ring-value\"");

WriteLiteral(" />\n\t\t\t\t\t\t\t\t</svg>\n\t\t\t\t\t\t\t</div>\n\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-metadata\"");

WriteLiteral(">\n\t                \t\t\t<div");

WriteLiteral(" class=\"item-title\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral(">");

#line 30 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                           Write(item.Title);

#line default
#line hidden
WriteLiteral("</div>\n\t\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-series\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral(">");

#line 31 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                            Write(item.Series);

#line default
#line hidden
WriteLiteral("</div>\n\t                \t\t\t<div");

WriteLiteral(" class=\"item-author\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral(">");

#line 32 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                           Write(item.Author);

#line default
#line hidden
WriteLiteral("</div>\n\t                \t\t\t<div");

WriteLiteral(" class=\"item-publisher\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral(">");

#line 33 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                Write(item.Publisher);

#line default
#line hidden
WriteLiteral("</div>\n\t\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-releasedate\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral(">");

#line 34 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                  Write(item.ReleaseDate);

#line default
#line hidden
WriteLiteral("</div>\n\t\t\t\t\t\t\t</div>\n\t\t\t\t\t\t\t<div");

WriteLiteral(" class=\"item-actions\"");

WriteLiteral(">\n");

#line 36 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
						  			   CatalogItem.Status status = CatalogManager.GetItemStatus(item.Id, item);

#line default
#line hidden
#line 36 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                                  String btnColor = (status == CatalogItem.Status.Readable) ? "btn-success" : "btn-primary";

#line default
#line hidden
WriteLiteral("\n\t\t\t\t\t\t\t\t<a");

WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[]
{
new System.Tuple<string, object, bool>("", (object)"btn", true),
new System.Tuple<string, object, bool>(" ", (object)btnColor, false),
});
WriteLiteral(" role=\"button\"");

WriteLiteral(" data-ActionLink=\"");

#line 37 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                             Write(item.Id);

#line default
#line hidden
WriteLiteral("\"");

WriteLiteral(">");

#line 37 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
                                                                                             Write(Model.ShelfPage.GetItemDefaultActionLabelForPageViewer(status, item.Id, item));

#line default
#line hidden
WriteLiteral("</a>\n\t\t\t\t\t\t\t</div>\n\t\t\t\t\t\t</div>\n\t\t\t\t\t</div>\n");

#line 41 "ShelfPageContentView.Razor.Sections.Items.Scrollable.Container.cshtml"
								   }
								 }

#line default
#line hidden
WriteLiteral("\t\t\t\t</div>\n\t\t\t</div>\n        </div>");

		}
	}
	#endregion RazorSectionItemsScrollable
}
