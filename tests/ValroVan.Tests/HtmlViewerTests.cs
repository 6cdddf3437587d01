using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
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

        /// <summary>The web view's player/index.html, and what the reader's local server gives it for the source its ../pubpackage.json names.</summary>
        HttpResponseMessage PlayerSource(Android.Webkit.WebView webView)
        {
            var (page, agent) = app.OnMain(() => (new Uri(webView.Url), webView.Settings.UserAgentString));
            Assert.EndsWith("/player/index.html", page.AbsolutePath);
            Assert.Contains("fetch('../pubpackage.json')", app.OnMain(() => webView.Body));
            using var http = new HttpClient();
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", agent);
            var package = JObject.Parse(http.GetStringAsync(new Uri(page, "../pubpackage.json")).GetAwaiter().GetResult());
            return http.GetAsync(new Uri(page, "../" + package["source"])).GetAwaiter().GetResult();
        }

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
            Assert.Equal("image/svg+xml", PlayerSource(app.OnMain(() => ViewerWebView())).Content.Headers.ContentType.MediaType);
            Assert.True(app.OnMain(() => model.IsToolbarModeFloating && !model.IsToolbarModeFixed));
            Assert.Equal((LayoutAlignment.End, LayoutAlignment.Start), app.OnMain(() => (model.FloatingToolbarHorizontalOptions.Alignment, model.FloatingToolbarVerticalOptions.Alignment)));
            Assert.EndsWith("splash.png", app.OnMain(() => ((FileImageSource)model.SplashImage).File));
            Assert.Equal(Color.FromHex("#203040"), app.OnMain(() => model.SplashBackgroundColor));
            app.WaitUntil(() => !page.FindByName<View>("InitialLoaderFullscreen").IsVisible);

            app.OnMain(() => ((IButtonController)page.FindByName<ImageButton>("CloseButtonFloating")).SendClicked());
            app.WaitUntil(() => ViewerManager.CurrentViewer == null && AppFixture.Shown<HtmlViewerPage>() == null);
        }

        [Fact]
        public void VideoPackageOpensThePlayerPageWhoseSourceTheLocalServerServes()
        {
            app.Install("video-clip");
            // A longer player page left from an earlier copy is replaced whole.
            FileManager.TryGetFileInUnzippedFolder(app.OnMain(() => CatalogManager.LibraryCatalog.GetItemPayloadFolder("video-clip")), "pubpackage.json", out var package);
            var player = Path.Combine(Path.GetDirectoryName(package), "player", "index.html");
            Directory.CreateDirectory(Path.GetDirectoryName(player));
            File.WriteAllText(player, new string(' ', 100000) + "<!-- left over -->");
            app.Tap("ActionLinkClicked", "video-clip");
            app.WaitUntil(() => ViewerWebView()?.StatusCode == 200);
            var webView = app.OnMain(() => ViewerWebView());

            Assert.Equal("PubVideoPlayer", app.OnMain(() => ViewerManager.CurrentViewer.ViewerIdentifier));
            Assert.Equal("video/mp4", PlayerSource(webView).Content.Headers.ContentType.MediaType);
            Assert.DoesNotContain("left over", File.ReadAllText(player));

            app.OnMain(() => CallBridge(webView, "CloseReader"));
            app.WaitUntil(() => ViewerManager.CurrentViewer == null && AppFixture.Shown<HtmlViewerPage>() == null);
        }
    }
}
