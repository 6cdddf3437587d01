using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    /// <summary>The controls the readers' panels are made of, as the XPUB reader shows them.</summary>
    [Collection("App")]
    public class ReaderControlsTests
    {
        readonly AppFixture app;

        public ReaderControlsTests(AppFixture app) => this.app = app;

        [Fact]
        public void ContentsPanelSegmentsShowOneListEachAndTheLastChosenComesBack()
        {
            var (page, web) = XReaderTests.OpenTour(app);
            Reader.Tap(app, XReaderTests.Menu(app, web).FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<XReaderLeftMenuView>(app);
            var tabs = panel.FindByName<SegmentedTabControl>("LeftPanelTab");
            Assert.True(app.OnMain(() => tabs.IsVisible));
            Assert.False(app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTabNoIndex").IsVisible));
            string[] Visible() => app.OnMain(() => new[] { "IndexView", "PagesView", "BookmarksView" }.Where(name => panel.FindByName<View>(name).IsVisible).ToArray());

            app.OnMain(() => tabs.UpdateSelectedItem(2));
            Assert.Equal(new[] { "BookmarksView" }, Visible());
            Assert.Equal(new[] { Color.White, Color.White, tabs.TintColor }, app.OnMain(() => tabs.Children.Select(segment => segment.BackgroundColor)));
            Assert.Equal(tabs.SelectedSegmentTextColor, app.OnMain(() => ((Label)tabs.Children[2]).TextColor));

            Reader.Tap(app, app.OnMain(() => tabs.Children[1]));
            Assert.Equal(1, app.OnMain(() => tabs.SelectedSegment));
            Assert.Equal(new[] { "PagesView" }, Visible());

            Reader.Tap(app, page.FindByName<BoxView>("DismisserView"));
            app.WaitUntil(() => AppFixture.Shown<XReaderLeftMenuView>() == null);
            Reader.Tap(app, XReaderTests.Menu(app, web).FindByName<ImageButton>("TocBtn"));
            panel = Reader.SidePanel<XReaderLeftMenuView>(app);
            Assert.Equal(new[] { "PagesView" }, Visible());
            tabs = panel.FindByName<SegmentedTabControl>("LeftPanelTab");
            Assert.Equal(1, app.OnMain(() => tabs.SelectedSegment));
            XReaderTests.CloseTour(app, web);
        }

        [Fact]
        public void PageListsPickTheirCellsByRotationAndDeleteCommand()
        {
            var (page, web) = XReaderTests.OpenTour(app);
            var menu = XReaderTests.Menu(app, web);
            var strip = Reader.Named<XReaderBottomMenuView, XReaderPageListView>(app, "BottomPagesListView");
            app.WaitUntil(() => strip.Rotation != 0);
            Assert.Equal(-90, app.OnMain(() => strip.Rotation));
            Assert.IsType<XReaderPageListViewCellHorizontal>(app.OnMain(() => strip.ItemTemplate.CreateContent()));

            Reader.Tap(app, menu.FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<XReaderLeftMenuView>(app);
            var contents = panel.FindByName<XReaderPageListView>("IndexView");
            var bookmarks = panel.FindByName<XReaderPageListView>("BookmarksView");
            Assert.IsType<XReaderPageListViewCell>(app.OnMain(() => contents.ItemTemplate.CreateContent()));
            Assert.IsType<XReaderPageListViewCellDeletable>(app.OnMain(() => bookmarks.ItemTemplate.CreateContent()));
            XReaderTests.CloseTour(app, web);
        }

        [Fact]
        public void AudioSettingsHeadersAreUpperCasedAndItsSlidersThemed()
        {
            var (page, web) = XReaderTests.OpenTour(app);
            Reader.Tap(app, XReaderTests.Menu(app, web).FindByName<ImageButton>("AudioBtn"));
            app.WaitUntil(() => AppFixture.Shown<XReaderAudioSettingsView>() != null);
            var texts = app.OnMain(() => Reader.Descendants(AppFixture.Shown<XReaderAudioSettingsView>()).OfType<Label>().Select(label => label.Text).ToList());
            Assert.Contains(LocalizedStrings.ReadAloud.ToUpper(), texts);
            Assert.Contains(LocalizedStrings.Soundtrack.ToUpper(), texts);
            var slider = Reader.Named<XReaderAudioSettingsView, Slider>(app, "ReadAloudVolumeSlider");
            Assert.IsType<Droid.ThemedSliderEffect>(app.OnMain(() => slider.Effects.Single()));
            var themed = app.OnMain(() => ThemeManager.DefaultTheme.GetColor("navigationbar.text.color"));
            Assert.NotEqual(Color.Default, themed);
            Assert.Equal(themed, app.OnMain(() => slider.MinimumTrackColor));
            Reader.ClosePopup<XReaderAudioSettingsView>(app);
            XReaderTests.CloseTour(app, web);
        }
    }
}
