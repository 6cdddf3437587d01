#pragma warning disable 1591
using System.Collections.Generic;

namespace ValroVan
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
    public class ShelfPageContentViewRazorSectionPagesContainer : ShelfPageContentViewRazorSectionPagesContainerBase
    {
        public ShelfPageContentView Model {get; set;}
#line hidden

        public override void Execute()
        {
#line 10 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"

    CatalogPageSectionPagesContainer container = Model.CurrentRenderingSection as CatalogPageSectionPagesContainer;
    List<string> pageRefs = container.pagerefs;

    bool firstBoxStyle = true;

    var firstBoxCssClasses = Model.Theme.GetString("shelfpage.section.pagescontainer.pagebox.first.css.classes");
    var normalBoxCssClasses = Model.Theme.GetString("shelfpage.section.pagescontainer.pagebox.default.css.classes");
    var boxCssClasses = firstBoxCssClasses;

#line default
#line hidden

    WriteLiteral("\n\n\t<div");

#line 15 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    WriteAttribute("id", " id=\"", "\"", new System.Tuple<string, object, bool>[] {
        System.Tuple.Create<string, object, bool>("", container.Id, false)
    });

    WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[] {
        System.Tuple.Create<string, object, bool>("", "row", true),
        System.Tuple.Create<string, object, bool>(" ", "section", true),
        System.Tuple.Create<string, object, bool>(" ", "section-pages", true),
        System.Tuple.Create<string, object, bool>(" ", container.CssClassAttribute, false)
    });

#line default
#line hidden

    WriteLiteral(">\n");

#line 16 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
        if (container.Title.Length > 0) {
    WriteLiteral("\t    <div");

    WriteLiteral(" class=\"section-title col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

    WriteLiteral(">");

#line 17 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
        Write(container.Title);

#line default
#line hidden

    WriteLiteral("</div>\n");

#line 18 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    }
    WriteLiteral("\t    ");

#line 19 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
        if (container.Abstract.Length > 0) {
    WriteLiteral("\t    <div");

    WriteLiteral(" class=\"section-abstract col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

    WriteLiteral(">");

#line 20 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
        Write(container.Abstract);

#line default
#line hidden

    WriteLiteral("</div>\n");

#line 21 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    }
    WriteLiteral("\t    ");

#line 22 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
        
        foreach (string pageRef in pageRefs)
        {
            CatalogPage cp = Model.Catalog.GetPage(pageRef);
            if (cp != null)
            {   

    WriteLiteral("\t    \t<div");

#line 36 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[] {
        System.Tuple.Create<string, object, bool>("", "page-box", true),
        System.Tuple.Create<string, object, bool>(" ", boxCssClasses, false)
    });

#line default
#line hidden

    WriteLiteral(" data-PageLink=\"");

#line 36 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
                                                                                       Write(cp.Id);

#line default
#line hidden

    WriteLiteral("\"");

    WriteLiteral(">\n");

#line 37 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    
                if (firstBoxStyle) {
                    boxCssClasses = normalBoxCssClasses;
                    firstBoxStyle = false;
                }
                
    WriteLiteral("\t    \t\t<div");

    WriteLiteral(" class=\"page-box-content\"");

    WriteLiteral(">\n\t\t\t\t\t<div");

    WriteLiteral(" class=\"page-image\"");

#line 43 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
    WriteAttribute("style", " style=\"", "\"", new System.Tuple<string, object, bool>[] {
        System.Tuple.Create<string, object, bool>("", "background-image:", true),
        System.Tuple.Create<string, object, bool>(" ", "url('", true),
        System.Tuple.Create<string, object, bool>("", cp.CoverImage, false),
        System.Tuple.Create<string, object, bool>("", "');", true)
    });

#line default
#line hidden

    WriteLiteral("></div>\n\t\t            <div");

    WriteLiteral(" class=\"page-metadata\"");

    WriteLiteral(">\n\t\t            \t<div");

    WriteLiteral(" class=\"page-title\"");

    WriteLiteral(">");

#line 45 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
                                                       Write(cp.Title);

#line default
#line hidden

    WriteLiteral("</div>\n\t\t            </div>\n\t            </div>\n\t        </div>\n");

#line 48 "Views/Controls/shelf_page/templates/default/section_pages_container.cshtml"
            }
        }

#line default
#line hidden

    WriteLiteral("    </div>");

    }
    }
}
#pragma warning restore 1591
