using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class ShelfTests
    {
        readonly AppFixture app;

        public ShelfTests(AppFixture app) => this.app = app;

        static NavigationPage Navigation => UIManager.Current.NavigationPage;

        [Fact]
        public void StartRendersTheRootPageFromTheBackendCatalog()
        {
            var html = app.OnMain(() => AppFixture.ShelfWebView().Data);

            Assert.Contains("shelfpage.js", html);
            Assert.Contains("New releases", html);
            Assert.Contains("data-DetailLink=\"xpub-tour\"", html);
        }

        [Fact]
        public void UnreachableBackendShowsTheRetryAlertUntilTheCatalogLoads()
        {
            // No connection and no catalog kept from an earlier start: the catalog can't be had.
            var catalog = Path.Combine(FileManager.CatalogsFolder, "catalog.sqlite");
            var aside = catalog + ".aside";
            var shown = app.Screen.Length;
            Task reload = null;
            Connectivity.NetworkAccess = NetworkAccess.None;
            try
            {
                File.Move(catalog, aside);
                app.OnMain(() => { reload = UIManager.Current.ReloadCatalogAndRootPage(false); });

                // The load error's two parts become the alert's title and message.
                app.WaitUntil(() => app.Screen.Skip(shown).Contains("[alert] No Internet connection: Check your connection and try again. {Retry}"));
            }
            finally
            {
                Connectivity.NetworkAccess = NetworkAccess.Internet;
            }

            app.WaitUntil(() => reload.IsCompleted);
            File.Delete(aside);
            Assert.True(reload.IsCompletedSuccessfully);
            Assert.True(File.Exists(catalog));
            Assert.Contains("New releases", app.OnMain(() => AppFixture.ShelfWebView().Data));
            app.Tap("WindowLoad");
        }

        [Fact]
        public void DetailLinkTappedInThePageOpensTheItemDetail()
        {
            app.Tap("WindowLoad");
            app.Tap("DetailLinkClicked", "xpub-tour");

            app.WaitUntil(() => AppFixture.Shown<ShelfItemDetailView>() != null);
            app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync());
        }

        [Fact]
        public void DetailListsEachMetadataNameOnceAndSkipsKeysTheCatalogLacks()
        {
            var fields = app.OnMain(() =>
            {
                var item = CatalogManager.GetItem("xpub-tour");
                item.CustomMetadata.Add(new CatalogItemMetadataValue { KeyName = "no-such-key", LocalizedValue = "Unknown" });
                item.CustomMetadata.Add(new CatalogItemMetadataValue { KeyName = "genre", LocalizedValue = "Fiction" });
                return new ShelfItemDetailViewModel(item, (ShelfPage)UIManager.Current.RootPage).ItemAboutFields;
            });

            Assert.Equal("Guide", fields["Genre"]);
            Assert.DoesNotContain("Unknown", fields.Values);
        }

        [Fact]
        public void PageLinkOpensTheLinkedShelfPageOnceForATapRepeatedWithin250Ms()
        {
            // Past the longest window in which the page drops a tap (850 ms after a long press).
            System.Threading.Thread.Sleep(900);
            var call = "{\"method\":\"PageLinkClicked\",\"params\":[\"all\"],\"id\":1}";
            app.OnMain(() =>
            {
                AppFixture.ShelfWebView().InvokeJavascriptInterface("jsBridge", "invokeAction", call);
                AppFixture.ShelfWebView().InvokeJavascriptInterface("jsBridge", "invokeAction", call);
            });

            app.WaitUntil(() => Navigation.CurrentPage is ShelfPage page && page.BoundPage?.Id == "all");
            Assert.Equal("All items", app.OnMain(() => Navigation.CurrentPage.Title));
            Assert.Equal(2, app.OnMain(() => Navigation.Navigation.NavigationStack.Count));
            app.OnMain(() => Navigation.PopAsync());
        }

        [Fact]
        public void LongPressOnAnInstalledItemOffersOpenAndRemoveAndItsAboutOpensTheDetail()
        {
            app.Install("pdf-guide");
            app.Tap("WindowLoad");
            var shown = app.Screen.Length;
            StandIn.Host.QueueAnswer("About");

            app.Tap("OpenItemMenu", "pdf-guide");

            app.WaitUntil(() => AppFixture.Shown<ShelfItemDetailView>() != null);
            Assert.Contains("[action sheet] Quick Guide:  {About | Open | Remove from library | Cancel}", app.Screen.Skip(shown));
            app.OnMain(() => Navigation.PopAsync());
        }

        [Fact]
        public void LoadedPageGetsEveryItemStateAndAnswersCoverRequests()
        {
            var webView = app.OnMain(() => AppFixture.ShelfWebView());
            var evaluated = webView.EvaluatedJavascript.Count;

            app.Tap("WindowLoad");
            app.OnMain(() =>
            {
                webView.InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"GetProductCover\",\"params\":[\"pdf-guide\"],\"id\":7,\"callbackFn\":\"ValroVan.invokeAppCallback\"}");
                webView.InvokeJavascriptInterface("jsBridge", "invokeAction", "{\"method\":\"GetProductCover\",\"params\":[\"no-such-item\"],\"id\":8,\"callbackFn\":\"ValroVan.invokeAppCallback\"}");
            });

            app.WaitUntil(() => webView.EvaluatedJavascript.Skip(evaluated).Any(js => js.StartsWith("ValroVan.invokeAppCallback(8")));
            var scripts = app.OnMain(() => webView.EvaluatedJavascript.Skip(evaluated).ToList());
            foreach (var id in new[] { "xpub-tour", "epub-stories", "audio-songs", "pdf-premium" })
            {
                var status = app.OnMain(() => CatalogManager.GetItemStatus(id));
                Assert.Contains(scripts, js => js.StartsWith($"ValroVan.updateItemDisplay(\"{id}\",\"{status}\","));
            }
            var cover = app.OnMain(() => CatalogManager.GetItem("pdf-guide").CoverImage);
            Assert.Contains("ValroVan.invokeAppCallback(7, '" + cover + "', null);", scripts);
            Assert.Contains("ValroVan.invokeAppCallback(8, null, 'product not found');", scripts);
        }
    }
}
