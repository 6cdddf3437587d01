/*
 * Backs an EPUB reader page whose rendering happens in a JavaScript engine; the view model never
 * touches that page directly. It sends scripts outward by raising ShouldExecuteJavascriptOnPage
 * with text built from Json.NET-serialized values, and it takes replies inward through
 * HandleJavascriptMessageCommand, which dispatches JsonRpcCall messages by method name.
 * LoadDocument must run before LoadEpubCommand, because LoadEpub reads the item id, payload path
 * and URL, and the catalog item that LoadDocument sets. The "EPUB.Ready" reply fills the table of
 * contents, caches locations, restores the position and loads bookmarks. The first
 * "EPUB.LocationChanged" marks the reader as loaded, and after that theme and font-size changes
 * are pushed to the script and saved per item through ViewerManager preferences.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace ValroVan
{
    /// <summary>
    /// Dispose removes the App.Resumed and App.Backgrounded handlers that the constructor attaches,
    /// so an instance that is never disposed keeps receiving those app events.
    /// </summary>
    public class EpubJsViewerPageViewModel : INotifyPropertyChanged, IDisposable
    {
        private string ViewerIdentifier { get => "EpubJsViewer"; }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ReaderShouldClose;
        /// <summary>
        /// Carries a target page URL and a script; every call in this class passes "*" as the URL,
        /// and a subscriber is expected to run the script.
        /// </summary>
        public event EventHandler<(string PageUrl, string Js)> ShouldExecuteJavascriptOnPage;
        /// <summary>
        /// Raised with false after GoToPage and after every reported location change.
        /// </summary>
        public event EventHandler<bool> NavigationChanged;

        public event EventHandler DisplayMainMenu;
        public event EventHandler HideMainMenu;

        public event EventHandler DisplayToc;
        public event EventHandler DisplaySearch;
        public event EventHandler DisplaySettings;
        public event EventHandler DisplaySearchResultsOnPage;
        public event EventHandler ClearSearchResultsOnPage;
        #region Document Identification and Location within the View
        /// <summary>
        /// Folder of the unpacked EPUB; LoadEpub reads META-INF/container.xml relative to it
        /// through FileManager.
        /// </summary>
        public string EpubPayloadPath
        {
            get => _epubPayloadPath;
            private set
            {
                if (string.Equals(_epubPayloadPath, value, StringComparison.Ordinal)) return;
                _epubPayloadPath = value;
            }
        }
        /// <summary>
        /// Base URL that LoadEpub combines with the OPF path before passing it to the script, as
        /// opposed to EpubPayloadPath, which is used for file reads.
        /// </summary>
        public string EpubPayloadUrl
        {
            get => _epubPayloadUrl;
            private set
            {
                if (string.Equals(_epubPayloadUrl, value, StringComparison.Ordinal)) return;
                _epubPayloadUrl = value;
            }
        }
        /// <summary>
        /// The constructor assigns a fresh GUID string, so each view model instance starts with its
        /// own value.
        /// </summary>
        public string SessionToken
        {
            get => _sessionToken;
            set
            {
                {
                    if (string.Equals(_sessionToken, value, StringComparison.Ordinal)) return;
                    _sessionToken = value;
                }
            }
        }

        public string ItemId
        {
            get => _itemId;
            private set
            {
                if (string.Equals(_itemId, value, StringComparison.Ordinal)) return;
                _itemId = value;
            }
        }
        public CatalogItem Item
        {
            get => _item;
            private set
            {
                if (object.Equals(_item, value)) return;
                _item = value;
            }
        }
        /// <summary>
        /// Clamps to a minimum of 1, so 0 or -5 becomes 1, and raises PropertyChanged only when the
        /// stored value actually changes.
        /// </summary>
        public int CurrentPageNumber {
            get => _currentPageNumber;
            set {
                try {
                    value = Math.Max(value, 1);
                } catch (Exception) {
                    value = 1;
                }

                if (_currentPageNumber != value) {
                    _currentPageNumber = value;
                } else {
                    return;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentPageNumber)));
            }
        }
        /// <summary>
        /// Search runs asynchronously in script: the setter only sends ValroVan.search, and the
        /// results come back later as "EPUB.SearchResultsChanged". A null, whitespace or short
        /// pattern such as "ab" clears the results at once without scripting, while "abc" sends a
        /// search; serializing the pattern turns it into an escaped JavaScript string literal.
        /// </summary>
        public string CurrentSearchPattern
        {
            get => _currentSearchPattern;
            set
            {
                if (string.Equals(_currentSearchPattern, value, StringComparison.Ordinal)) return;
                _currentSearchPattern = value;

                if (string.IsNullOrWhiteSpace(value) || value.Length < 3) {
                    CurrentSearchResults = new List<EpubJsSearchResult>();
                } else {
                    var searchScript = $"ValroVan.search({JsonConvert.SerializeObject(value)}).then(function (rslt) {{ ValroVan.callAppMethod('EPUB.SearchResultsChanged', JSON.stringify(rslt)); }});";
                    ExecuteJavascript("*", searchScript);
                }
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the same list is assigned, so
        /// bound views refresh.
        /// </summary>
        public List<EpubJsSearchResult> CurrentSearchResults
        {
            get => _currentSearchResults;
            private set {
                _currentSearchResults = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentSearchResults)));
            }
        }
        /// <summary>
        /// Replaced on each "EPUB.LocationChanged" message with the deserialized location.
        /// </summary>
        public EpubJsLocation CurrentLocation
        {
            get => _currentLocation;
            private set
            {
                if (object.Equals(_currentLocation, value)) return;
                _currentLocation = value;
            }
        }
        /// <summary>
        /// The equality check compares list references, so only assigning a different list instance
        /// replaces it.
        /// </summary>
        public List<EpubJsTocEntry> Toc {
            get => _toc;
            private set {
                if (object.Equals(Toc, value)) return;
                _toc = value;
            }
        }
        /// <summary>
        /// Kept ordered by Percentage: both SetBookmark and the "EPUB.Ready" handling assign a
        /// freshly sorted list.
        /// </summary>
        public List<EpubJsLocation> Bookmarks {
            get => _bookmarks;
            private set {
                if (object.Equals(Bookmarks, value)) return;
                _bookmarks = value;
            }
        }
        /// <summary>
        /// Set true when navigation starts and cleared only in the "EPUB.LocationChanged" handling;
        /// ReaderFontSize polls it to know when the reflow has finished.
        /// </summary>
        public bool IsLoadingIndicatorVisible
        {
            get => _isLoadingIndicatorVisible;
            private set
            {
                if (_isLoadingIndicatorVisible == value) return;
                _isLoadingIndicatorVisible = value;
            }
        }
        public double LoadingIndicatorOpacity
        {
            get => _loadingIndicatorOpacity;
            private set
            {
                if (_loadingIndicatorOpacity == value) return;
                _loadingIndicatorOpacity = value;
            }
        }
        public Color AccentColor
        {
            get => _accentColor;
            private set
            {
                if (_accentColor == value) return;
                _accentColor = value;
            }
        }
        /// <summary>
        /// Holds a string such as "100%". Before the reader is loaded the setter only stores the
        /// value and notifies, because LoadEpub passes the font size inside the load options
        /// instead.
        /// </summary>
        public string ReaderFontSize {
            get => _readerFontSize;
            set {
                if (value == _readerFontSize) return;

                _readerFontSize = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReaderFontSize)));
                if (ReaderLoaded) {
                    // After the reader is loaded the work moves to the main thread: it shows a
                    // blocking loading dialog, sends setFontSize, saves the preference, then polls
                    // every 100 ms until a location change clears IsLoadingIndicatorVisible.
                    Device.BeginInvokeOnMainThread(async () => {
                        // The dialog returned by Loading is disposed when the using block ends,
                        // which is after the poll loop exits, so it stays on screen throughout the
                        // reflow.
                        using (UserDialogs.Instance.Loading("", null, null, true, default)) {
                            IsLoadingIndicatorVisible = true;
                            var setFontSizeScript = $"ValroVan.setFontSize({JsonConvert.SerializeObject(value)});";
                            ExecuteJavascript("*", setFontSizeScript);

                            ViewerManager.SetViewerPreference(ItemId, "fontSize", value);
                            while (IsLoadingIndicatorVisible) await Task.Delay(100);
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Follows the same rule as ReaderFontSize: script and preference are updated only once the
        /// reader is loaded. No dialog is shown, and PropertyChanged fires whether or not the
        /// reader is loaded.
        /// </summary>
        public string ReaderTheme {
            get => _readerTheme;
            set {
                if (value == _readerTheme) return;

                _readerTheme = value;
                if (ReaderLoaded) {
                    var setThemeScript = $"ValroVan.setTheme({JsonConvert.SerializeObject(value)});";
                    ExecuteJavascript("*", setThemeScript);

                    ViewerManager.SetViewerPreference(ItemId, "theme", value);
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReaderTheme)));
            }
        }
        private ThemeManager Theme => ThemeManager.DefaultTheme;
        /// <summary>
        /// False until the first "EPUB.LocationChanged"; it gates pushing font and theme changes to
        /// the script and persisting the location.
        /// </summary>
        bool ReaderLoaded
        {
            get => _readerLoaded;
            set {
                if (_readerLoaded == value) return;
                _readerLoaded = value;
            }
        }
        #endregion
        #region Reader Commands
        /// <summary>
        /// Takes the viewport size, which LoadEpub forwards to ValroVan.load.
        /// </summary>
        public Command<(double Width, double Height)> LoadEpubCommand
        {
            get => _loadEpubCommand;
            protected set {
                if (object.Equals(LoadEpubCommand, value)) return;
                _loadEpubCommand = value;
            }
        }

        public Command CloseReaderCommand
        {
            get => _closeReaderCommand;
            protected set {
                if (object.Equals(_closeReaderCommand, value)) return;
                _closeReaderCommand = value;
            }
        }

        public Command GoToInitialPageCommand
        {
            get => _goToInitialPageCommand;
            protected set {
                if (object.Equals(_goToInitialPageCommand, value)) return;
                _goToInitialPageCommand = value;
            }
        }

        /// <summary>
        /// Only records the size in ReaderViewWidth and ReaderViewHeight; nothing is sent to the
        /// script.
        /// </summary>
        public Command<(double Width, double Height)> UpdateReaderViewSizeCommand
        {
            get => _updateReaderViewSizeCommand;
            protected set {
                if (object.Equals(UpdateReaderViewSizeCommand, value)) return;
                _updateReaderViewSizeCommand = value;
            }
        }

        /// <summary>
        /// Entry point for messages coming from the page; wraps HandleJavascriptMessage.
        /// </summary>
        public Command<JsonRpcCall> HandleJavascriptMessageCommand
        {
            get => _handleJavascriptMessageCommand;
            set {
                if (object.Equals(HandleJavascriptMessageCommand, value)) return;
                _handleJavascriptMessageCommand = value;
            }
        }

        public Command DisplayTocCommand {
            get => _displayTocCommand;
            private set {
                if (object.Equals(_displayTocCommand, value)) return;
                _displayTocCommand = value;
            }
        }
        public Command DisplaySearchCommand
        {
            get => _displaySearchCommand;
            private set {
                if (object.Equals(_displaySearchCommand, value)) return;
                _displaySearchCommand = value;
            }
        }
        public Command DisplaySearchResultsOnPageCommand {
            get => _displaySearchResultsOnPageCommand;
            private set {
                if (object.Equals(_displaySearchResultsOnPageCommand, value)) return;
                _displaySearchResultsOnPageCommand = value;
            }
        }
        public Command DisplaySettingsCommand
        {
            get => _displaySettingsCommand;
            private set {
                if (object.Equals(_displaySettingsCommand, value)) return;
                _displaySettingsCommand = value;
            }
        }

        public Command ClearSearchResultsOnPageCommand
        {
            get => _clearSearchResultsOnPageCommand;
            private set
            {
                if (object.Equals(_clearSearchResultsOnPageCommand, value)) return;
                _clearSearchResultsOnPageCommand = value;
            }
        }
        /// <summary>
        /// Adds or removes a bookmark for the given location depending on whether a bookmark with
        /// an equal Cfi already exists.
        /// </summary>
        public Command<EpubJsLocation> ToggleBookmarkCommand
        {
            get => _toggleBookmarkCommand;
            protected set {
                if (object.Equals(_toggleBookmarkCommand, value)) return;
                _toggleBookmarkCommand = value;
            }
        }

        public Command MoreBtnCommand {
            get => _moreBtnCommand;
            private set {
                if (object.Equals(_moreBtnCommand, value)) return;
                _moreBtnCommand = value;
            }
        }


        #endregion



        #region Field Declarations
        string _epubPayloadPath;
        string _epubPayloadUrl;
        string _sessionToken;
        string _itemId;
        CatalogItem _item;
        string _currentSearchPattern;
        EpubJsLocation _currentLocation;
        bool _isLoadingIndicatorVisible;
        double _loadingIndicatorOpacity;
        Color _accentColor;
        string _readerFontSize;
        string _readerTheme;
        bool _readerLoaded;
        Command<(double Width, double Height)> _loadEpubCommand;
        Command _closeReaderCommand;
        Command _goToInitialPageCommand;
        Command<(double Width, double Height)> _updateReaderViewSizeCommand;
        Command<JsonRpcCall> _handleJavascriptMessageCommand;
        Command _displayTocCommand;
        Command _displaySearchCommand;
        Command _displaySearchResultsOnPageCommand;
        Command _displaySettingsCommand;
        Command _clearSearchResultsOnPageCommand;
        Command<EpubJsLocation> _toggleBookmarkCommand;
        Command _moreBtnCommand;
        /// <summary>
        /// Last size passed to UpdateReaderViewSize.
        /// </summary>
        double ReaderViewWidth;
        double ReaderViewHeight;
        #endregion
        #region Constructors & Destructors
        /// <summary>
        /// Wires each command to its handler, gives the instance a session token, takes the link
        /// color from the default theme as the accent, and subscribes to app lifecycle events.
        /// </summary>
        public EpubJsViewerPageViewModel()
        {
            LoadEpubCommand = new Command<(double Width, double Height)>(parameters => {
                LoadEpub(parameters.Width, parameters.Height);
            });
            CloseReaderCommand = new Command(CloseReader);
            GoToInitialPageCommand = new Command(async () => await UpdateReader());
            UpdateReaderViewSizeCommand = new Command<(double Width, double Height)>(async size => await UpdateReaderViewSize(size.Width, size.Height));
            HandleJavascriptMessageCommand = new Command<JsonRpcCall>(HandleJavascriptMessage);

            DisplayTocCommand = new Command(() => {
                DisplayToc?.Invoke(this, EventArgs.Empty);
            });
            DisplaySearchCommand = new Command(() => {
                DisplaySearch?.Invoke(this, EventArgs.Empty);
            });
            DisplaySearchResultsOnPageCommand = new Command(() => {
                DisplaySearchResultsOnPage?.Invoke(this, EventArgs.Empty);
            });
            DisplaySettingsCommand = new Command(() => {
                DisplaySettings?.Invoke(this, EventArgs.Empty);
            });


            ClearSearchResultsOnPageCommand = new Command(() => {
                ClearSearchResultsOnPage?.Invoke(this, EventArgs.Empty);
            });
            // Passes true (add) when no saved bookmark has this Cfi and false (remove) otherwise,
            // so the same command serves as a toggle.
            ToggleBookmarkCommand = new Command<EpubJsLocation>(location => {
                SetBookmark(location, Bookmarks.FirstOrDefault(l => l.Cfi == location.Cfi) == null);
            });

            SessionToken = Guid.NewGuid().ToString();
            AccentColor = Theme.GetColor("text.link.color");

            // These subscriptions are removed again in Dispose(true).
            App.Resumed += OnAppResume;
            App.Backgrounded += OnAppBackgrounded;
        }
        #endregion


        #region EPUB Document Specific
        #region Variable Declarations
        /// <summary>
        /// Starts at 1, which matches the lower bound that the CurrentPageNumber setter enforces.
        /// </summary>
        int _currentPageNumber = 1;
        List<EpubJsSearchResult> _currentSearchResults = new List<EpubJsSearchResult>();
        List<EpubJsTocEntry> _toc = new List<EpubJsTocEntry>();
        List<EpubJsLocation> _bookmarks = new List<EpubJsLocation>();
        #endregion

        /// <summary>
        /// Reads the container document, requires the rootfile media-type to be
        /// application/oebps-package+xml and takes its full-path as the OPF location. Any failure,
        /// whether a missing file, a missing element or a wrong media type, is rethrown as one
        /// exception whose message names the inner exception type.
        /// </summary>
        public void LoadEpub(double viewportWidth, double viewportHeight) {
            var containerFile = Path.Combine(EpubPayloadPath, "META-INF/container.xml");
            var opfFile = "OEBPS/content.opf";
            try {
                var containerXmlInfo = XDocument.Load(FileManager.GetStream(containerFile));
                var ns = (XNamespace)"urn:oasis:names:tc:opendocument:xmlns:container";
                var rootFile = containerXmlInfo.Root.Element(ns + "rootfiles").Element(ns + "rootfile");
                if (rootFile.Attribute("media-type") == null || rootFile.Attribute("media-type").Value != "application/oebps-package+xml") {
                    throw new System.FormatException();
                }
                opfFile = rootFile.Attribute("full-path").Value;
            } catch (Exception e) {
                throw new Exception($"Error loading EPUB ({e.GetType().Name} while loading container)", e);
            }

            // Turns the package-relative OPF path into a URL under EpubPayloadUrl; for example, a
            // base of ".../book" with "OEBPS/content.opf" gives ".../book/OEBPS/content.opf".
            opfFile = Path.Combine(EpubPayloadUrl, opfFile);


            // Falls back to "light" and "100%" when no preference is saved. Because ReaderLoaded
            // is still false at this point, these assignments store the values without scripting.
            var theme = ViewerManager.GetViewerPreference(ItemId, "theme");
            if (string.IsNullOrWhiteSpace(theme)) theme = "light";
            ReaderTheme = theme;

            var fontSize = ViewerManager.GetViewerPreference(ItemId, "fontSize");
            if (string.IsNullOrWhiteSpace(fontSize)) fontSize = "100%";
            ReaderFontSize = fontSize;

            // The cache key includes the item's LibraryVersionNumber, so locations saved for
            // another library version are not reused. An empty stored value becomes null so that
            // the script receives JSON null rather than "".
            string preCachedLocations = ViewerManager.GetViewerPreference(ItemId, $"cachedLocations-{Item.LibraryVersionNumber}");
            if (preCachedLocations == "") preCachedLocations = null;

            // Produces, for example,
            // ValroVan.load({"fontSize":"100%","theme":"light","cachedLocations":null},
            // ".../content.opf", 360, 640);.
            string js = "ValroVan.load(";
            js += JsonConvert.SerializeObject(new Dictionary<string, string> {
                { "fontSize", fontSize },
                { "theme", theme },
                { "cachedLocations", preCachedLocations }
            });
            // The invariant culture keeps a viewport width such as 411.5 from being written as
            // "411,5", which the script would read as two separate arguments.
            js = FormattableString.Invariant($"{js}, {JsonConvert.SerializeObject(opfFile)}, {viewportWidth}, {viewportHeight});");
            ExecuteJavascript("*", js);
        }
        /// <summary>
        /// Contains no awaits, so it completes synchronously.
        /// </summary>
        public async Task UpdateReaderViewSize(double width, double height) {
            ReaderViewWidth = width;
            ReaderViewHeight = height;


        }
        /// <summary>
        /// Must be called before LoadEpub, which depends on ItemId, both payload properties and
        /// Item.LibraryVersionNumber.
        /// </summary>
        public async Task LoadDocument(string itemId, string epubPayloadPath, string epubPayloadUrl) {
            Item = CatalogManager.GetItem(itemId);
            // Initialize Document Identification and Position Properties
            ItemId = itemId;
            EpubPayloadPath = epubPayloadPath;
            EpubPayloadUrl = epubPayloadUrl;
        }
        /// <summary>
        /// Waits for the local web server to be ready and then goes to page 1.
        /// </summary>
        protected async Task UpdateReader() {
            await XReaderWebServer.AwaitUntilReady();
            await GoToPage(1);
        }
        /// <summary>
        /// Changes only CurrentPageNumber and sends no script. It yields once before raising
        /// NavigationChanged with false.
        /// </summary>
        protected async Task GoToPage(int pageNumber) {
            await XReaderWebServer.AwaitUntilReady();

            CurrentPageNumber = pageNumber;
            await Task.Delay(1);
            NavigationChanged?.Invoke(this, false);
        }
        /// <summary>
        /// Because the increment already sets the number, GoToPage assigns the same value and
        /// raises no second change notification.
        /// </summary>
        protected async Task GoToNextPage() {
            CurrentPageNumber += 1;
            await GoToPage(CurrentPageNumber);
        }

        /// <summary>
        /// The loading indicator shown here is cleared when the script answers with
        /// "EPUB.LocationChanged".
        /// </summary>
        public void SetCurrentLocation(EpubJsLocation location) {
            ShowLoadingIndicatorDeferred();

            var js = $"ValroVan.setCurrentLocation({JsonConvert.SerializeObject(location)});";
            ExecuteJavascript("*", js);
        }
        /// <summary>
        /// Marks the indicator visible at once but sets its opacity to 1 only if it is still
        /// visible one second later. Navigation that finishes sooner never makes it opaque. The
        /// timer callback returns false, so it runs only once.
        /// </summary>
        private void ShowLoadingIndicatorDeferred() {
            IsLoadingIndicatorVisible = true;
            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                try {
                    LoadingIndicatorOpacity = IsLoadingIndicatorVisible ? 1d : 0d;
                } catch (Exception) { }
                return false;
            });
        }
        /// <summary>
        /// When adding, the user is prompted for a name prefilled with location.Label; Cancel
        /// returns before any change. The entered name is written onto the location object that was
        /// passed in.
        /// </summary>
        public async void SetBookmark(EpubJsLocation location, bool value) {
            var currentSavedBookmark = Bookmarks.FirstOrDefault(l => l.Cfi == location.Cfi);

            if (value) {
                var promptResult = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                    Title = LocalizedStrings.EnterBookmarkName,
                    Message = null,
                    Text = location.Label,
                    OkText = LocalizedStrings.OK,
                    CancelText = LocalizedStrings.Cancel,
                });

                if (!promptResult.Ok) {
                    return;
                }

                // Change the Label to uer inputed value
                location.Label = promptResult.Text;
            }
            // Adds only when no bookmark has the same Cfi and removes only an existing one, so the
            // list never holds two bookmarks with an equal Cfi.
            if (value && currentSavedBookmark == null) {
                Bookmarks.Add(location);
            } else if (!value && currentSavedBookmark != null) {
                Bookmarks.Remove(currentSavedBookmark);
            }
            // Rebuilds the list sorted by Percentage; OrderBy is stable, so bookmarks with equal
            // percentages keep their previous relative order.
            Bookmarks = new List<EpubJsLocation>(Bookmarks.ToList().OrderBy(b => b.Percentage));

            // Saves the whole list as JSON under the "Bookmarks" preference, which "EPUB.Ready"
            // reads back when the book is reopened.
            ViewerManager.SetViewerPreference(ItemId, nameof(Bookmarks), JsonConvert.SerializeObject(Bookmarks));
        }
        #endregion

        #region Meta
        public void HideMenu() {
            HideMainMenu?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// With no subscriber the script is dropped without error.
        /// </summary>
        public void ExecuteJavascript(string pageUrl, string js) {
            ShouldExecuteJavascriptOnPage?.Invoke(this, (pageUrl, js));
        }

        void CloseReader() {
            ReaderShouldClose?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Events
        /// <summary>
        /// Pauses the web server only when App.IsPaused is true.
        /// </summary>
        void OnAppBackgrounded(object sender, EventArgs e) {
            if (App.IsPaused) {
                XReaderWebServer.Current?.Pause();
            }
        }

        /// <summary>
        /// Only waits until the web server reports it is ready again.
        /// </summary>
        async void OnAppResume(object sender, EventArgs e) {
            await XReaderWebServer.AwaitUntilReady();
        }

        /// <summary>
        /// Declared async void; the outer catch swallows every exception, so a malformed message, a
        /// missing parameter or a failing await ends handling silently. Method names that match no
        /// case are ignored.
        /// </summary>
        protected async void HandleJavascriptMessage(JsonRpcCall message) {
            try {
                switch (message.method) {
                    case "EPUB.Navigating":
                        ShowLoadingIndicatorDeferred();
                        break;
                    // Expects parameters in a fixed order: [0] the TOC JSON, [1] a document-info
                    // JSON object with "metadata" and "navPath", and [2] the generated locations.
                    case "EPUB.Ready":
                        var docInfo = JObject.Parse(message.parameters[1]);
                        Dictionary<string, string> metadata;
                        try {
                            metadata = docInfo.GetValue("metadata").ToObject<Dictionary<string, string>>();
                        } catch (Exception) {
                            metadata = new Dictionary<string, string>();
                        }
                        // A pre-paginated (fixed-layout) book triggers an alert and closes the
                        // reader before any state is loaded.
                        if (metadata.Keys.Contains("layout") && metadata["layout"] == "pre-paginated") {
                            await UIManager.Current.DisplayAlertAsync("Fixed-Layout EPUB not supported", $"Sorry, {LocalizedStrings.AppTitle} does not support Fixed-Layout EPUBs at the moment", null);
                            CloseReader();
                            return;
                        }
                        var rawToc = message.parameters[0];
                        Toc = JsonConvert.DeserializeObject<List<EpubJsTocEntry>>(rawToc);
                        try {
                            // TOC hrefs are made relative to the navigation document's folder: for
                            // a navPath of "OEBPS/nav/toc.xhtml" the directory is "OEBPS/nav", so
                            // "ch1.xhtml" becomes "OEBPS/nav/ch1.xhtml". A navPath without "/"
                            // leaves the hrefs unchanged.
                            var navPath = docInfo.GetValue("navPath")?.Value<string>();
                            if (!string.IsNullOrEmpty(navPath) && navPath.Contains("/")) {
                                var navPathSegments = navPath.Split("/").ToList();
                                var navDirectory = string.Join("/", navPathSegments.Take(navPathSegments.Count() - 1));

                                foreach (var tocItem in Toc) {
                                    tocItem.Href = Path.Combine(navDirectory, tocItem.Href);
                                }
                            }
                        } catch (Exception) { }

                        var rawLocations = message.parameters[2];
                        // Stored under the versioned key that LoadEpub reads on the next open, so
                        // later loads can pass the cached locations to the script.
                        ViewerManager.SetViewerPreference(ItemId, $"cachedLocations-{Item.LibraryVersionNumber}", rawLocations);

                        // The saved location is inserted into the script as raw text, because it
                        // is the JSON that "EPUB.LocationChanged" stored. With no saved location
                        // the reader starts at 1 and saves "1".
                        var storedLocation = ViewerManager.GetViewerPreference(ItemId, "location");
                        if (!string.IsNullOrWhiteSpace(storedLocation)) {
                            ExecuteJavascript("*", $"ValroVan.setCurrentLocation({storedLocation});");
                        } else {
                            ExecuteJavascript("*", $"ValroVan.setCurrentLocation(1);");
                            ViewerManager.SetViewerPreference(ItemId, "location", "1");
                        }

                        var bookmarks = ViewerManager.GetViewerPreference(ItemId, "Bookmarks");
                        if (!string.IsNullOrWhiteSpace(bookmarks)) {
                            Bookmarks = JsonConvert.DeserializeObject<List<EpubJsLocation>>(bookmarks).OrderBy(b => b.Percentage).ToList();
                        }
                        break;
                    // The first location report only sets ReaderLoaded and skips saving, so the
                    // restored starting position is not written back. Later reports are persisted.
                    // Every report then hides the loading indicator and resets its opacity.
                    case "EPUB.LocationChanged":
                        var rawLocation = message.parameters[0];

                        CurrentLocation = JsonConvert.DeserializeObject<EpubJsLocation>(rawLocation);
                        if (ReaderLoaded) {
                            ViewerManager.SetViewerPreference(ItemId, "location", rawLocation);
                        } else {
                            ReaderLoaded = true;
                        }
                        NavigationChanged?.Invoke(this, false);
                        IsLoadingIndicatorVisible = false;
                        LoadingIndicatorOpacity = 0;
                        break;
                    // Results that cannot be parsed become an empty list, which still raises
                    // PropertyChanged.
                    case "EPUB.SearchResultsChanged":
                        try {
                            var rawSearchResults = message.parameters[0];
                            CurrentSearchResults = JsonConvert.DeserializeObject<List<EpubJsSearchResult>>(rawSearchResults);
                        } catch (Exception) {
                            CurrentSearchResults = new List<EpubJsSearchResult>();
                        }
                        break;

                    // The second parameter is compared case-insensitively with "true". External
                    // opening uses the system browser and ignores its errors; otherwise the URL
                    // opens in an in-app modal browser.
                    case "EPUB.OpenUrl":
                        var url = message.parameters[0];
                        var externally = message.parameters[1].ToLower() == "true";

                        if (externally) {
                            try {
                                await UIManager.Current.LaunchBrowser(url);
                            } catch (Exception) { }
                        } else {
                            await UIManager.Current.PushModalWebBrowser(url, false);
                        }
                        break;
                    case "XPUB.OpenMenu":
                        DisplayMainMenu?.Invoke(this, EventArgs.Empty);
                        break;
                    case "XPUB.Close":
                        CloseReader();
                        break;
                }
            } catch (Exception) {

            }
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// The disposedValue flag makes repeated calls no-ops; the event handlers are removed only
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    App.Resumed -= OnAppResume;
                    App.Backgrounded -= OnAppBackgrounded;
                }

                disposedValue = true;
            }
        }
        bool disposedValue = false;

        public void Dispose() {
            Dispose(true);
        }

        #endregion
    }
}
