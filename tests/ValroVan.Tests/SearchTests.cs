using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class SearchTests
    {
        readonly AppFixture app;

        public SearchTests(AppFixture app) => this.app = app;

        ShelfSearchPage page;

        /// <summary>Opens the search page with the shelf's search button.</summary>
        void Open()
        {
            var root = (ShelfPage)UIManager.Current.RootPage;
            app.Tap("WindowLoad");
            app.OnMain(() => ((IMenuItemController)root.ToolbarItems.First(item => AutomationProperties.GetName(item) == LocalizedStrings.Search)).Activate());
            app.WaitUntil(() => UIManager.Current.NavigationPage.CurrentPage is ShelfSearchPage);
            page = app.OnMain(() => (ShelfSearchPage)UIManager.Current.NavigationPage.CurrentPage);
            app.WaitUntil(() => AppFixture.WebView(page)?.Data != null);
        }

        void Close() => app.OnMain(() => UIManager.Current.NavigationPage.PopAsync());

        /// <summary>Does something on the search page and returns the ids of the items its results show.</summary>
        string[] Results(Action action)
        {
            var web = app.OnMain(() => AppFixture.WebView(page));
            var shown = app.OnMain(() => web.Data);
            app.OnMain(action);
            app.WaitUntil(() => !ReferenceEquals(web.Data, shown));
            var html = app.OnMain(() => web.Data);
            if (html.Contains(LocalizedStrings.SearchNoResults)) return new string[0];
            return Regex.Matches(html, "data-ItemId=\"([^\"]+)\"").Select(match => match.Groups[1].Value).Distinct().OrderBy(id => id).ToArray();
        }

        void Search(string text)
        {
            var bar = AppFixture.FindAll<SearchBar>(page).Single();
            bar.Text = text;
            ((ISearchBarController)bar).OnSearchButtonPressed();
        }

        void Pick(string picker, string value)
        {
            var found = AppFixture.FindAll<Picker>(page).Single(p => p.Title == picker);
            found.SelectedItem = found.ItemsSource.Cast<CatalogItemMetadataValue>().Single(v => v.ToString() == value);
        }

        void Source(string tab) => AppFixture.TapView(AppFixture.FindAll<Label>(page).Single(label => label.Text == tab));

        [Fact]
        public void TextSearchListsTheCatalogItemsWhoseTitleAuthorOrTagsMatch()
        {
            Open();
            try
            {
                Assert.Equal(new[] { "pdf-guide", "pdf-premium" }, Results(() => Search("guide")));
                Assert.Equal(new[] { "audio-songs" }, Results(() => Search("QUIET")));
                Assert.Equal(new[] { "xpub-tour" }, Results(() => Search("sample")));
                Assert.Empty(Results(() => Search("nothing like this")));
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void PickersListEachValueOnceAndNarrowTheResultsTogetherWithTheText()
        {
            Open();
            try
            {
                var genres = app.OnMain(() => AppFixture.FindAll<Picker>(page).Single(p => p.Title == "Genre").ItemsSource.Cast<object>().Select(v => v.ToString()).ToArray());
                Assert.Equal(new[] { "Guide", "Fiction", "Music" }, genres);

                Assert.Equal(new[] { "pdf-guide", "pdf-premium", "xpub-tour" }, Results(() => Pick("Genre", "Guide")));
                Assert.Equal(new[] { "pdf-premium" }, Results(() => Pick("Level", "Advanced")));
                Assert.Empty(Results(() => Search("quick")));
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void DeviceAndCloudTabsSearchOnlyTheLibraryAndTheAuthorizedItems()
        {
            app.Install("pdf-guide");
            Open();
            try
            {
                Assert.Equal(new[] { "pdf-guide", "pdf-premium" }, Results(() => Search("guide")));

                var onDevice = Results(() => Source("Device"));
                var inCloud = Results(() => Source("Cloud"));

                var guides = new[] { "pdf-guide", "pdf-premium" };
                Assert.Equal(guides.Where(id => app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(id))), onDevice);
                Assert.Contains("pdf-guide", onDevice);
                Assert.Equal(guides.Where(id => app.OnMain(() => CatalogManager.GetRestorableItemsIds()).Contains(id)), inCloud);
                Assert.DoesNotContain("pdf-guide", inCloud);
            }
            finally
            {
                Close();
            }
        }
    }
}
