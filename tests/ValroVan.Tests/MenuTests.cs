using System.Linq;
using StandIn;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class MenuTests
    {
        readonly AppFixture app;

        public MenuTests(AppFixture app) => this.app = app;

        static NavigationPage Navigation => UIManager.Current.NavigationPage;

        /// <summary>Waits until the screen shows that line (after the lines shown before).</summary>
        void WaitFor(int shown, string line) => app.WaitUntil(() => app.Screen.Skip(shown).Contains(line));

        /// <summary>Opens About from the menu, if it is not shown, and double-taps the app icon, answering the debug menu and what follows.</summary>
        void Debug(params string[] answers)
        {
            if (app.OnMain(() => AppFixture.Shown<ShelfAboutView>()) == null)
            {
                app.TapMenuItem("About");
                app.WaitUntil(() => AppFixture.Shown<ShelfAboutView>() != null);
            }
            foreach (var answer in answers)
            {
                Host.QueueAnswer(answer);
            }
            app.OnMain(() => AppFixture.TapView(AppFixture.FindAll<Image>(AppFixture.Shown<ShelfAboutView>()).First()));
        }

        [Fact]
        public void HomeReturnsFromALinkedPageToTheRoot()
        {
            app.Tap("WindowLoad");
            app.Tap("PageLinkClicked", "listen");
            app.WaitUntil(() => Navigation.CurrentPage is ShelfPage page && page.BoundPage?.Id == "listen");

            app.TapMenuItem("Home");

            app.WaitUntil(() => Navigation.CurrentPage == UIManager.Current.RootPage);
        }

        [Fact]
        public void CatalogLinkOpensTheBrowserAndShareSharesTheCatalogsStoreLink()
        {
            var shown = app.Screen.Length;

            app.TapMenuItem("Privacy");
            WaitFor(shown, "browser opened (SystemPreferred): https://www.example.com/privacy");

            app.TapMenuItem("Share the app");
            WaitFor(shown, "shared: Get ValroVan on Google Play https://play.google.com/store/apps/details?id=com.elratia.seldemex");
        }

        [Fact]
        public void SynchronizeReloadsTheCatalogIntoAFreshPageView()
        {
            var before = app.OnMain(() => AppFixture.ShelfWebView());
            var shown = app.Screen.Length;

            app.TapMenuItem("Synchronize catalog");

            app.WaitUntil(() => app.Screen.Skip(shown).Any(line => line.StartsWith("web view loads: file:")));
            Assert.NotSame(before, app.OnMain(() => AppFixture.ShelfWebView()));
            Assert.True(app.OnMain(() => ShelfCmsBackend.Current.IsLoadedFromNetwork));
            Assert.Contains("New releases", app.OnMain(() => AppFixture.ShelfWebView().Data));
        }

        [Fact]
        public void AboutStacksEachOfItsPartsBelowTheOneBefore()
        {
            app.TapMenuItem("About");
            try
            {
                app.WaitUntil(() => AppFixture.Shown<ShelfAboutView>() is ShelfAboutView about && AppFixture.FindAll<Label>(about).All(label => label.Height > 0));
                // Spacers aside: the phone's top spacer is as high as the page's top padding, none here.
                var stacks = app.OnMain(() => AppFixture.FindAll<StackLayout>(AppFixture.Shown<ShelfAboutView>()).Select(stack => stack.Children.Where(child => !(child is BoxView)).Select(child => child.Y).ToList()).ToList());

                Assert.Equal(3, stacks.Count);
                Assert.All(stacks, tops => Assert.Equal(tops.Distinct().OrderBy(top => top), tops));
            }
            finally
            {
                app.OnMain(() => Navigation.PopAsync());
            }
        }

        [Fact]
        public void AboutDebugMenuGivesTheDeviceIdTogglesAuthoringModeAndResetsWalkthroughs()
        {
            var shown = app.Screen.Length;
            var authoring = App.AuthoringMode;
            WalkthroughsManager.Unlock = "unlock-walkthrough.json";
            app.OnMain(() => PreferencesManager.SetBoolean(WalkthroughsManager.Current.GetDisplayedWalkthroughKey(WalkthroughsManager.Unlock), true));
            try
            {
                Debug("Get Device ID", "Copy ID");
                WaitFor(shown, "clipboard set: " + DeviceManager.DeviceId);

                Debug();
                Assert.Contains("[action sheet] DEBUG MENU - com.valrovan.shelf:  {Turn Authoring Mode " + (authoring ? "OFF" : "ON") + " | Switch to TEST catalog | Get Push Notifications Token | Get Device ID | Reset Walkthroughs | Request Review | Simulate WebView Crash | Cancel}", app.Screen.Skip(shown));
                Debug("Turn Authoring Mode " + (authoring ? "OFF" : "ON"));
                Assert.Equal(!authoring, App.AuthoringMode);
                Assert.Contains("Authoring Mode " + (authoring ? "OFF" : "ON"), app.OnMain(() => AppFixture.FindAll<Label>(AppFixture.Shown<ShelfAboutView>()).Select(label => label.Text)));

                Debug("Reset Walkthroughs");
                Assert.False(app.OnMain(() => WalkthroughsManager.Current.GetWalkthroughAlreadyDisplayed(WalkthroughsManager.Unlock)));
            }
            finally
            {
                if (App.AuthoringMode != authoring) app.OnMain(() => { App.AuthoringMode = authoring; });
                WalkthroughsManager.Unlock = null;
                app.OnMain(() => Navigation.PopAsync());
            }
        }

        [Fact]
        public void AboutDebugMenuSwitchesToTheTestCatalogOnlyWithItsPassword()
        {
            var shown = app.Screen.Length;
            try
            {
                Debug("Switch to TEST catalog", "1111");
                WaitFor(shown, "[alert] ERROR: WRONG PASSWORD {OK}");
                Assert.False(ShelfCmsBackend.Current.UseTestCatalog);

                Debug("Switch to TEST catalog", "2468");

                // The switch reloads the catalog and goes back to the root page.
                app.WaitUntil(() => Navigation.CurrentPage == UIManager.Current.RootPage && app.Screen.Skip(shown).Any(line => line.StartsWith("web view loads: file:")));
                Assert.True(ShelfCmsBackend.Current.UseTestCatalog);

                shown = app.Screen.Length;
                Debug("Switch to PRODUCTION catalog");
                app.WaitUntil(() => Navigation.CurrentPage == UIManager.Current.RootPage && app.Screen.Skip(shown).Any(line => line.StartsWith("web view loads: file:")));
                Assert.False(ShelfCmsBackend.Current.UseTestCatalog);
            }
            finally
            {
                ShelfCmsBackend.Current.UseTestCatalog = false;
                if (Navigation.CurrentPage != UIManager.Current.RootPage) app.OnMain(() => Navigation.PopToRootAsync());
            }
        }
    }
}
