using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class LanguageTests
    {
        readonly AppFixture app;

        public LanguageTests(AppFixture app) => this.app = app;

        static ShelfPage Root => (ShelfPage)UIManager.Current.RootPage;

        /// <summary>Picks a language in the menu and waits until the root page shows it.</summary>
        void Pick(string language, string code)
        {
            var shown = app.Screen.Length;
            app.TapMenuItem(language);
            app.WaitUntil(() => App.CurrentLocalization == code && app.Screen.Skip(shown).Any(line => line.StartsWith("web view loads: file:")));
        }

        [Fact]
        public void MenuListsTheCatalogLanguagesAndItalianTranslatesTheInterfaceAndTheCatalog()
        {
            try
            {
                Pick("Italian", "it");

                var html = app.OnMain(() => AppFixture.ShelfWebView().Data);
                Assert.Contains("<html lang=\"it\" dir=\"ltr\">", html);
                Assert.Contains("Novit&#224;", html);
                Assert.Equal("Inizio", app.OnMain(() => Root.Title));
                app.TapMenuItem("Libreria");
                app.WaitUntil(() => UIManager.Current.NavigationPage.CurrentPage is ShelfLibraryContainerPage);
                app.OnMain(() => UIManager.Current.NavigationPage.PopAsync());

                var languages = app.OnMain(() => AppFixture.FindAll<ShelfMenuView.ShelfMenuItem>(Root).Where(item => item.Tag == "locBtn").Select(item => item.Title.Text).ToArray());
                Assert.Equal(new[] { "English", "Italian", "عربى" }, languages);
            }
            finally
            {
                Pick("English", "en");
            }
            Assert.Contains("New releases", app.OnMain(() => AppFixture.ShelfWebView().Data));
        }

        [Fact]
        public void ArabicTurnsTheLayoutRightToLeftAndFallsBackForUntranslatedTexts()
        {
            try
            {
                Pick("عربى", "ar");

                var html = app.OnMain(() => AppFixture.ShelfWebView().Data);
                Assert.Equal(FlowDirection.RightToLeft, app.OnMain(() => Root.FlowDirection));
                Assert.Contains("<html lang=\"ar\" dir=\"rtl\">", html);
                Assert.Contains("شيء للقراءة والاستماع", html);
                Assert.Contains("New releases", html);
                Assert.Equal("Library", LocalizedStrings.Library);
            }
            finally
            {
                Pick("English", "en");
            }
            Assert.Equal(FlowDirection.LeftToRight, app.OnMain(() => Root.FlowDirection));
        }
    }
}
