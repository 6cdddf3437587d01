using System.IO;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class HtmlViewerTests
    {
        readonly AppFixture app;

        public HtmlViewerTests(AppFixture app) => this.app = app;

        /// <summary>The Android web view of the HTML viewer in front, once it has one (read it on the main thread).</summary>
        static Android.Webkit.WebView ViewerWebView()
        {
            var view = AppFixture.Shown<HtmlViewerWebView>();
            return view == null ? null : ((ViewRenderer<HybridWebView, Android.Webkit.WebView>)Platform.GetRenderer(view))?.Control;
        }

        static void CallBridge(Android.Webkit.WebView webView, string method) =>
            webView.InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"" + method + "\",\"params\":[],\"id\":1}");

        [Fact]
        public void ShelfActionOpensTheHtmlItemFromTheLocalServerAndThePageDrivesIt()
        {
            app.Install("html-notes");
            app.Tap("ActionLinkClicked", "html-notes");
            app.WaitUntil(() => ViewerWebView()?.StatusCode > 0);
            var webView = app.OnMain(() => ViewerWebView());

            Assert.Equal("HtmlViewer", app.OnMain(() => ViewerManager.CurrentViewer.ViewerIdentifier));
            Assert.Equal(200, app.OnMain(() => webView.StatusCode));
            Assert.Contains("<h1>Notes</h1>", app.OnMain(() => webView.Body));

            app.OnMain(() => CallBridge(webView, "Inited"));
            app.WaitUntil(() => webView.EvaluatedJavascript.Any(script => script.Contains("ValroVan.load()")));
            Assert.Contains("ValroVan.Version.Platform = ValroVan.Platform.Android;", app.OnMain(() => webView.EvaluatedJavascript.Last()));

            var url = app.OnMain(() => webView.Url);
            app.OnMain(() => CallBridge(webView, "CloseReader"));
            app.WaitUntil(() => ViewerManager.CurrentViewer == null && AppFixture.Shown<HtmlViewerPage>() == null);
            Assert.ThrowsAny<HttpRequestException>(() => new HttpClient().GetAsync(url).GetAwaiter().GetResult());
        }

        [Fact]
        public void EmbedPackageGetsItsPlayerAndViewerSettingsAndClosesByItsFloatingButton()
        {
            app.Install("embed-map");
            app.Tap("ActionLinkClicked", "embed-map");
            app.WaitUntil(() => ViewerWebView()?.StatusCode == 200);
            var page = app.OnMain(() => (HtmlViewerPage)ViewerManager.CurrentViewer);
            var model = app.OnMain(() => page.ViewModel);

            Assert.Equal("PubEmbedPlayer", page.ViewerIdentifier);
            Assert.True(File.Exists(Path.Combine(model.HtmlPayloadPath, "player", "index.html")));
            Assert.True(app.OnMain(() => model.IsToolbarModeFloating && !model.IsToolbarModeFixed));
            Assert.Equal((LayoutAlignment.End, LayoutAlignment.Start), app.OnMain(() => (model.FloatingToolbarHorizontalOptions.Alignment, model.FloatingToolbarVerticalOptions.Alignment)));
            Assert.EndsWith("splash.png", app.OnMain(() => ((FileImageSource)model.SplashImage).File));
            Assert.Equal(Color.FromHex("#203040"), app.OnMain(() => model.SplashBackgroundColor));
            app.WaitUntil(() => !page.FindByName<View>("InitialLoaderFullscreen").IsVisible);

            app.OnMain(() => ((IButtonController)page.FindByName<ImageButton>("CloseButtonFloating")).SendClicked());
            app.WaitUntil(() => ViewerManager.CurrentViewer == null && AppFixture.Shown<HtmlViewerPage>() == null);
        }
    }
}
