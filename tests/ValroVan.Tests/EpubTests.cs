using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    /// <summary>
    /// The EPUB reader on epub-sample, the free copy of epub-stories' two chapters: epub-stories stays
    /// locked, as the licence check (ProductAuth) refuses every authorization with the placeholder key.
    /// </summary>
    [Collection("App")]
    public class EpubTests
    {
        readonly AppFixture app;

        public EpubTests(AppFixture app) => this.app = app;

        /// <summary>The table of contents the page makes from the package's spine.</summary>
        const string Toc = "[{\"id\":\"chapter1\",\"href\":\"chapter1.xhtml\",\"label\":\"chapter1.xhtml\"},{\"id\":\"chapter2\",\"href\":\"chapter2.xhtml\",\"label\":\"chapter2.xhtml\"}]";

        /// <summary>Opens epub-sample and plays its page's start: Inited, then EPUB.Ready once asked to load the package.</summary>
        static (EpubJsViewerPage page, Android.Webkit.WebView web) OpenSample(AppFixture app)
        {
            var page = Reader.Open<EpubJsViewerPage>(app, "epub-sample");
            var web = Reader.WebView<EpubJsWebView>(app);
            var view = app.OnMain(() => AppFixture.Shown<EpubJsWebView>());
            Reader.Send(app, web, "Inited", app.OnMain(() => view.Width.ToString()), app.OnMain(() => view.Height.ToString()));
            Reader.Script(app, web, js => js.StartsWith("ValroVan.load("));
            int skip = Reader.Scripts(app, web);
            Reader.Send(app, web, "EPUB.Ready", Toc, "{\"metadata\":{\"title\":\"Short Stories\"},\"navPath\":null}", "[]");
            Show(app, web, skip);
            app.WaitUntil(() => page.ViewModel.CurrentLocation != null);
            return (page, web);
        }

        /// <summary>
        /// The page's answer to the app's next setCurrentLocation: it shows the section of the
        /// location's cfi or href, else of its percentage, else the first, and reports where it is.
        /// </summary>
        static int Show(AppFixture app, Android.Webkit.WebView web, int skip)
        {
            var script = Reader.Script(app, web, js => js.StartsWith("ValroVan.setCurrentLocation("), skip);
            var location = JToken.Parse(script.Substring("ValroVan.setCurrentLocation(".Length).TrimEnd(';', ')')) as JObject;
            var href = (string)location?["cfi"] ?? (string)location?["href"];
            int chapter = location == null ? 1 : href != null ? (href.StartsWith("chapter2") ? 2 : 1) : (int)((double)location["percentage"] * 2) + 1;
            Reader.Send(app, web, "EPUB.Navigating");
            Report(app, web, chapter);
            return chapter;
        }

        /// <summary>What the page reports once it shows a chapter.</summary>
        static void Report(AppFixture app, Android.Webkit.WebView web, int chapter) =>
            Reader.Send(app, web, "EPUB.LocationChanged", $"{{\"cfi\":\"chapter{chapter}.xhtml\",\"percentage\":{(chapter == 2 ? "0.5" : "0")},\"href\":\"chapter{chapter}.xhtml\",\"label\":\"chapter{chapter}.xhtml\"}}");

        static int Chapter(AppFixture app, EpubJsViewerPage page) => app.OnMain(() => page.ViewModel.CurrentLocation.Href) == "chapter2.xhtml" ? 2 : 1;

        static EpubJsTopMenuView Menu(AppFixture app, Android.Webkit.WebView web)
        {
            if (app.OnMain(() => AppFixture.Shown<EpubJsTopMenuView>()) == null)
                Reader.Send(app, web, "ToggleMenu");
            app.WaitUntil(() => AppFixture.Shown<EpubJsTopMenuView>() != null && AppFixture.Shown<EpubJsBottomMenuView>()?.BindingContext != null);
            return app.OnMain(() => AppFixture.Shown<EpubJsTopMenuView>());
        }

        static void Close(AppFixture app, Android.Webkit.WebView web)
        {
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("CloseReaderBtn"));
            app.WaitUntil(() => !(Reader.Front() is EpubJsViewerPage) && ViewerManager.CurrentViewer == null);
        }

        static void TapRow(AppFixture app, ListView list, int row) =>
            app.OnMain(() => list.NotifyRowTapped(row, ((ITemplatedItemsView<Cell>)list).TemplatedItems[row]));

        [Fact]
        public void ActionButtonOpensTheBookWhoseContentsMoveTheReaderAndWhoseLocationComesBack()
        {
            var (page, web) = OpenSample(app);
            var vm = page.ViewModel;
            Assert.Matches(@"^ValroVan\.load\(.*, ""http://127\.0\.0\.1:\d+/epub-sample/Payload-\d+/OEBPS/content\.opf"", 640, 400\);$", Reader.Script(app, web, js => js.StartsWith("ValroVan.load(")));
            Assert.Equal(new[] { "chapter1.xhtml", "chapter2.xhtml" }, app.OnMain(() => vm.Toc.Select(entry => entry.Href)));

            int other = 3 - Chapter(app, page);
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<EpubJsLeftMenuView>(app);
            Reader.Tap(app, app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTab").Children[0]));
            int skip = Reader.Scripts(app, web);
            TapRow(app, panel.FindByName<ListView>("IndexView"), other - 1);
            Assert.Equal(other, Show(app, web, skip));
            app.WaitUntil(() => vm.CurrentLocation.Href == $"chapter{other}.xhtml" && AppFixture.Shown<EpubJsTopMenuView>() == null);
            Close(app, web);

            (page, web) = OpenSample(app);
            Assert.Contains($"\"cfi\":\"chapter{other}.xhtml\"", Reader.Script(app, web, js => js.StartsWith("ValroVan.setCurrentLocation(")));
            Assert.Equal($"chapter{other}.xhtml", app.OnMain(() => page.ViewModel.CurrentLocation.Href));
            Close(app, web);
        }

        [Fact]
        public void LocationSliderFollowsTheReaderAndMovesIt()
        {
            var (page, web) = OpenSample(app);
            Menu(app, web);
            var bottom = app.OnMain(() => AppFixture.Shown<EpubJsBottomMenuView>());
            var slider = bottom.FindByName<Slider>("LocationSlider");
            var label = bottom.FindByName<Label>("LocationLabel");
            int chapter = Chapter(app, page), other = 3 - chapter;

            int skip = Reader.Scripts(app, web);
            Report(app, web, other);
            app.WaitUntil(() => slider.Value == (other - 1) * 0.5);
            Assert.Equal(other == 2 ? "50%" : "0%", app.OnMain(() => label.Text));
            System.Threading.Thread.Sleep(400);
            Assert.DoesNotContain(app.OnMain(() => web.EvaluatedJavascript.Skip(skip).ToList()), js => js.StartsWith("ValroVan.setCurrentLocation("));

            app.OnMain(() => slider.Value = (chapter - 1) * 0.5);
            Assert.Equal(chapter, Show(app, web, skip));
            Assert.Contains($"\"percentage\":{(chapter == 2 ? "0.5" : "0.0")}", Reader.Script(app, web, js => js.StartsWith("ValroVan.setCurrentLocation("), skip));
            app.WaitUntil(() => page.ViewModel.CurrentLocation.Href == $"chapter{chapter}.xhtml" && !page.ViewModel.IsLoadingIndicatorVisible);
            Close(app, web);
        }

        [Fact]
        public void BookmarkIsNamedAtThePromptListedAndKeptForTheNextOpening()
        {
            var (page, web) = OpenSample(app);
            var vm = page.ViewModel;
            var bookmarkButton = Menu(app, web).FindByName<ImageButton>("BookmarkBtn");
            int screen = app.Screen.Length;
            Reader.Tap(app, bookmarkButton);
            app.WaitUntil(() => app.Screen.Skip(screen).Contains("[prompt] answer: (cancel)"));
            Assert.Empty(app.OnMain(() => vm.Bookmarks));

            StandIn.Host.QueueAnswer("The keeper's night");
            Reader.Tap(app, bookmarkButton);
            app.WaitUntil(() => vm.Bookmarks.Count == 1);
            Assert.Equal("The keeper's night", app.OnMain(() => vm.Bookmarks[0].Label));
            app.WaitUntil(() => ((FileImageSource)bookmarkButton.Source).File == "xr_Bookmark_on.png");

            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<EpubJsLeftMenuView>(app);
            Reader.Tap(app, app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTab").Children[1]));
            var list = panel.FindByName<ListView>("BookmarksView");
            Assert.True(app.OnMain(() => list.IsVisible));
            Assert.Equal(new[] { "The keeper's night" }, app.OnMain(() => list.ItemsSource.Cast<EpubJsLocation>().Select(b => b.Label)));
            Close(app, web);

            (page, web) = OpenSample(app);
            vm = page.ViewModel;
            Assert.Equal(new[] { "The keeper's night" }, app.OnMain(() => vm.Bookmarks.Select(b => b.Label)));
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("TocBtn"));
            panel = Reader.SidePanel<EpubJsLeftMenuView>(app);
            Reader.Tap(app, app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTab").Children[1]));
            list = panel.FindByName<ListView>("BookmarksView");
            app.OnMain(() =>
            {
                var cell = ((ITemplatedItemsView<Cell>)list).TemplatedItems[0];
                ((IMenuItemController)cell.ContextActions.Single(action => action.Text == LocalizedStrings.Delete)).Activate();
            });
            app.WaitUntil(() => vm.Bookmarks.Count == 0);
            Assert.Equal("[]", app.OnMain(() => ViewerManager.GetViewerPreference("epub-sample", "Bookmarks")));
            Close(app, web);
        }

        [Fact]
        public void SearchAsksThePageFromThreeLettersAndItsResultsMoveTheReader()
        {
            var (page, web) = OpenSample(app);
            var vm = page.ViewModel;
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("SearchBtn"));
            var panel = Reader.SidePanel<EpubJsRightMenuView>(app);
            var searchBar = panel.FindByName<SearchBar>("SearchBar");
            var results = panel.FindByName<ListView>("SearchListView");

            int skip = Reader.Scripts(app, web);
            app.OnMain(() => searchBar.Text = "ha");
            app.OnMain(() => searchBar.Text = "harbour");
            var search = Reader.Script(app, web, js => js.StartsWith("ValroVan.search("), skip);
            Assert.StartsWith("ValroVan.search(\"harbour\").then(", search);
            Assert.Single(app.OnMain(() => web.EvaluatedJavascript.Skip(skip).Where(js => js.StartsWith("ValroVan.search("))));
            Reader.Send(app, web, "EPUB.SearchResultsChanged", "[{\"cfi\":\"chapter2.xhtml\",\"excerpt\":\"The Harbour\"}]");
            app.WaitUntil(() => results.ItemsSource != null && results.ItemsSource.Cast<object>().Any());
            Assert.Equal(new[] { "The Harbour" }, app.OnMain(() => results.ItemsSource.Cast<EpubJsSearchResult>().Select(r => r.Excerpt)));

            skip = Reader.Scripts(app, web);
            TapRow(app, results, 0);
            Assert.Equal(2, Show(app, web, skip));
            app.WaitUntil(() => vm.CurrentLocation.Href == "chapter2.xhtml" && AppFixture.Shown<EpubJsTopMenuView>() == null);

            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("SearchBtn"));
            searchBar = Reader.SidePanel<EpubJsRightMenuView>(app).FindByName<SearchBar>("SearchBar");
            Assert.Equal("harbour", app.OnMain(() => searchBar.Text));
            app.OnMain(() => searchBar.Text = "");
            Reader.Script(app, web, js => js == "ValroVan.clearSearchResults();", skip);
            Assert.Empty(app.OnMain(() => vm.CurrentSearchResults));
            Close(app, web);
        }

        [Fact]
        public void FontSizeAndThemeChosenInTheSettingsReachThePageAndAreKept()
        {
            var (page, web) = OpenSample(app);
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("MoreBtn"));
            RadioButton[] Options(string group)
            {
                app.WaitUntil(() => AppFixture.Shown<EpubJsSettingsView>() != null);
                return app.OnMain(() => Reader.Descendants(AppFixture.Shown<EpubJsSettingsView>()).OfType<StackLayout>()
                    .Single(stack => RadioButtonGroup.GetGroupName(stack) == group).Children.Cast<RadioButton>().ToArray());
            }
            string Checked(string group)
            {
                var options = Options(group);
                return app.OnMain(() => (string)options.Single(option => option.IsChecked).Value);
            }
            void Check(string group, string value, string script)
            {
                int skip = Reader.Scripts(app, web);
                var options = Options(group);
                app.OnMain(() => options.Single(option => (string)option.Value == value).IsChecked = true);
                Reader.Script(app, web, js => js == script, skip);
            }
            Assert.Equal("100%", Checked("readerFontSizeGroup"));
            Assert.Equal("light", Checked("readerThemeGroup"));

            Check("readerFontSizeGroup", "150%", "ValroVan.setFontSize(\"150%\");");
            Assert.Equal("150%", app.OnMain(() => page.ViewModel.ReaderFontSize));
            Report(app, web, Chapter(app, page));
            app.WaitUntil(() => !page.ViewModel.IsLoadingIndicatorVisible);
            Check("readerThemeGroup", "dark", "ValroVan.setTheme(\"dark\");");
            Reader.ClosePopup<EpubJsSettingsView>(app);
            Close(app, web);

            (page, web) = OpenSample(app);
            Assert.StartsWith("ValroVan.load({\"fontSize\":\"150%\",\"theme\":\"dark\"", Reader.Script(app, web, js => js.StartsWith("ValroVan.load(")));
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("MoreBtn"));
            Assert.Equal("150%", Checked("readerFontSizeGroup"));
            Assert.Equal("dark", Checked("readerThemeGroup"));
            Check("readerFontSizeGroup", "100%", "ValroVan.setFontSize(\"100%\");");
            Report(app, web, Chapter(app, page));
            app.WaitUntil(() => !page.ViewModel.IsLoadingIndicatorVisible);
            Check("readerThemeGroup", "light", "ValroVan.setTheme(\"light\");");
            Reader.ClosePopup<EpubJsSettingsView>(app);
            Close(app, web);
        }
    }
}
