using System.Linq;
using Android.Webkit;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class ShelfTests
    {
        readonly AppFixture app;

        public ShelfTests(AppFixture app) => this.app = app;

        /// <summary>The Android web view showing the root shelf page (read it on the main thread).</summary>
        static WebView ShelfWebView() => ((ViewRenderer<HybridWebView, WebView>)Platform.GetRenderer(((ShelfPage)UIManager.Current.RootPage).PageViewer)).Control;

        [Fact]
        public void StartRendersTheRootPageFromTheBackendCatalog()
        {
            var html = app.OnMain(() => ShelfWebView().Data);

            Assert.Contains("shelfpage.js", html);
            Assert.Contains("New releases", html);
            Assert.Contains("data-DetailLink=\"xpub-tour\"", html);
        }

        [Fact]
        public void DetailLinkTappedInThePageOpensTheItemDetail()
        {
            app.OnMain(() => ShelfWebView().InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"WindowLoad\",\"params\":[],\"id\":1}"));
            System.Threading.Thread.Sleep(300);
            app.OnMain(() => ShelfWebView().InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"DetailLinkClicked\",\"params\":[\"xpub-tour\"],\"id\":2}"));

            app.WaitUntil(() => AppFixture.Shown<ShelfItemDetailView>() != null);
            app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync());
        }
    }
}
