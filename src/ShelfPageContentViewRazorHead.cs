#pragma warning disable 1591

namespace ValroVan
{
	using System;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "2.6.0.0")]
	public class ShelfPageContentViewRazorHead : ShelfPageContentViewRazorBaseBase
	{
		public ShelfPageContentView Model { get; set; }

		public override void Execute()
		{
			// The page's CSS and script are theme files: the page's own theme may hold them, else
			// the system theme's are used. The theme's colours and font go into a style element.
			ThemeManager theme = Model.Theme;

			WriteLiteral("\t<head>\n\t\t<meta");
			WriteLiteral(" charset=\"utf-8\"");
			WriteLiteral(" />\n\t\t<meta");
			WriteLiteral(" name=\"viewport\"");
			WriteLiteral(" content=\"width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no\"");
			WriteLiteral(" />\n\t\t<link");
			WriteLiteral(" rel=\"stylesheet\"");
			WriteAttribute("href", " href=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "file://", true),
				Tuple.Create<string, object, bool>("", theme.GetPictureFromRelativePath("shelfpage.css"), false)
			});
			WriteLiteral(" />\n\t\t<style>\n\t\t\tbody { font-family: ");
			Write(theme.GetString("text.font.family"));
			WriteLiteral("; }\n\t\t\t.accent-color, a { color: ");
			Write(theme.GetColorAsString("text.link.color"));
			WriteLiteral("; }\n\t\t\t.btn-primary { background-color: ");
			Write(theme.GetColorAsString("detail.actionbutton.background.color"));
			WriteLiteral("; color: ");
			Write(theme.GetColorAsString("detail.actionbutton.text.color"));
			WriteLiteral("; }\n\t\t\t.btn-success { background-color: ");
			Write(theme.GetColorAsString("detail.actionbutton.success.background.color"));
			WriteLiteral("; color: ");
			Write(theme.GetColorAsString("detail.actionbutton.success.text.color"));
			WriteLiteral("; }\n\t\t\t.progress-bar-value { background-color: ");
			Write(theme.GetColorAsString("text.link.color"));
			WriteLiteral("; }\n\t\t</style>\n\t\t<script");
			WriteLiteral(" type=\"text/javascript\"");
			WriteAttribute("src", " src=\"", "\"", new Tuple<string, object, bool>[] {
				Tuple.Create<string, object, bool>("", "file://", true),
				Tuple.Create<string, object, bool>("", theme.GetPictureFromRelativePath("shelfpage.js"), false)
			});
			WriteLiteral("></script>\n\t</head>");
		}
	}
}
#pragma warning restore 1591
