using System;
using Xamarin.Forms;

namespace ValroVan{

[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
public class ShelfPageContentViewRazorBase : ShelfPageContentViewRazorBaseBase
{
        public ShelfPageContentView Model { get; set; }

    public override void Execute()
    {
WriteLiteral("<!DOCTYPE html>\n<html");

WriteAttribute("lang", " lang=\"", "\"", Tuple.Create<string, object, bool>("", Model.Catalog.CurrentLocalization, false));
WriteAttribute("dir", " dir=\"", "\"", Tuple.Create<string, object, bool>("", Model.HtmlFlowDirection, false));
WriteLiteral(">\n");

    string singlePosterSection = "";
    if(Model.BoundPage.HasSinglePosterSection) singlePosterSection = "single-poster-section";

WriteLiteral("\n");
WriteLiteral(Model.RenderHead());
WriteLiteral("\n");

    string osClass;
    switch (Xamarin.Forms.Device.RuntimePlatform) {
        case Device.iOS:
            osClass = "ValroVan-Platform-iOS";
            break;

        case Device.Android:
            osClass = "ValroVan-Platform-Android";
            break;

        case Device.macOS:
            osClass = "ValroVan-Platform-Mac";
            break;

        case Device.UWP:
            osClass = "ValroVan-Platform-Windows";
            break;

        default:
            osClass = "ValroVan-Platform-Unknown";
            break;
    }

    string idiomClass;
    switch (Xamarin.Forms.Device.Idiom)
    {
        case TargetIdiom.Phone:
            idiomClass = "ValroVan-Idiom-Phone";
            break;

        case TargetIdiom.Tablet:
            idiomClass = "ValroVan-Idiom-Tablet";
            break;

        case TargetIdiom.Desktop:
            idiomClass = "ValroVan-Idiom-Desktop";
            break;

        default:
            idiomClass = "ValroVan-Idiom-Unknown";
            break;
    }

WriteLiteral("\n\t<body");

WriteLiteral(" data-pageName=\"");

Write(Model.BoundPage.Id);

WriteLiteral("\"");

WriteAttribute("class", " class=\"", "\"",
    Tuple.Create<string, object, bool>("", osClass, false),
    Tuple.Create<string, object, bool>(" ", idiomClass, false));
WriteLiteral(" data-long-press-delay=\"700\"");
WriteLiteral(">\n\t\t<div");

WriteLiteral(" id=\"viewport-container\"");

WriteLiteral(">\n");
             if(Model.ContentTopPadding > 0) { 
WriteLiteral("\t\t\t<div");

WriteLiteral(" id=\"contentTopPadding\"");

WriteAttribute("style", " style=\"", "\"",
    Tuple.Create<string, object, bool>("", "height:", true),
    Tuple.Create<string, object, bool>(" ", Model.ContentTopPadding, false),
    Tuple.Create<string, object, bool>("", "px;", true));
WriteLiteral("></div>\n");
             } 
WriteLiteral("\t\t\t<div");

WriteAttribute("class", " class=\"", "\"",
    Tuple.Create<string, object, bool>("", "container-fluid", true),
    Tuple.Create<string, object, bool>(" ", "pubshelfpage", true),
    Tuple.Create<string, object, bool>(" ", singlePosterSection, false));
WriteLiteral(">\n\t\t\t\t<!-- category cover -->\n");
                 if(!Model.BoundPage.HeadCoverImage.Equals("")){ 
WriteLiteral("\t\t\t\t");

WriteLiteral("<div");

WriteLiteral(" class=\"row headcoverimage\"");

WriteAttribute("style", " style=\"", "\"",
    Tuple.Create<string, object, bool>("", "background-image:", true),
    Tuple.Create<string, object, bool>(" ", "url(", true),
    Tuple.Create<string, object, bool>("", Model.BoundPage.HeadCoverImage, false),
    Tuple.Create<string, object, bool>("", ")", true));
WriteLiteral("> &nbsp;</div>\n");
                 } 
WriteLiteral("\t\t\t\t");
                 if(Model.BoundPage.Abstract.Length > 0){
WriteLiteral("\t\t\t    <div");

WriteLiteral(" class=\"row page-abstract\"");

WriteLiteral(">\n\t\t\t    \t<div");

WriteLiteral(" class=\"col-lg-12 col-md-12 col-sm-12 col-xs-12\"");

WriteLiteral(">");

Write(Model.BoundPage.Abstract);

WriteLiteral("</div>\n\t\t    \t</div>\n");
                 } 
WriteLiteral("\t\t\t\t");

WriteLiteral(Model.RenderSections());

WriteLiteral("\n\t\t\t</div>\n");
             if(Model.BoundPage.Footer.Length > 0 || Model.BoundPage.FooterHtml.Length > 0) { 
WriteLiteral("\t\t\t<div");

WriteLiteral(" class=\"footer\"");

WriteLiteral(">\n");
                     if(Model.BoundPage.Footer.Length > 0) {
                    Write(Model.BoundPage.Footer);
                     } else if(Model.BoundPage.FooterHtml.Length > 0) {
                    WriteLiteral(Model.BoundPage.FooterHtml);
                    }
WriteLiteral("\n\t\t\t</div>\n");
            }
WriteLiteral("\t\t</div>\n\t</body>\n</html>");
    }
}
}
