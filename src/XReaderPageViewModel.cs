/*
 * Drives a reader screen whose pages are shown in a web view. It picks a rendition that fits the
 * view size and language, tracks the current page, and saves the last page, language and bookmarks
 * for each item through ViewerManager. The view reports its size and page messages back through
 * commands, and HandleXPUBMessage dispatches each JsonRpcCall to navigation, audio, annotation,
 * LMS or catalog handling. The model answers the view only through events, chiefly
 * ShouldExecuteJavascriptOnPage, which asks the view to run a script on a page. Three audio
 * sources are managed: clips started by a page, a read-aloud overlay whose timed blocks are polled
 * to follow the spoken element, and a looping soundtrack. LoadDocument must complete before the
 * size or initial-page commands run, because UpdateReader reads Document.Current without a null
 * check.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using ValroVan.LMS;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
    public class XReaderPageViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Properties

        /// <summary>
        /// Sent as the viewer id in the page-load analytics event raised when a page reports
        /// XPUB.Ready.
        /// </summary>
        string ViewerIdentifier => "XReader";

        /// <summary>
        /// Raised by CloseReader, which runs for the close command, for an XPUB.Close message, and
        /// when a rendition fails to load and no rendition is left to show.
        /// </summary>
        public event EventHandler ReaderShouldClose;

        public event EventHandler MediaOverlayStatusChanged;

        public event EventHandler SoundtrackPlaybackStatusChanged;

        /// <summary>
        /// The tuple holds the target page URL and the script. Callers pass a real page URL, "*" or
        /// "/", and the subscribing view decides how to apply each one.
        /// </summary>
        public event EventHandler<(string, string)> ShouldExecuteJavascriptOnPage;

        /// <summary>
        /// The argument is the renditionChanged flag from GoToPage. It is true when the same page
        /// number had to be shown again because the rendition or the facing-pages layout changed.
        /// </summary>
        public event EventHandler<bool> NavigationChanged;

        public event EventHandler DisplayMainMenu;
        public event EventHandler HideMainMenu;
        public event EventHandler DisplayToc;
        public event EventHandler DisplayAudioSettings;
        public event EventHandler DisplayLocalizationSettings;
        public event EventHandler DisplayBookmarks;
        public event EventHandler DisplaySearch;
        public event EventHandler DisplaySearchResultsOnPage;
        public event EventHandler ClearSearchResultsOnPage;
        public event EventHandler PageLoaded;

        /// <summary>
        /// Players started by pages through XPUB.PlayAudio. Each one is removed when its clip ends,
        /// and all of them are stopped and cleared whenever navigation leaves the current spread.
        /// </summary>
        List<IAudioPlayer> PageAudioPlayers { get; } = new List<IAudioPlayer>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        string sessionToken;
        public string SessionToken
        {
            get => sessionToken;
            set
            {
                // Without the LMS this is a fresh GUID on every construction. With the LMS enabled
                // it is the token the service returns.
                if (string.Equals(sessionToken, value)) return;
                sessionToken = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set to true by GoToPage before the page loads, and set back to false only when the page
        /// sends XPUB.Ready.
        /// </summary>
        public bool PageLoading
        {
            get => pageLoading;
            private set
            {
                if (pageLoading == value) return;
                pageLoading = value;
                // PageLoadingIndicatorVisible is computed from this value, so binding targets must
                // be told that it changed too.
                OnPropertyChanged(nameof(PageLoadingIndicatorVisible));
                OnPropertyChanged();
            }
        }
        bool pageLoading;

        /// <summary>
        /// True only while a page is loading and the app configuration enables the indicator. The
        /// setters of both inputs raise this property.
        /// </summary>
        public bool PageLoadingIndicatorVisible =>
            PageLoading && UsePageLoadingIndicator;

        /// <summary>
        /// Read once from App.Config in the constructor and never changed afterwards.
        /// </summary>
        bool UsePageLoadingIndicator
        {
            get => usePageLoadingIndicator;
            set
            {
                if (usePageLoadingIndicator == value) return;
                usePageLoadingIndicator = value;
                OnPropertyChanged(nameof(PageLoadingIndicatorVisible));
                OnPropertyChanged();
            }
        }
        bool usePageLoadingIndicator;

        public string ItemId
        {
            get => itemId;
            private set
            {
                if (string.Equals(itemId, value)) return;
                itemId = value;
                OnPropertyChanged();
            }
        }
        string itemId;

        XPUBDocument document;
        public XPUBDocument Document
        {
            get => document;
            set
            {
                if (document == value) return;
                document = value;
                OnPropertyChanged();
            }
        }

        string userPreferredLanguageCode;
        public string UserPreferredLanguageCode
        {
            get => userPreferredLanguageCode;
            private set
            {
                if (string.Equals(userPreferredLanguageCode, value)) return;
                userPreferredLanguageCode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The bookmarked pages of the current rendition, sorted by page number. This list is
        /// derived from BookmarkedPagesIds and is never edited directly.
        /// </summary>
        List<XPUBPage> _currentBookmarks = new List<XPUBPage>();
        public List<XPUBPage> CurrentBookmarks
        {
            get => _currentBookmarks;
            private set
            {
                _currentBookmarks = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored page ids that bookmarks persist as, so a bookmark survives a rendition change as
        /// long as the new rendition has a page with the same PageId.
        /// </summary>
        List<int> _bookmarkedPagesIds = new List<int>();
        // The setter runs when the list is assigned to itself after an in-place change, so the
        // weaver must not skip it as an unchanged value.
        [PropertyChanged.DoNotCheckEquality]
        List<int> BookmarkedPagesIds
        {
            get => _bookmarkedPagesIds;
            set
            {
                _bookmarkedPagesIds = value;
                // Ids with no matching page in the current rendition map to null and are dropped.
                // For example, saved ids [40, 12], where page 40 is number 9 and id 12 does not
                // exist, give a one-page list holding number 9.
                CurrentBookmarks = _bookmarkedPagesIds?.Select((id) => Document?.Current?.Pages?.FirstOrDefault((p) => p.PageId == id))
                    .Where((p) => p != null).OrderBy((p) => p.Number).ToList();
            }
        }

        /// <summary>
        /// -1 means that no page has been shown yet. The setter can never store -1, so the first
        /// navigation always counts as a change.
        /// </summary>
        int _currentPageNumber = -1;
        public int CurrentPageNumber
        {
            get => _currentPageNumber;
            private set
            {
                try
                {
                    // Clamps the value to the range 1 to the page count. With 10 pages, 12 becomes
                    // 10 and 0 becomes 1. If there is no document or rendition, the exception sets
                    // the value to 1.
                    value = Math.Min(value, Document.Current.Pages.Count);
                    value = Math.Max(value, 1);
                }
                catch (Exception)
                {
                    value = 1;
                }

                if (_currentPageNumber != value)
                {
                    _currentPageNumber = value;
                }
                else
                {
                    return;
                }
                OnPropertyChanged();
                // CurrentPage is derived from the page number, so bindings are told that it
                // changed as well.
                OnPropertyChanged("CurrentPage");
            }
        }

        public XPUBPage CurrentPage
        {
            get
            {
                try
                {
                    // Page numbers start at 1 and the list index starts at 0. Before the first
                    // navigation the index is -2, so the catch returns null.
                    return Document?.Current?.Pages[_currentPageNumber - 1];
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        bool _isFacingPages;
        public bool IsFacingPages
        {
            get => _isFacingPages;
            set
            {
                if (_isFacingPages != value)
                {
                    _isFacingPages = value;
                }
                else
                {
                    return;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This is the read-aloud mode flag, not the audio state. It stays true when a page has no
        /// overlay audio, so reading resumes on later pages.
        /// </summary>
        public bool MediaOverlayIsPlaying
        {
            get => mediaOverlayIsPlaying;
            private set
            {
                if (mediaOverlayIsPlaying == value) return;
                mediaOverlayIsPlaying = value;
                OnPropertyChanged();
            }
        }
        bool mediaOverlayIsPlaying;

        public bool MediaOverlayTurnsPageAutomatically
        {
            get => mediaOverlayTurnsPageAutomatically;
            set
            {
                if (mediaOverlayTurnsPageAutomatically == value) return;
                mediaOverlayTurnsPageAutomatically = value;
                OnPropertyChanged();
            }
        }
        bool mediaOverlayTurnsPageAutomatically;

        XPUBPage mediaOverlayCurrentPage;
        public XPUBPage MediaOverlayCurrentPage
        {
            get => mediaOverlayCurrentPage;
            private set
            {
                if (object.Equals(mediaOverlayCurrentPage, value)) return;
                mediaOverlayCurrentPage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The DOM id of the block under the playhead. It is null when no block covers the current
        /// position or when no overlay is active.
        /// </summary>
        public string MediaOverlayActiveDOMElementId =>
            MediaOverlayCurrentBlock?.DOMElementId;

        /// <summary>
        /// Stored for players created later and applied at once to the active overlay player, if
        /// there is one.
        /// </summary>
        double _mediaOverlayVolume = 1;
        public double MediaOverlayVolume
        {
            get => _mediaOverlayVolume;
            set
            {
                _mediaOverlayVolume = value;
                if (MediaOverlayAudioPlayer != null) MediaOverlayAudioPlayer.Volume = value;
            }
        }

        public bool SoundtrackIsPlaying
        {
            get => soundtrackIsPlaying;
            private set
            {
                if (soundtrackIsPlaying == value) return;
                soundtrackIsPlaying = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Starts as true, so the first navigation in GoToPage starts the page's soundtrack unless
        /// the user turned it off.
        /// </summary>
        bool soundtrackIsPlaying = true;

        double _soundtrackVolume = 1;
        public double SoundtrackVolume
        {
            get => _soundtrackVolume;
            set
            {
                _soundtrackVolume = value;
                // The user's volume is scaled by the rendition's default soundtrack volume. For
                // example, 0.5 × 0.8 gives an effective volume of 0.4. Without a rendition the
                // factor is 1.
                if (SoundtrackAudioPlayer != null) SoundtrackAudioPlayer.Volume = value * (Document?.Current?.SoundtrackVolumeDefault ?? 1);
            }
        }

        string _currentSearchPattern;
        public string CurrentSearchPattern
        {
            get => _currentSearchPattern;
            set
            {
                if (string.Equals(_currentSearchPattern, value)) return;

                _currentSearchPattern = value;
                OnPropertyChanged();
                // Results are recomputed from the current rendition each time the pattern changes.
                // With no rendition they become null. Pages that load later re-run the find
                // through XPUB.Ready.
                CurrentSearchResults = Document?.Current?.SearchPageContents(value);
            }
        }

        List<XPUBPage> _currentSearchResults = new List<XPUBPage>();
        public List<XPUBPage> CurrentSearchResults
        {
            get => _currentSearchResults;
            private set
            {
                _currentSearchResults = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by StartAnnotationMode only when the rendition enables annotations.
        /// StopAnnotationMode clears it, including on every navigation.
        /// </summary>
        public bool IsAnnotationModeActive
        {
            get => isAnnotationModeActive;
            private set
            {
                if (isAnnotationModeActive == value) return;
                isAnnotationModeActive = value;
                OnPropertyChanged();
            }
        }
        bool isAnnotationModeActive = false;
        #endregion

        #region Commands

        public Command CloseReaderCommand
        {
            get => closeReaderCommand;
            protected set
            {
                if (object.Equals(closeReaderCommand, value)) return;
                closeReaderCommand = value;
                OnPropertyChanged();
            }
        }
        Command closeReaderCommand;

        public Command<XPUBPage> DeleteBookmarkCommand
        {
            get => deleteBookmarkCommand;
            protected set
            {
                if (object.Equals(DeleteBookmarkCommand, value)) return;
                deleteBookmarkCommand = value;
                OnPropertyChanged();
            }
        }
        Command<XPUBPage> deleteBookmarkCommand;

        public Command<XPUBPage> ToggleBookmarkCommand
        {
            get => toggleBookmarkCommand;
            protected set
            {
                if (object.Equals(ToggleBookmarkCommand, value)) return;
                toggleBookmarkCommand = value;
                OnPropertyChanged();
            }
        }
        Command<XPUBPage> toggleBookmarkCommand;

        public Command<XPUBPage> GoToPageCommand
        {
            get => goToPageCommand;
            protected set
            {
                if (object.Equals(GoToPageCommand, value)) return;
                goToPageCommand = value;
                OnPropertyChanged();
            }
        }
        Command<XPUBPage> goToPageCommand;

        public Command GoToInitialPageCommand
        {
            get => goToInitialPageCommand;
            protected set
            {
                if (object.Equals(GoToInitialPageCommand, value)) return;
                goToInitialPageCommand = value;
                OnPropertyChanged();
            }
        }
        Command goToInitialPageCommand;

        public Command<(double width, double height)> UpdateReaderViewSizeCommand
        {
            get => updateReaderViewSizeCommand;
            protected set
            {
                if (object.Equals(UpdateReaderViewSizeCommand, value)) return;
                updateReaderViewSizeCommand = value;
                OnPropertyChanged();
            }
        }
        Command<(double width, double height)> updateReaderViewSizeCommand;
        /// <summary>
        /// Stores the new size, then re-evaluates the rendition and layout without forcing a
        /// reload. If nothing changed, the page is only asked to adjust its interface.
        /// </summary>
        public async Task UpdateReaderViewSize(double width, double height)
        {
            ReaderViewWidth = width;
            ReaderViewHeight = height;
            await UpdateReader(false);
        }

        public Command<JsonRpcCall> HandleXPUBMessageCommand
        {
            get => handleXPUBMessageCommand;
            set
            {
                if (object.Equals(HandleXPUBMessageCommand, value)) return;
                handleXPUBMessageCommand = value;
                OnPropertyChanged();
            }
        }
        Command<JsonRpcCall> handleXPUBMessageCommand;

        public Command StartMediaOverlayPlaybackCommand
        {
            get => startMediaOverlayAudioCommand;
            protected set
            {
                if (object.Equals(startMediaOverlayAudioCommand, value)) return;
                startMediaOverlayAudioCommand = value;
                OnPropertyChanged();
            }
        }
        Command startMediaOverlayAudioCommand;

        public Command StopMediaOverlayPlaybackCommand
        {
            get => stopMediaOverlayAudioCommand;
            protected set
            {
                if (object.Equals(stopMediaOverlayAudioCommand, value)) return;
                stopMediaOverlayAudioCommand = value;
                OnPropertyChanged();
            }
        }
        Command stopMediaOverlayAudioCommand;

        public Command ToggleMediaOverlayPlaybackCommand
        {
            get => toggleMediaOverlayPlaybackCommand;
            protected set
            {
                if (object.Equals(toggleMediaOverlayPlaybackCommand, value)) return;
                toggleMediaOverlayPlaybackCommand = value;
                OnPropertyChanged();
            }
        }
        Command toggleMediaOverlayPlaybackCommand;

        public Command ToggleSoundtrackPlaybackCommand
        {
            get => toggleSoundtrackPlaybackCommand;
            protected set
            {
                if (object.Equals(toggleSoundtrackPlaybackCommand, value)) return;
                toggleSoundtrackPlaybackCommand = value;
                OnPropertyChanged();
            }
        }
        Command toggleSoundtrackPlaybackCommand;

        public Command DisplayTocCommand
        {
            get => displayTocCommand;
            private set
            {
                if (object.Equals(displayTocCommand, value)) return;
                displayTocCommand = value;
                OnPropertyChanged();
            }
        }
        Command displayTocCommand;

        public Command DisplayAudioSettingsCommand
        {
            get => displayAudioSettingsCommand;
            private set
            {
                if (object.Equals(displayAudioSettingsCommand, value)) return;
                displayAudioSettingsCommand = value;
                OnPropertyChanged();
            }
        }
        Command displayAudioSettingsCommand;

        public Command DisplayLocalizationSettingsCommand
        {
            get => displayLocalizationSettingsCommand;
            private set
            {
                if (object.Equals(displayLocalizationSettingsCommand, value)) return;
                displayLocalizationSettingsCommand = value;
                OnPropertyChanged();
            }
        }
        Command displayLocalizationSettingsCommand;

        public Command DisplayAnnotationsCommand
        {
            get => displayAnnotationsCommand;
            private set
            {
                if (object.Equals(displayAnnotationsCommand, value)) return;
                displayAnnotationsCommand = value;
                OnPropertyChanged();
            }
        }
        Command displayAnnotationsCommand;

        public Command DisplayBookmarksCommand
        {
            get => displayBookmarksCommand;
            private set
            {
                if (object.Equals(displayBookmarksCommand, value)) return;
                displayBookmarksCommand = value;
                OnPropertyChanged();
            }
        }
        Command displayBookmarksCommand;

        public Command DisplaySearchCommand
        {
            get => displaySearchCommand;
            private set
            {
                if (object.Equals(displaySearchCommand, value)) return;
                displaySearchCommand = value;
                OnPropertyChanged();
            }
        }
        Command displaySearchCommand;

        public Command DisplaySearchResultsOnPageCommand
        {
            get => displaySearchResultsOnPageCommand;
            private set
            {
                if (object.Equals(displaySearchResultsOnPageCommand, value)) return;
                displaySearchResultsOnPageCommand = value;
                OnPropertyChanged();
            }
        }
        Command displaySearchResultsOnPageCommand;

        public Command ClearSearchResultsOnPageCommand
        {
            get => clearSearchResultsOnPageCommand;
            private set
            {
                if (object.Equals(clearSearchResultsOnPageCommand, value)) return;
                clearSearchResultsOnPageCommand = value;
                OnPropertyChanged();
            }
        }
        Command clearSearchResultsOnPageCommand;

        public Command MoreBtnCommand
        {
            get => moreBtnCommand;
            private set
            {
                if (object.Equals(moreBtnCommand, value)) return;
                moreBtnCommand = value;
                OnPropertyChanged();
            }
        }
        Command moreBtnCommand;

        #endregion

        #region Constructor

        public XReaderPageViewModel()
        {
            // Read here once. Changes to the setting later in the session have no effect on this
            // instance.
            UsePageLoadingIndicator = App.Config.Reader.XReader.UsePageLoadingIndicator;

            //Commands
            CloseReaderCommand = new Command(CloseReader);
            DeleteBookmarkCommand = new Command<XPUBPage>((page) => SetPageBookmark(page, false));
            // Contains compares XPUBPage instances in the bookmark list, so the bookmark state
            // flips for that page object.
            ToggleBookmarkCommand = new Command<XPUBPage>((page) => SetPageBookmark(page, !CurrentBookmarks.Contains(page)));
            GoToPageCommand = new Command<XPUBPage>(async (pageToNavigate) => await GoToPage(pageToNavigate));
            GoToInitialPageCommand = new Command(async () => await GoToInitialPage());
            UpdateReaderViewSizeCommand = new Command<(double width, double height)>(async (size) => await UpdateReaderViewSize(size.width, size.height));
            HandleXPUBMessageCommand = new Command<JsonRpcCall>(HandleXPUBMessage);
            // Bound with a page argument. A null page is ignored by StartMediaOverlayPlayback.
            StartMediaOverlayPlaybackCommand = new Command<XPUBPage>(async (page) => await StartMediaOverlayPlayback(page));
            StopMediaOverlayPlaybackCommand = new Command(StopMediaOverlayPlayback);
            // Toggling from the UI acts on the current page. Messages from a page pass the page
            // found by its URL instead.
            ToggleMediaOverlayPlaybackCommand = new Command(() => ToggleMediaOverlayPlayback());
            ToggleSoundtrackPlaybackCommand = new Command(()=> ToggleSoundtrackPlayback());
            DisplayTocCommand = new Command(() => DisplayToc?.Invoke(this, EventArgs.Empty));
            DisplayAudioSettingsCommand = new Command(() => DisplayAudioSettings?.Invoke(this, EventArgs.Empty));
            DisplayLocalizationSettingsCommand = new Command(() => DisplayLocalizationSettings?.Invoke(this, EventArgs.Empty));
            DisplayAnnotationsCommand = new Command(StartAnnotationMode);
            DisplayBookmarksCommand = new Command(() => DisplayBookmarks?.Invoke(this, EventArgs.Empty));
            DisplaySearchCommand = new Command(() => DisplaySearch?.Invoke(this, EventArgs.Empty));
            DisplaySearchResultsOnPageCommand = new Command(() => DisplaySearchResultsOnPage?.Invoke(this, EventArgs.Empty));
            ClearSearchResultsOnPageCommand = new Command(() => ClearSearchResultsOnPage?.Invoke(this, EventArgs.Empty));


            // The session token is either the LMS service token or a random GUID when the LMS is
            // off.
            if (App.Config.Shelf.LMS.Enabled)
            {
                SessionToken = LmsService.Current.GetToken(true);
            }
            else
            {
                SessionToken = Guid.NewGuid().ToString();
            }

            // These subscriptions keep the instance reachable from App until Dispose removes them.
            App.Resumed += OnAppResume;
            App.Backgrounded += OnAppBackgrounded;
        }
        #endregion

        #region Private properties
        /// <summary>
        /// Last size reported by the view. UpdateReader uses it to choose a rendition, and the
        /// page-load analytics report it as the screen size.
        /// </summary>
        double ReaderViewWidth;
        double ReaderViewHeight;
        /// <summary>
        /// Guards against subscribing the accelerometer handlers twice. It is reset only by
        /// StopNativeInteractivity.
        /// </summary>
        bool IsMonitoringDeviceMotion;

        #endregion

        #region Public methods

        /// <summary>
        /// Sets ItemId first so preference lookups for bookmarks, language and last page use it.
        /// Document is assigned only after loading finishes, so listeners see a fully loaded
        /// document.
        /// </summary>
        public async Task LoadDocument(string itemId, string xpubPayloadPath, string xpubPayloadUrl)
        {
            ItemId = itemId;
            // In the PubPlayer idiom, an optional custom action receives this instance before the
            // document is created.
            if (App.CurrentIdiom == App.Idiom.PubPlayer && App.CustomActions.XReaderInit != null)
            {
                App.CustomActions.XReaderInit.Execute(this);
            }

            var xpubDocument = new XPUBDocument(xpubPayloadPath, xpubPayloadUrl);
            if (xpubDocument.IsInstalled)
            {
                await xpubDocument.LoadAsync();
            }
            else
            {
                // A document that is not installed shows a deterministic progress dialog while it
                // loads. The using declaration closes the dialog when the else block ends, whether
                // loading succeeds or throws.
                using var dlg = UserDialogs.Instance.Progress(new ProgressDialogConfig
                {
                    Title = "",
                    IsDeterministic = true,
                    AutoShow = true,
                });
                // Progress is reported from 0 to 1 and converted to a rounded percentage. For
                // example, 0.456 shows as 46.
                var progress = new Progress<double>((value) => dlg.PercentComplete = Convert.ToInt32(Math.Round(value * 100)));
                await xpubDocument.LoadAsync(progress);
            }
            Document = xpubDocument;
        }

        /// <summary>
        /// Chooses the best rendition for the stored view size and language, and decides between a
        /// light interface adjustment and a full page reload. With forcePageReload the reload path
        /// always runs.
        /// </summary>
        protected async Task UpdateReader(bool forcePageReload = false)
        {
            var width = ReaderViewWidth;
            var height = ReaderViewHeight;

            // Waits for the local web server, which the pages are served from, before any script
            // is sent or any page is loaded.
            await XReaderWebServer.AwaitUntilReady();

            string languageCode;
            // The language is resolved once: first the item's saved preference, then the app
            // localization. SetUserPreferredLanguageCode replaces it later.
            if (string.IsNullOrEmpty(UserPreferredLanguageCode))
            {
                var userLanguageCode = ViewerManager.GetViewerPreference(ItemId, "userPreferredLanguageCode");
                UserPreferredLanguageCode = string.IsNullOrEmpty(userLanguageCode) ? App.CurrentLocalization : userLanguageCode;
            }

            languageCode = UserPreferredLanguageCode;

            var previousRendition = Document.Current;
            var rendition = Document.GetBestRenditionMatching(width, height, languageCode);
            bool previousFacingPages = IsFacingPages;
            // Facing pages are used only when the document allows them, the view is landscape and
            // the rendition is portrait. For example, a 1024×768 view with a 768×1024 rendition
            // shows two pages side by side.
            IsFacingPages = Document.FacingPagesInLandscape && width > height && rendition.Width < rendition.Height;

            // The same rendition and layout keep the loaded pages, and the page script only
            // re-adjusts its interface.
            if (!forcePageReload && previousRendition == rendition && previousFacingPages==IsFacingPages)
            {
                ExecuteJavascript("/", "ValroVan.adjustInterface();");
            }
            else
            {
                // The PageId of the page being read is kept so the same content can be found again
                // in the new rendition. The chain yields null when there is no current rendition.
                var previousPageId = Document?.Current?.Pages?[CurrentPageNumber - 1]?.PageId;
                await LoadDocumentRendition(rendition);

                XPUBPage nextPage = null;
                if (previousPageId != null) nextPage = Document.Current.Pages.Where((p) => p.PageId == previousPageId).FirstOrDefault();
                // If the page does not exist in the new rendition, the saved last page is used
                // when the document restores it. A saved "3" gives index 2, a saved "0" gives
                // index 0, and an index beyond the page count is ignored.
                if ((nextPage == null) && Document.RestoreLatestPageOnResume)
                {
                    var value = ViewerManager.GetViewerPreference(ItemId, "lastPageNumber");
                    if (string.IsNullOrEmpty(value)) value = "1";
                    if (int.TryParse(value, out int pageIndex))
                    {
                        pageIndex = Math.Max(0, pageIndex - 1);
                        if (pageIndex < Document.Current.Pages.Count)
                        {
                            nextPage = Document.Current.Pages[pageIndex];
                        }
                    }
                }
                // The first page is the final fallback, so this code needs at least one page in
                // the rendition.
                if (nextPage == null)
                {
                    nextPage = Document.Current.Pages[0];
                }

                // Passing true when the rendition or layout changed makes GoToPage reload even if
                // the page number stays the same.
                await GoToPage(nextPage, previousRendition != Document.Current || previousFacingPages != IsFacingPages);
            }
        }

        /// <summary>
        /// Renditions load one at a time: the size report and the initial page both ask for the
        /// first rendition, and the later request must find it loaded rather than load it again.
        /// </summary>
        readonly System.Threading.SemaphoreSlim renditionLoadLock = new System.Threading.SemaphoreSlim(1, 1);

        protected async Task LoadDocumentRendition(XPUBRendition rendition)
        {
            await renditionLoadLock.WaitAsync();
            // The rendition is already current, so the lock is released before returning.
            // Otherwise every later load would wait forever.
            if (Document.Current == rendition)
            {
                renditionLoadLock.Release();
                return;
            }

            Exception catchedLoadException = null;

            // Loading and bookmark restore run on a pool thread. Any exception is kept and handled
            // after the lock is released, so a failure cannot leave the lock held.
            await Task.WhenAll(
                Task.Run(async () =>
                {
                    try
                    {
                        await Document.LoadRenditionAsync(rendition);

                        // Bookmarks are reloaded after every rendition load, so the ids are mapped
                        // to the new rendition's pages. An empty preference keeps the current ids.
                        var bookmarksData = ViewerManager.GetViewerPreference(ItemId, "bookmarks");
                        if (!string.IsNullOrEmpty(bookmarksData))
                        {
                            BookmarkedPagesIds = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(bookmarksData);
                        }
                    }
                    catch (Exception ex)
                    {
                        catchedLoadException = ex;
                    }
                }));
            renditionLoadLock.Release();

            // A failed load shows its message. The reader closes only if no rendition is current
            // at all, so a failed switch keeps the previous rendition on screen.
            if (catchedLoadException != null)
            {
                UIManager.Current.DisplayAlert(catchedLoadException.Message);
                if (Document.Current == null)
                {
                    CloseReader();
                }
            }
        }

        /// <summary>
        /// Shows a page by its number, unless it is already current and the rendition is unchanged.
        /// The XPUB.Ready message from the page later clears PageLoading.
        /// </summary>
        protected async Task GoToPage(XPUBPage page, bool renditionChanged = false)
        {
            if (page.Number == CurrentPageNumber && !renditionChanged)
            {
                return;
            }

            // Pages are paired as even then odd, so from 4 the move to 5 stays on the spread, and
            // so does the move from 5 back to 4. Moving within a spread keeps page audio, motion
            // tracking and overlay playback running.
            var isOtherFacingPage = IsFacingPages && ((CurrentPageNumber % 2 == 0 && (page.Number == CurrentPageNumber + 1)) || (CurrentPageNumber % 2 != 0 && (page.Number == CurrentPageNumber - 1)));
            if (!isOtherFacingPage)
            {
                StopNativeInteractivity();

                // Overlay audio that belongs to another page is paused. Its completion handler is
                // removed first so that the paused track can no longer trigger automatic page
                // turns.
                if ((MediaOverlayAudioPlayer?.IsPlaying ?? false) &&
                    (MediaOverlayCurrentPage != page))
                {
                    try
                    {
                        MediaOverlayAudioPlayer.PlaybackEnded -= OnPageMediaOverlayCompleted;
                        MediaOverlayAudioPlayer.Pause();
                    }
                    catch (Exception) { }
                }
            }

            PageLoading = true;

            await XReaderWebServer.AwaitUntilReady();

            // The setter clamps the number and raises CurrentPage, which the view presumably binds
            // to the page to display.
            CurrentPageNumber = page.Number;
            // StartSoundtrackPlayback keeps a player that already plays the same file, so pages
            // sharing a soundtrack do not restart it.
            if (SoundtrackIsPlaying && CurrentPage != null) StartSoundtrackPlayback();

            if (!string.IsNullOrEmpty(ItemId))
            {
                // Saves the clamped number that UpdateReader reads back when
                // RestoreLatestPageOnResume applies.
                ViewerManager.SetViewerPreference(ItemId, "lastPageNumber", CurrentPageNumber.ToString());
            }

            StopAnnotationMode();

            // Yields once more before NavigationChanged is raised.
            await Task.Delay(1);

            NavigationChanged?.Invoke(this, renditionChanged);
        }

        /// <summary>
        /// Notifies the LMS and any PubPlayer hook that the reader is ready, then forces a full
        /// rendition and page load using the view size reported so far.
        /// </summary>
        protected async Task GoToInitialPage()
        {
            if (App.Config.Shelf.LMS.Enabled)
            {
                ValroVan.LMS.LmsService.Current.XReaderInitedCommand.Execute(this);
            }

            if (App.CurrentIdiom == App.Idiom.PubPlayer && App.CustomActions.XReaderInited != null)
            {
                App.CustomActions.XReaderInited.Execute(this);
            }

            await UpdateReader(true);
        }

        protected async Task GoToNextPage()
        {
            // Pages holds page numbers starting at 1 at indexes starting at 0, so index
            // CurrentPageNumber is the next page. On the last page nothing happens.
            if (Document.Current.Pages.Count >= CurrentPageNumber + 1)
            {
                await GoToPage(Document.Current.Pages[CurrentPageNumber]);
            }
        }
        #endregion

        #region Inherited
        /// <summary>
        /// Persists the choice for this item, then re-runs UpdateReader, which can switch to a
        /// rendition in that language.
        /// </summary>
        public async Task SetUserPreferredLanguageCode(string languageCode)
        {
            UserPreferredLanguageCode = languageCode;
            ViewerManager.SetViewerPreference(ItemId, "userPreferredLanguageCode", languageCode);
            await UpdateReader();
        }

        public void ExecuteJavascript(string pageUrl, string js)
        {
            ShouldExecuteJavascriptOnPage?.Invoke(this, (pageUrl, js));
        }

        /// <summary>
        /// Stops and forgets every page-started clip and detaches the motion handlers.
        /// Accelerometer monitoring itself is left running.
        /// </summary>
        void StopNativeInteractivity()
        {
            foreach (var player in PageAudioPlayers)
            {
                player.Stop();
            }
            PageAudioPlayers.Clear();

            if (IsMonitoringDeviceMotion)
            {
                IsMonitoringDeviceMotion = false;
                Accelerometer.ReadingChanged -= OnDeviceMotionChanged;
                Accelerometer.ShakeDetected -= OnDeviceShaked;
            }
        }

        void PlayPageAudio(string pageUrl, string url, bool playFromBeginning, string audioObjectIdOnPage)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // When a clip ends, its player is dropped from the list and a jQuery "ended" event is
            // triggered on the page element whose id was given. The id is JSON-encoded so that it
            // forms a quoted selector string.
            EventHandler onAudioEnds = new EventHandler((object o, EventArgs e) =>
            {
                PageAudioPlayers.Remove(o as IAudioPlayer);

                var js = "$(" + JsonConvert.SerializeObject("#" + audioObjectIdOnPage) + ").trigger(\"ended\");";
                ExecuteJavascript(pageUrl, js);
            });

            // Players are matched by source URL, so a second request for the same clip reuses the
            // player. It restarts only when playFromBeginning is true.
            var existingPlayer = PageAudioPlayers.FirstOrDefault(player => url == player.Source);
            if (existingPlayer != null)
            {
                if (playFromBeginning) existingPlayer.Play();
                existingPlayer.PlaybackEnded += onAudioEnds;
            }
            else
            {
                IAudioPlayer audioPlayer = AudioManager.Current.CreateAudioPlayer();
                if (!string.IsNullOrEmpty(url) && audioPlayer.Load(url))
                {
                    PageAudioPlayers.Add(audioPlayer);

                    audioPlayer.Play();
                    // The end callback is attached only when the page named an element to notify.
                    if (!string.IsNullOrEmpty(audioObjectIdOnPage))
                    {
                        audioPlayer.PlaybackEnded += onAudioEnds;
                    }
                }
            }
        }

        void StartDeviceMotionMonitoring()
        {
            if (IsMonitoringDeviceMotion)
            {
                return;
            }

            // The flag is set before the try, so it stays true even on devices without an
            // accelerometer. That way the unsupported start is not tried again for this page.
            IsMonitoringDeviceMotion = true;

            try
            {
                if (!Accelerometer.IsMonitoring)
                {
                    // SensorSpeed.UI gives readings at a rate suited to updating the UI. The
                    // sensor is started only if nothing else has started it.
                    Accelerometer.Start(SensorSpeed.UI);
                }
                Accelerometer.ReadingChanged += OnDeviceMotionChanged;
                Accelerometer.ShakeDetected += OnDeviceShaked;
            }
            catch (FeatureNotSupportedException) { }
        }

        void OnDeviceShaked(object sender, EventArgs e)
        {
            ExecuteJavascript("*", "$('div').trigger('SCEventShake');");
        }

        /// <summary>
        /// Maps the device's X and Y acceleration, scaled by 10, to screen axes for the current
        /// rotation and publishes them to every page as window globals. Rotations other than 0,
        /// -90, 180 and 90 publish nothing.
        /// </summary>
        void OnDeviceMotionChanged(object sender, AccelerometerChangedEventArgs e)
        {
            float accX = e.Reading.Acceleration.X * 10;
            float accY = e.Reading.Acceleration.Y * 10;

            float x = 0;
            float y = 0;

            switch (DeviceManager.GetScreenRotation())
            {
                case 0:
                    x = (-accY);
                    y = (accX);
                    break;

                case -90:
                    x = (accX);
                    y = (accY);
                    break;

                case 180:
                    x = (accY);
                    y = (-accX);
                    break;

                case 90:
                    x = (-accX);
                    y = (-accY);
                    break;

                default:
                    return;
            }

            // Both axes are inverted after the mapping. For example, at rotation 0 with a reading
            // of X 0.5 and Y -0.2, accX is 5 and accY is -2. That gives x 2 and y 5, and the
            // script receives -2 and -5.
            x = -x;
            y = -y;
            // Invariant culture keeps the decimal point a dot in the script, regardless of the
            // device locale.
            ExecuteJavascript("*", "window.aigX = " + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; window.aigY = " + y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";");
        }
        #endregion

        #region Media overlay

        /// <summary>
        /// One timed overlay segment: the page element to highlight and the audio interval during
        /// which it is spoken. The start is inclusive and the end is exclusive.
        /// </summary>
        class MediaOverlayBlock
        {
            internal string DOMElementId;
            internal TimeSpan ClipBegin;
            internal TimeSpan ClipEnd;
        }
        List<MediaOverlayBlock> MediaOverlayBlocks;
        MediaOverlayBlock MediaOverlayCurrentBlock;
        IAudioPlayer MediaOverlayAudioPlayer
        {
            get => mediaOverlayAudioPlayer;
            set
            {
                if (object.Equals(mediaOverlayAudioPlayer, value)) return;
                mediaOverlayAudioPlayer = value;
                OnPropertyChanged();
            }
        }
        IAudioPlayer mediaOverlayAudioPlayer;

        /// <summary>
        /// Builds the overlay for a page from its SMIL file, loads the audio and polls the playhead
        /// to follow the spoken block. A page without an overlay file goes straight to the
        /// completion logic.
        /// </summary>
        async Task StartMediaOverlayPlayback(XPUBPage page)
        {
            if (page == null)
            {
                return;
            }
            else if (page == MediaOverlayCurrentPage && MediaOverlayAudioPlayer != null)
            {
                return;
            }

            if (CurrentPage != page)
            {
                await GoToPage(page);
            }

            // Any previous overlay player is stopped and detached before the new page is parsed,
            // and listeners are told that the highlight is gone.
            if (MediaOverlayAudioPlayer != null)
            {
                if (MediaOverlayAudioPlayer.IsPlaying) MediaOverlayAudioPlayer.Stop();
                MediaOverlayAudioPlayer = null;
                MediaOverlayCurrentBlock = null;
                MediaOverlayStatusChanged?.Invoke(this, EventArgs.Empty);
            }

            var blocks = new List<MediaOverlayBlock>();

            if (!string.IsNullOrEmpty(page.MediaOverlayFile))
            {
                var path = XPUBDocument.ResolveSymlink(page.MediaOverlayFile);
                var player = AudioManager.Current.CreateAudioPlayer();
                string audioPath = null;
                try
                {
                    var doc = XDocument.Load(FileManager.GetStream(path));
                    var ns = (XNamespace)"http://www.w3.org/ns/SMIL";
                    // Each par element under body/seq gives one block. A par without a text src or
                    // audio clip attributes throws, and the method returns without starting
                    // playback.
                    foreach (var par in doc.Root
                                            .Element(ns + "body")
                                            .Element(ns + "seq")
                                            .Descendants(ns + "par"))
                    {
                        var textId = par.Element(ns + "text").Attribute("src").Value;
                        var audio = par.Element(ns + "audio");
                        // Only the first audio src is used, resolved relative to the overlay
                        // file's folder. Every block is timed against that single audio file.
                        if (string.IsNullOrEmpty(audioPath))
                        {
                            audioPath = Path.Combine(Path.GetDirectoryName(page.MediaOverlayFile), audio.Attribute("src").Value);
                            if (!string.IsNullOrEmpty(audioPath))
                            {
                                audioPath = XPUBDocument.ResolveSymlink(audioPath);
                            }
                        }
                        // The DOM id is the part after "#", so "page.xhtml#p3" gives "p3". A src
                        // without "#" is used whole, because IndexOf returns -1.
                        var block = new MediaOverlayBlock
                        {
                            DOMElementId = textId.Substring(textId.IndexOf("#", StringComparison.InvariantCultureIgnoreCase) + 1),
                            ClipBegin = TimeSpan.Parse(audio.Attribute("clipBegin").Value),
                            ClipEnd = TimeSpan.Parse(audio.Attribute("clipEnd").Value)
                        };
                        blocks.Add(block);
                    }
                }
                catch (Exception)
                {
                    return;
                }

                // If the audio cannot be loaded, the player stays null, and the page is handled as
                // if it had no overlay.
                if (!string.IsNullOrEmpty(audioPath) && player.Load(audioPath))
                {
                    player.Volume = _mediaOverlayVolume;
                    MediaOverlayAudioPlayer = player;
                }
                else
                {
                    MediaOverlayAudioPlayer = null;
                }
            }

            MediaOverlayBlocks = blocks;
            MediaOverlayCurrentBlock = null;
            MediaOverlayCurrentPage = page;
            // The read-aloud mode is switched on even without audio, so the completion logic and
            // later page loads keep reading.
            MediaOverlayIsPlaying = true;

            MediaOverlayStatusChanged?.Invoke(this, EventArgs.Empty);

            if (MediaOverlayAudioPlayer != null)
            {
                MediaOverlayAudioPlayer.PlaybackEnded += OnPageMediaOverlayCompleted;
                MediaOverlayAudioPlayer.Play();
                UpdateMediaOverlayStatus();
                var thisPlayer = MediaOverlayAudioPlayer;
                // Polls every 100 ms. The timer stops when UpdateMediaOverlayStatus returns false,
                // when an exception is thrown, or when a different player, or none, has replaced
                // this one.
                Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
                {
                    try
                    {
                        if (MediaOverlayAudioPlayer != thisPlayer) return false;
                        return UpdateMediaOverlayStatus();
                    }
                    catch (Exception) { return false; }
                });
            }
            else
            {
                // The sender is this instance, not a player, so the automatic page turn at the end
                // of the handler is skipped. Only the facing-page step can advance.
                OnPageMediaOverlayCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs when overlay audio ends, or directly for a page without audio. It clears the
        /// player, then moves on to the second page of a spread, or to the next page when automatic
        /// page turning is enabled.
        /// </summary>
        async void OnPageMediaOverlayCompleted(object sender, EventArgs e)
        {
            MediaOverlayAudioPlayer = null;
            UpdateMediaOverlayStatus();
            // On an even left page with a following page, reading continues on the right page. If
            // that page has its own overlay, playback restarts there and the method ends.
            // Otherwise control falls through and may turn another page.
            if (IsFacingPages && (CurrentPageNumber % 2 == 0) && (Document.Current.Pages.Count > CurrentPageNumber))
            {
                await GoToNextPage();
                if (!string.IsNullOrEmpty(CurrentPage.MediaOverlayFile))
                {
                    StartMediaOverlayPlayback(CurrentPage);
                    return;
                }
            }

            if ((sender is IAudioPlayer) && (MediaOverlayTurnsPageAutomatically))
            {
                await GoToNextPage();
            }
        }

        /// <summary>
        /// Works out the block under the playhead and raises MediaOverlayStatusChanged only when it
        /// changes. The return value tells the polling timer whether to keep running.
        /// </summary>
        bool UpdateMediaOverlayStatus()
        {
            if (MediaOverlayAudioPlayer == null)
            {
                MediaOverlayCurrentBlock = null;
                MediaOverlayStatusChanged?.Invoke(this, EventArgs.Empty);
                return false;
            }

            var currentPos = TimeSpan.FromSeconds(MediaOverlayAudioPlayer.CurrentPosition);

            // The end is exclusive. With blocks [2s, 5s) and [5s, 8s), a position of exactly 5s
            // selects the second block. Gaps between blocks select no block.
            var currentBlock = MediaOverlayBlocks.FirstOrDefault(o => (currentPos >= o.ClipBegin) && (currentPos < o.ClipEnd));
            if (currentBlock != MediaOverlayCurrentBlock)
            {
                MediaOverlayCurrentBlock = currentBlock;
                MediaOverlayStatusChanged?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }

        /// <summary>
        /// Jumps overlay audio to the block with the given DOM id. This works only while read-aloud
        /// is on, and it first starts the overlay when the page differs or has no player.
        /// </summary>
        async Task SeekMediaOverlayPlayback(XPUBPage page, string blockId)
        {
            if (string.IsNullOrEmpty(blockId))
            {
                return;
            }
            else if (page == null)
            {
                return;
            }

            if (!MediaOverlayIsPlaying)
            {
                return;
            }

            if (MediaOverlayCurrentPage != page || MediaOverlayAudioPlayer == null)
            {
                await StartMediaOverlayPlayback(page);
            }

            if (MediaOverlayAudioPlayer == null)
            {
                return;
            }

            var block = MediaOverlayBlocks.FirstOrDefault((x) => blockId.Equals(x.DOMElementId));
            if (block == null)
            {
                return;
            }
            // Seeks to the block's start, in seconds. For example, a clipBegin of 0:00:01.5 seeks
            // to 1.5.
            MediaOverlayAudioPlayer?.Seek(block.ClipBegin.TotalSeconds);
        }

        /// <summary>
        /// Ends read-aloud mode completely. Clearing the player also ends the polling timer at its
        /// next tick.
        /// </summary>
        void StopMediaOverlayPlayback()
        {
            MediaOverlayAudioPlayer?.Stop();
            MediaOverlayIsPlaying = false;
            MediaOverlayCurrentBlock = null;
            MediaOverlayCurrentPage = null;
            MediaOverlayAudioPlayer = null;

            MediaOverlayStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The optional page comes from XPUB.StartStopReadAloud. Nothing starts while no page is
        /// current.
        /// </summary>
        void ToggleMediaOverlayPlayback(XPUBPage page = null)
        {
            if (MediaOverlayIsPlaying)
            {
                StopMediaOverlayPlayback();
            }
            else if (CurrentPage != null)
            {
                StartMediaOverlayPlayback(page ?? CurrentPage);
            }
        }

        #endregion

        #region Soundtrack

        IAudioPlayer SoundtrackAudioPlayer
        {
            get => soundtrackAudioPlayer;
            set
            {
                if (object.Equals(soundtrackAudioPlayer, value)) return;
                soundtrackAudioPlayer = value;
                OnPropertyChanged();
            }
        }
        IAudioPlayer soundtrackAudioPlayer;

        /// <summary>
        /// Switches the soundtrack on and plays the current page's file in a loop. A page without a
        /// soundtrack silences the old player but leaves the switch on, so a later page with a
        /// soundtrack plays again.
        /// </summary>
        void StartSoundtrackPlayback()
        {
            SoundtrackIsPlaying = true;
            SoundtrackPlaybackStatusChanged?.Invoke(this, EventArgs.Empty);

            var path = CurrentPage?.SoundtrackFile;
            if (!string.IsNullOrEmpty(path))
            {
                path = XPUBDocument.ResolveSymlink(path);
            }

            // A player already playing the resolved path keeps playing without a restart.
            if (SoundtrackAudioPlayer?.Source?.Equals(path) == true) return;
            // Passing false clears the old player without turning the soundtrack switch off.
            StopSoundtrackPlayback(false);

            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    var player = AudioManager.Current.CreateAudioPlayer();
                    if (player.Load(path))
                    {
                        SoundtrackAudioPlayer = player;
                        // The same volume scaling as SoundtrackVolume applies: the user's value
                        // times the rendition default.
                        player.Volume = _soundtrackVolume * (Document?.Current?.SoundtrackVolumeDefault ?? 1);
                        player.Loop = true;
                        player.Play();
                    }
                }
                catch (Exception)
                {
                    StopSoundtrackPlayback(false);
                }
            }
        }

        /// <summary>
        /// With the default switchOff, the user's choice is recorded as off and listeners are
        /// notified. Internal track changes pass false.
        /// </summary>
        void StopSoundtrackPlayback(bool switchOff = true)
        {
            SoundtrackAudioPlayer?.Stop();
            SoundtrackAudioPlayer = null;
            if (switchOff)
            {
                SoundtrackIsPlaying = false;
                SoundtrackPlaybackStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        void ToggleSoundtrackPlayback()
        {
            if (SoundtrackIsPlaying) StopSoundtrackPlayback();
            else if (CurrentPage != null) StartSoundtrackPlayback();
        }
        #endregion

        #region Event handlers

        void CloseReader()
        {
            ReaderShouldClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Asks all pages to pause their media, then after one second pauses the web server only if
        /// the app is still paused. A quick return to the app keeps the server running.
        /// </summary>
        async void OnAppBackgrounded(object sender, EventArgs e)
        {
            ExecuteJavascript("*", "window.XPUB.pauseAllMedia();");
            await Task.Delay(1000);
            if (App.IsPaused)
            {
                XReaderWebServer.Current?.Pause();
            }
        }

        /// <summary>
        /// Waits for the web server before telling the pages to resume their media.
        /// </summary>
        async void OnAppResume(object sender, EventArgs e)
        {
            await XReaderWebServer.AwaitUntilReady();
            ExecuteJavascript("*", "window.XPUB.resumeAllMedia();");
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Adds or removes the page's id only when that changes the set. It then re-derives
        /// CurrentBookmarks and saves the ids as a JSON array, for example "[12,40]". A request
        /// that changes nothing returns before anything is saved.
        /// </summary>
        protected void SetPageBookmark(XPUBPage page, bool value)
        {
            if (value && !BookmarkedPagesIds.Contains(page.PageId))
            {
                BookmarkedPagesIds.Add(page.PageId);
            }
            else if (!value && BookmarkedPagesIds.Contains(page.PageId))
            {
                BookmarkedPagesIds.Remove(page.PageId);
            }
            else
            {
                return;
            }

            // The list was changed in place, so it is assigned back to itself to run the setter.
            BookmarkedPagesIds = BookmarkedPagesIds; // setter updates the CurrentBookmarks
            ViewerManager.SetViewerPreference(ItemId, "bookmarks", Newtonsoft.Json.JsonConvert.SerializeObject(BookmarkedPagesIds));
        }

        /// <summary>
        /// Does nothing unless the rendition enables annotations. Otherwise it hides the main menu
        /// and shows the annotation controls on every page.
        /// </summary>
        protected void StartAnnotationMode()
        {
            if (Document?.Current?.UIEnableAnnotations != true)
            {
                return;
            }

            IsAnnotationModeActive = true;
            HideMainMenu?.Invoke(this, EventArgs.Empty);

            ExecuteJavascript("*", "$('.SCAnnotationControl').css('display', 'block'); $('.SCAnnotationControl').trigger('SCEventShow'); ");
        }

        /// <summary>
        /// The flag is always cleared, but the script to hide the controls is sent only when
        /// annotations are enabled.
        /// </summary>
        protected void StopAnnotationMode()
        {
            IsAnnotationModeActive = false;
            if (Document?.Current?.UIEnableAnnotations != true)
            {
                return;
            }

            ExecuteJavascript("*", "$('.SCAnnotationControl').css('display', 'none');");
        }

        /// <summary>
        /// Dispatches a message from a page. A registered custom handler can consume the message
        /// first. Any exception in the dispatch is swallowed, so a malformed message has no effect.
        /// </summary>
        protected async void HandleXPUBMessage(JsonRpcCall message)
        {
            try
            {
                // give an opportunity to custom handlers
                if (App.CustomActions.HandleXPUBMessage != null &&
                    App.CustomActions.HandleXPUBMessage(Document, message))
                {
                    // message handled, do not do anything
                    return;
                }

                // Every message is expected to carry the sending page's URL as its first
                // parameter. Replies and follow-ups are addressed to that page.
                string pageUrl = message.parameters[0];

                switch (message.method)
                {
                    case "XPUB.Ready":
                        try
                        {
                            PageLoading = false;
                            if (App.CurrentIdiom == App.Idiom.PubPlayer)
                            {
                                var uri = new Uri(pageUrl);
                                // The page number is the second-to-last URL segment without its
                                // slash. For example, ".../7/index.html" gives "7". If no page has
                                // that number, the number is used as the title.
                                var pageNumber = uri.Segments[uri.Segments.Count() - 2].Replace("/", "");
                                var pageTitle = Document.Current.Pages.FirstOrDefault((page) => page.Number == int.Parse(pageNumber))?.Title ?? pageNumber;
                                var parameters = new Dictionary<string, string>()
                                {
                                    { "viewerId", ViewerIdentifier },
                                    { "page", ItemId + "_" + pageNumber },
                                    { "itemId", ItemId},
                                    { "pageNumber", pageNumber },
                                    { "pageTitle", pageTitle },
                                    { "languageCode", Document.Current.LanguageCode},
                                    { "rendition", string.Format("{0}x{1}", Document.Current.Width, Document.Current.Height) },
                                    { "screen", string.Format("{0}x{1}", ReaderViewWidth, ReaderViewHeight) },
                                };
                                Analytics.Current.TrackEvent("viewer_page_load", parameters);
                                Analytics.Current.TrackPage("reader", ItemId + "/" + pageNumber);
                            }
                            // Builds a table of contents for the page script with a start and end
                            // page for each entry.
                            List<LmsTocEntry> toc = Document.Current.Toc.Select(page => new LmsTocEntry()
                            {
                                Title = page.Title,
                                StartPage = page.Number
                            }).ToList();
                            // If the first entry does not start at page 1, an untitled entry from
                            // page 1 is inserted. With starts 3 and 9 in 12 pages, the ranges
                            // become 1–2, 3–8 and 9–12.
                            if (toc.Count == 0 || toc[0].StartPage > 1)
                            {
                                toc.Insert(0, new LmsTocEntry()
                                {
                                    Title = "",
                                    StartPage = 1,
                                });
                            }
                            for (var i = 0; i < toc.Count; i++)
                            {
                                if (i == toc.Count - 1)
                                {
                                    toc[i].EndPage = Document.Current.Pages.Count;
                                }
                                else
                                {
                                    toc[i].EndPage = toc[i + 1].StartPage - 1;
                                }
                            }
                            ExecuteJavascript(pageUrl, "window.elratia.project.toc = " + JsonConvert.SerializeObject(toc) + ";");
                            if (App.CurrentIdiom == App.Idiom.PubPlayer && App.CustomActions.XReaderBeforePageLoad != null)
                            {
                                App.CustomActions.XReaderBeforePageLoad.Execute((this, pageUrl));
                            }
                            PageLoaded?.Invoke(this, EventArgs.Empty);
                        }
                        catch (System.Exception e)
                        {
                            Analytics.Current.TrackError(e, new Dictionary<string, string>() { { "message.method", message.method } });
                        }
                        // These steps run even if the block above threw. A search that is still
                        // active is re-applied to the newly loaded page.
                        if (!string.IsNullOrWhiteSpace(CurrentSearchPattern)) ExecuteJavascript(pageUrl, "window.XPUB.find(" + JsonConvert.SerializeObject(CurrentSearchPattern) + ");");
                        if (App.CurrentIdiom == App.Idiom.PubPlayer && App.CustomActions.XReaderAfterPageLoad != null)
                        {
                            App.CustomActions.XReaderAfterPageLoad.Execute((this, pageUrl));
                        }
                        // Keeps read-aloud going after a load. A page that already has its overlay
                        // player is left alone by StartMediaOverlayPlayback. A left page without
                        // overlay advances to a right page that has one.
                        if (MediaOverlayIsPlaying)
                        {
                            if (pageUrl == CurrentPage.Url)
                            {
                                StartMediaOverlayPlayback(CurrentPage);
                            }
                            else if (IsFacingPages && (CurrentPageNumber % 2 == 0) && string.IsNullOrEmpty(CurrentPage.MediaOverlayFile))
                            {
                                if (Document.Current.Pages.Count > CurrentPageNumber && !string.IsNullOrEmpty(Document.Current.Pages[CurrentPageNumber].MediaOverlayFile))
                                {
                                    await GoToNextPage();
                                    StartMediaOverlayPlayback(CurrentPage);
                                }
                            }
                        }
                        break;

                    case "XPUB.SeekReadaloud":
                        // The page is looked up by exact URL. If nothing matches,
                        // SeekMediaOverlayPlayback receives null and does nothing.
                        var pageWhereSeek = Document.Current.Pages.FirstOrDefault((p) => p.Url.Equals(pageUrl));
                        var blockId = message.parameters[1];
                        SeekMediaOverlayPlayback(pageWhereSeek, blockId);
                        break;

                    case "XPUB.OpenUrl":
                        var url = message.parameters[1];
                        // The third parameter is compared case-insensitively, so "True" also opens
                        // the link in the system browser.
                        var openExternally = message.parameters[2].ToLower() == "true";

                        if (openExternally)
                        {
                            try
                            {
                                Device.OpenUri(new Uri(url));
                            }
                            catch (System.Exception) { }
                            break;
                        }

                        // Relative links are resolved against the sending page's URL before being
                        // matched to a page.
                        if (url.StartsWith("./") || url.StartsWith("../"))
                        {
                            url = new Uri(new Uri(pageUrl), url).AbsoluteUri;
                        }

                        var destPage = Document.Current.Pages.FirstOrDefault((p) => p.Url.Equals(url));
                        if (destPage != null)
                        {
                            await GoToPage(destPage);
                            break;
                        }

                        // An absolute URL on the same scheme and host that matches no page is
                        // ignored. Any other URL opens in a modal in-app browser.
                        var urlToDocument = new Uri(url);
                        var urlFromDocument = new Uri(pageUrl);
                        if ((urlToDocument.Scheme == urlFromDocument.Scheme) && (urlToDocument.Host == urlFromDocument.Host))
                        {
                            // internal absolute URL
                            break;
                        }

                        await UIManager.Current.PushModalWebBrowser(url);
                        break;

                    case "XPUB.PlayAudio":
                        var audioFile = message.parameters[1];
                        // Unlike XPUB.OpenUrl, this comparison is case-sensitive, so only the
                        // exact lowercase "true" replays the clip from the start.
                        var playFromBeginning = message.parameters[2].Equals("true");
                        var audioPageElementId = message.parameters[3];
                        PlayPageAudio(pageUrl, audioFile, playFromBeginning, audioPageElementId);
                        break;

                    case "XPUB.InitDeviceMotion":
                        StartDeviceMotionMonitoring();
                        break;

                    case "XPUB.OpenMenu":
                        DisplayMainMenu?.Invoke(this, EventArgs.Empty);
                        break;

                    case "XPUB.OpenLocalizationsMenu":
                        DisplayLocalizationSettings?.Invoke(this, EventArgs.Empty);
                        break;

                    case "XPUB.StartStopReadAloud":
                        XPUBPage pageWhereToggle = Document.Current.Pages.FirstOrDefault((p) => p.Url == pageUrl);
                        ToggleMediaOverlayPlayback(pageWhereToggle);
                        break;

                    case "XPUB.StartReadAloud":
                        XPUBPage pageWhereStart = Document.Current.Pages.FirstOrDefault((p) => p.Url == pageUrl);
                        StartMediaOverlayPlayback(pageWhereStart);
                        break;

                    case "XPUB.StopReadAloud":
                        StopMediaOverlayPlayback();
                        break;

                    case "XPUB.StartSoundtrack":
                        StartSoundtrackPlayback();
                        break;

                    case "XPUB.StopSoundtrack":
                        StopSoundtrackPlayback();
                        break;

                    case "XPUB.ToggleSoundtrack":
                        ToggleSoundtrackPlayback();
                        break;

                    case "XPUB.StartAnnotationMode":
                        StartAnnotationMode();
                        break;

                    case "XPUB.StopAnnotationMode":
                        StopAnnotationMode();
                        break;

                    case "XPUB.lmsTrackEvent":
                        try
                        {
                            var eventLog = JsonConvert.DeserializeObject<LmsService.EventLog>(message.parameters[1]);
                            LmsService.Current.TrackEvent(eventLog);
                        }
                        catch (Exception)
                        {}
                        break;

                    case "XPUB.Close":
                        CloseReader();
                        break;

                    // Answers through the page script's callback with the call id. The reply
                    // carries the cover image (an empty string if the item has none) or an error
                    // text. Without a callback name or exactly two parameters, no reply is sent.
                    case "XPUB.GetProductCover":
                        if (string.IsNullOrWhiteSpace(message.callbackFn)) break;
                        if (message.parameters.Count != 2) break;

                        var callId = message.id;

                        CatalogItem catalogItem = CatalogManager.GetItem(message.parameters[1]);
                        if (catalogItem != null)
                        {
                            ExecuteJavascript("/", $"xreader.invokeAppCallback({callId}, {JsonConvert.SerializeObject(catalogItem?.CoverImage ?? "")}, null);");
                        }
                        else
                        {
                            ExecuteJavascript("/", $"xreader.invokeAppCallback({callId}, null, 'product not found');");
                        }
                        break;

                    case "XPUB.OpenProductDetails":
                        // The second parameter is the catalog item id. An unknown id is reported
                        // to the sending page's console.
                        if (message.parameters.Count != 2) break;

                        CatalogItem catalogItemToOpen = CatalogManager.GetItem(message.parameters[1]);
                        if (catalogItemToOpen != null)
                        {
                            await UIManager.Current.PresentDetailPage(catalogItemToOpen);
                        }
                        else
                        {
                            ExecuteJavascript(pageUrl, "console.error('product not found');");
                        }
                        break;
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region IDisposable
        bool disposedValue;
        /// <summary>
        /// Cleanup runs at most once and only when Dispose is called explicitly. It detaches the
        /// app lifecycle handlers, stops all three audio sources and motion tracking, and purges
        /// the document.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    App.Resumed -= OnAppResume;
                    App.Backgrounded -= OnAppBackgrounded;

                    StopNativeInteractivity();
                    StopMediaOverlayPlayback();
                    StopSoundtrackPlayback();

                    Document.Purge();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
