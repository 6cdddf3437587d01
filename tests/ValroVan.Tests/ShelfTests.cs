using System.Linq;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class ShelfTests
    {
        readonly AppFixture app;

        public ShelfTests(AppFixture app) => this.app = app;

        [Fact]
        public void StartRendersTheRootPageFromTheBackendCatalog()
        {
            var html = app.OnMain(() => AppFixture.ShelfWebView().Data);

            Assert.Contains("shelfpage.js", html);
            Assert.Contains("New releases", html);
            Assert.Contains("data-DetailLink=\"xpub-tour\"", html);
        }

        [Fact]
        public void DetailLinkTappedInThePageOpensTheItemDetail()
        {
            app.Tap("WindowLoad");
            app.Tap("DetailLinkClicked", "xpub-tour");

            app.WaitUntil(() => AppFixture.Shown<ShelfItemDetailView>() != null);
            app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync());
        }
    }
}
