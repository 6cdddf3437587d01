using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace ValroVan.Tests
{
    /// <summary>
    /// What the reader tests do as the user and as the reader pages' scripts (src/Droid/Assets) do.
    /// Each waits on the main thread, so none may be called from it.
    /// </summary>
    static class Reader
    {
        public static Page Front() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault();

        /// <summary>Opens an item by its action button on the shelf page and waits until its viewer is in front.</summary>
        public static T Open<T>(AppFixture app, string itemId) where T : Page
        {
            app.Install(itemId);
            app.Tap("ActionLinkClicked", itemId);
            app.WaitUntil(() => Front() is T);
            return app.OnMain(() => (T)Front());
        }

        /// <summary>The Android web view of the reader's hybrid view, once it has loaded its page.</summary>
        public static Android.Webkit.WebView WebView<TView>(AppFixture app) where TView : HybridWebView
        {
            Android.Webkit.WebView web = null;
            app.WaitUntil(() =>
            {
                var view = AppFixture.Shown<TView>();
                web = view == null ? null : (Platform.GetRenderer(view) as ViewRenderer<HybridWebView, Android.Webkit.WebView>)?.Control;
                return web?.StatusCode > 0;
            });
            return web;
        }

        /// <summary>A call that the page's script sends through the bridge.</summary>
        public static void Send(AppFixture app, Android.Webkit.WebView web, string method, params string[] parameters)
        {
            var call = JsonConvert.SerializeObject(new { method, @params = parameters, id = 0 });
            app.OnMain(() => web.InvokeJavascriptInterface("jsBridge", "invokeAction", call));
        }

        /// <summary>Waits for a script that the app asks the page to run after the first <paramref name="skip"/> ones.</summary>
        public static string Script(AppFixture app, Android.Webkit.WebView web, Func<string, bool> match, int skip = 0)
        {
            string found = null;
            app.WaitUntil(() => (found = web.EvaluatedJavascript.Skip(skip).LastOrDefault(match)) != null);
            return found;
        }

        public static int Scripts(AppFixture app, Android.Webkit.WebView web) => app.OnMain(() => web.EvaluatedJavascript.Count);

        /// <summary>A tap on a view: a button's click, else its tap recognizer.</summary>
        public static void Tap(AppFixture app, View view)
        {
            app.OnMain(() =>
            {
                if (view is ImageButton imageButton) imageButton.SendClicked();
                else if (view is Button button) button.SendClicked();
                else ((TapGestureRecognizer)view.GestureRecognizers.First(g => g is TapGestureRecognizer)).SendTapped(view);
            });
        }

        /// <summary>A named view of the first view of type T on the page in front, once shown.</summary>
        public static TChild Named<T, TChild>(AppFixture app, string name) where T : Element where TChild : Element
        {
            app.WaitUntil(() => AppFixture.Shown<T>()?.FindByName<TChild>(name) != null);
            return app.OnMain(() => AppFixture.Shown<T>().FindByName<TChild>(name));
        }

        /// <summary>A side panel of type T once it has slid in.</summary>
        public static T SidePanel<T>(AppFixture app) where T : View
        {
            app.WaitUntil(() => AppFixture.Shown<T>() is T panel && panel.IsVisible && panel.TranslationX == 0);
            return app.OnMain(() => AppFixture.Shown<T>());
        }

        public static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));

        /// <summary>Closes the popup showing a view of type T by its close button (the X).</summary>
        public static void ClosePopup<T>(AppFixture app) where T : Element
        {
            app.WaitUntil(() => AppFixture.Shown<T>() != null);
            Tap(app, app.OnMain(() => Descendants(AppFixture.Shown<T>()).OfType<ImageButton>().First(button => ((FileImageSource)button.Source).File == "xr_X.png")));
            app.WaitUntil(() => Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count == 0);
        }

        /// <summary>A tap on a row of a list of the reader's own (XReaderPageListView): its cell's tap recognizer.</summary>
        public static void TapRow(AppFixture app, ListView list, int row)
        {
            app.OnMain(() =>
            {
                var cell = (ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[row];
                ((TapGestureRecognizer)cell.View.GestureRecognizers[0]).SendTapped(cell.View);
            });
        }
    }

    [Collection("App")]
    public class XReaderTests
    {
        readonly AppFixture app;

        public XReaderTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Opens xpub-tour and plays its page's start: Inited with the view's size, then XPUB.Ready
        /// for the page the app asked it to load.
        /// </summary>
        internal static (XReaderPage page, Android.Webkit.WebView web) OpenTour(AppFixture app)
        {
            var page = Reader.Open<XReaderPage>(app, "xpub-tour");
            var web = Reader.WebView<XReaderWebView>(app);
            var view = app.OnMain(() => AppFixture.Shown<XReaderWebView>());
            Reader.Send(app, web, "Inited", app.OnMain(() => view.Width.ToString()), app.OnMain(() => view.Height.ToString()));
            Reader.Script(app, web, js => js.Contains("ValroVan.load("));
            app.WaitUntil(() => page.ViewModel.CurrentPage != null);
            Reader.Send(app, web, "XPUB.Ready", app.OnMain(() => page.ViewModel.CurrentPage.Url));
            return (page, web);
        }

        /// <summary>The page's menu, opened as a tap in the middle of the page does.</summary>
        internal static XReaderTopMenuView Menu(AppFixture app, Android.Webkit.WebView web)
        {
            if (app.OnMain(() => AppFixture.Shown<XReaderTopMenuView>()) == null)
                Reader.Send(app, web, "ToggleMenu");
            app.WaitUntil(() => AppFixture.Shown<XReaderTopMenuView>()?.FindByName<ImageButton>("CloseReaderBtn").IsVisible == true);
            return app.OnMain(() => AppFixture.Shown<XReaderTopMenuView>());
        }

        /// <summary>Closes the reader by the menu's close button; the page answers the backup of its data as its script does.</summary>
        internal static void CloseTour(AppFixture app, Android.Webkit.WebView web)
        {
            var menu = Menu(app, web);
            int skip = Reader.Scripts(app, web);
            Reader.Tap(app, menu.FindByName<ImageButton>("CloseReaderBtn"));
            Reader.Script(app, web, js => js.StartsWith("ValroVan.backupUserData("), skip);
            Reader.Send(app, web, "BackupUserData", "{}", "null", "null");
            app.WaitUntil(() => !(Reader.Front() is XReaderPage) && ViewerManager.CurrentViewer == null);
        }

        [Fact]
        public void ActionButtonOpensTheTourWhosePagesTurnAndWhoseLastPageComesBack()
        {
            var (page, web) = OpenTour(app);
            var vm = page.ViewModel;
            Assert.Equal(200, web.StatusCode);
            Assert.Equal(2, app.OnMain(() => vm.Document.Current.Pages.Count));
            Assert.Equal(2, app.OnMain(() => vm.Document.Current.Toc.Count));

            int other = 3 - app.OnMain(() => vm.CurrentPageNumber);
            Reader.Send(app, web, other == 2 ? "GoToPageAtRight" : "GoToPageAtLeft");
            var turn = Reader.Script(app, web, js => js.Contains($"/OEBPS/page{other}/index.xhtml'"));
            Assert.StartsWith(other == 2 ? "ValroVan.turnPagesRightAnimated(" : "ValroVan.turnPagesLeftAnimated(", turn);
            Assert.Equal(other, app.OnMain(() => vm.CurrentPageNumber));

            var readerUrl = web.Url;
            CloseTour(app, web);
            using (var http = new HttpClient())
                Assert.ThrowsAny<HttpRequestException>(() => http.GetAsync(readerUrl).GetAwaiter().GetResult());

            (page, web) = OpenTour(app);
            Assert.Equal(other, app.OnMain(() => page.ViewModel.CurrentPageNumber));
            Assert.Contains($"/OEBPS/page{other}/index.xhtml'", Reader.Script(app, web, js => js.StartsWith("ValroVan.load(")));
            CloseTour(app, web);
        }

        [Fact]
        public void BookWithNoRenditionInTheLanguageNorADefaultOneLoadsItsOwnAndNumbersPagesWithoutAPageList()
        {
            app.Install("xpub-tour");
            var copy = Path.Combine(Path.GetTempPath(), "xpub-" + Guid.NewGuid().ToString("N"));
            app.OnMain(() => FileManager.CopyDirectory(CatalogManager.LibraryCatalog.GetItemPayloadFolder("xpub-tour"), copy));
            var workspaces = Directory.GetFiles(copy, "workspaces-android-smartphone.xml", SearchOption.AllDirectories).Single();
            File.WriteAllText(workspaces, File.ReadAllText(workspaces).Replace(" default=\"true\"", ""));
            var toc = Directory.GetFiles(copy, "toc.xhtml", SearchOption.AllDirectories).Single();
            File.WriteAllText(toc, Regex.Replace(File.ReadAllText(toc), "<nav epub:type=\"page-list\">.*?</nav>", "", RegexOptions.Singleline));

            var rendition = app.OnMain(async () =>
            {
                var document = new XPUBDocument(copy, "http://127.0.0.1/");
                await document.LoadAsync();
                var best = document.GetBestRenditionMatching(768, 1024, "de");
                await best.LoadAsync();
                return best;
            });

            Assert.Equal("en", rendition.LanguageCode);
            Assert.Equal(new[] { "Welcome", "Turning pages" }, rendition.Pages.Select(p => p.ToString()));
        }

        [Fact]
        public void ReaderServerAnswersTheAppsWebViewOnlyExceptForMediaFiles()
        {
            var (page, web) = OpenTour(app);
            var pageUrl = app.OnMain(() => page.ViewModel.Document.Current.Pages[0].Url);
            var thumbnailUrl = app.OnMain(() => page.ViewModel.Document.Current.Pages[0].ThumbnailUrl);
            try
            {
                using var http = new HttpClient();
                HttpStatusCode Get(string url, string userAgent)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    if (userAgent != null) request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                    using var response = http.Send(request);
                    return response.StatusCode;
                }
                var appAgent = "Mozilla/5.0 (Linux; Android) " + XReaderWebServerModule.MandatoryUserAgent;

                Assert.Equal(HttpStatusCode.OK, Get(web.Url, appAgent));
                Assert.Equal(HttpStatusCode.OK, Get(pageUrl, appAgent));
                Assert.Equal(HttpStatusCode.Unauthorized, Get(web.Url, null));
                Assert.Equal(HttpStatusCode.Unauthorized, Get(pageUrl, "Mozilla/5.0 (Linux; Android)"));
                Assert.Equal(HttpStatusCode.OK, Get(thumbnailUrl, null));
                Assert.Equal(HttpStatusCode.NotFound, Get(pageUrl.Replace("index.xhtml", "missing.xhtml"), appAgent));
            }
            finally
            {
                CloseTour(app, web);
            }
        }

        [Fact]
        public void BookmarkToggledInTheMenuIsListedAndKeptForTheNextOpening()
        {
            var (page, web) = OpenTour(app);
            var vm = page.ViewModel;
            var current = app.OnMain(() => vm.CurrentPage);
            var bookmarkButton = Menu(app, web).FindByName<ImageButton>("BookmarkBtn");

            Reader.Tap(app, bookmarkButton);
            Assert.Equal(new[] { current }, app.OnMain(() => vm.CurrentBookmarks));
            app.WaitUntil(() => ((FileImageSource)bookmarkButton.Source).File == "xr_Bookmark_on.png");

            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<XReaderLeftMenuView>(app);
            Reader.Tap(app, app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTab").Children[2]));
            var bookmarks = panel.FindByName<XReaderPageListView>("BookmarksView");
            Assert.True(app.OnMain(() => bookmarks.IsVisible));
            Assert.Equal(new[] { current.PageId }, app.OnMain(() => bookmarks.PagesSource.Select(p => p.PageId)));
            CloseTour(app, web);

            (page, web) = OpenTour(app);
            vm = page.ViewModel;
            Assert.Equal(new[] { current.PageId }, app.OnMain(() => vm.CurrentBookmarks.Select(p => p.PageId)));
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("BookmarkBtn"));
            Assert.Empty(app.OnMain(() => vm.CurrentBookmarks));
            CloseTour(app, web);
        }

        [Fact]
        public void SearchListsThePagesHoldingTheTextAndHighlightsItOnEachPageLoaded()
        {
            var (page, web) = OpenTour(app);
            var vm = page.ViewModel;
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("SearchBtn"));
            var panel = Reader.SidePanel<XReaderRightMenuView>(app);
            var searchBar = panel.FindByName<SearchBar>("SearchBar");
            var results = panel.FindByName<XReaderPageListView>("SearchListView");

            app.OnMain(() => searchBar.Text = "BOOKMARK");
            Assert.Equal(new[] { 2 }, app.OnMain(() => results.PagesSource.Select(p => p.Number)));
            int skip = Reader.Scripts(app, web);
            app.OnMain(() => searchBar.OnSearchButtonPressed());
            Reader.Script(app, web, js => js.Contains("window.XPUB.find('BOOKMARK');"), skip);

            Reader.TapRow(app, results, 0);
            app.WaitUntil(() => vm.CurrentPageNumber == 2 && AppFixture.Shown<XReaderRightMenuView>() == null);
            var page2 = app.OnMain(() => vm.CurrentPage.Url);
            skip = Reader.Scripts(app, web);
            Reader.Send(app, web, "XPUB.Ready", page2);
            Reader.Script(app, web, js => js.StartsWith($"ValroVan.executeJavascript(\"{page2}\"") && js.Contains("window.XPUB.find(\"BOOKMARK\");"), skip);

            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("SearchBtn"));
            searchBar = Reader.SidePanel<XReaderRightMenuView>(app).FindByName<SearchBar>("SearchBar");
            app.OnMain(() => searchBar.Text = "l'eau");
            Assert.Empty(app.OnMain(() => vm.CurrentSearchResults));
            skip = Reader.Scripts(app, web);
            app.OnMain(() => searchBar.OnSearchButtonPressed());
            Reader.Script(app, web, js => js.Contains(@"window.XPUB.find('l\'eau');"), skip);
            app.OnMain(() => searchBar.Text = "");
            Reader.Script(app, web, js => js.Contains("window.XPUB.clearSearchResults();"), skip);
            CloseTour(app, web);
        }

        [Fact]
        public void ReadAloudPlaysThePageNarrationHighlightsEachBlockInTurnAndTurnsThePageWhenTheNarrationEnds()
        {
            var (page, web) = OpenTour(app);
            var vm = page.ViewModel;
            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("TocBtn"));
            var panel = Reader.SidePanel<XReaderLeftMenuView>(app);
            Reader.Tap(app, app.OnMain(() => panel.FindByName<SegmentedTabControl>("LeftPanelTab").Children[0]));
            Reader.TapRow(app, panel.FindByName<XReaderPageListView>("IndexView"), 0);
            app.WaitUntil(() => vm.CurrentPageNumber == 1 && AppFixture.Shown<XReaderLeftMenuView>() == null);
            var page1 = app.OnMain(() => vm.CurrentPage.Url);
            Assert.True(app.OnMain(() => vm.SoundtrackIsPlaying));

            Reader.Tap(app, Menu(app, web).FindByName<ImageButton>("AudioBtn"));
            var readAloud = Reader.Named<XReaderAudioSettingsView, Button>(app, "ReadAloudActionBtn");
            var soundtrack = Reader.Named<XReaderAudioSettingsView, Button>(app, "SoundtrackActionBtn");
            Assert.Equal(LocalizedStrings.StopSoundtrack, app.OnMain(() => soundtrack.Text));
            Reader.Tap(app, Reader.Named<XReaderAudioSettingsView, WelteLix.SwitchWithLabel>(app, "ReadAloudTurnPageAutomaticallySwitch"));
            int screen = app.Screen.Length;
            Reader.Tap(app, readAloud);
            app.WaitUntil(() => app.Screen.Skip(screen).Any(line => line.StartsWith("audio plays:") && line.EndsWith("/OEBPS/page1/narration.mp3")));
            Assert.Equal(LocalizedStrings.StopReadAloud, app.OnMain(() => readAloud.Text));
            Reader.Script(app, web, js => js == $"ValroVan.applyMediaOverlay(true, \"{page1}\", \"w1\"); ");
            Reader.Script(app, web, js => js == $"ValroVan.applyMediaOverlay(true, \"{page1}\", \"w2\"); ");
            app.WaitUntil(() => vm.CurrentPageNumber == 2);

            Reader.Tap(app, readAloud);
            Assert.Equal(LocalizedStrings.StartReadAloud, app.OnMain(() => readAloud.Text));
            Assert.False(app.OnMain(() => vm.MediaOverlayIsPlaying));
            Reader.Tap(app, soundtrack);
            Assert.Equal(LocalizedStrings.StartSoundtrack, app.OnMain(() => soundtrack.Text));
            Assert.False(app.OnMain(() => vm.SoundtrackIsPlaying));
            Reader.ClosePopup<XReaderAudioSettingsView>(app);
            Reader.Send(app, web, "GoToPageAtLeft");
            app.WaitUntil(() => vm.CurrentPageNumber == 1);
            CloseTour(app, web);
        }

        [Fact]
        public void MenuFollowsTheBookAndTheLanguageSettingsListItsOneLanguage()
        {
            var (page, web) = OpenTour(app);
            var menu = Menu(app, web);
            var shown = new[] { "CloseReaderBtn", "TocBtn", "AudioBtn", "SearchBtn", "BookmarkBtn", "LocalizationBtn", "AnnotationsBtn" }
                .Where(name => app.OnMain(() => menu.FindByName<ImageButton>(name).IsVisible));
            Assert.Equal(new[] { "CloseReaderBtn", "TocBtn", "AudioBtn", "SearchBtn", "BookmarkBtn" }, shown);
            app.WaitUntil(() => AppFixture.Shown<XReaderBottomMenuView>() != null);

            Reader.Send(app, web, "XPUB.OpenLocalizationsMenu", app.OnMain(() => page.ViewModel.CurrentPage.Url));
            var languages = Reader.Named<XReaderLanguageSettingsView, StackLayout>(app, "LanguagesListView");
            var english = app.OnMain(() => languages.Children.Cast<FlexLayout>().Select(row => ((Label)row.Children[1]).Text).ToList());
            Assert.Equal(new[] { "English" }, english);
            int skip = Reader.Scripts(app, web);
            Reader.Tap(app, app.OnMain(() => (View)languages.Children[0]));
            Reader.Script(app, web, js => js == "ValroVan.adjustInterface();", skip);
            Assert.Equal("en", app.OnMain(() => ViewerManager.GetViewerPreference("xpub-tour", "userPreferredLanguageCode")));
            Reader.ClosePopup<XReaderLanguageSettingsView>(app);
            CloseTour(app, web);
        }
    }
}
