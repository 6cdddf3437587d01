/*
 * Holds the state that an HTML reader page binds to, and turns reader settings into bindable
 * values. The constructor sets defaults from the theme and App.Config. LoadDocument then looks up
 * the catalog item and stores the payload path and URL. When the unzipped payload holds a
 * pubpackage.json with a viewerSettings object, it overrides colors, splash image, toolbar mode,
 * safe insets and orientations from it. Every setter raises PropertyChanged only on a real change,
 * and requests the page must act on (closing, hiding the menu, running JavaScript) leave through
 * events; the App event subscriptions made at construction are removed by Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
    public class HtmlViewerPageViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by CloseReader, which runs from CloseReaderCommand or from a script message whose
        /// method is exactly "CloseReader".
        /// </summary>
        public event EventHandler? ReaderShouldClose;

        /// <summary>
        /// Raised by ExecuteJavascript with the target page URL and the script as a tuple; this
        /// view model runs no script itself and leaves that to whoever handles the event.
        /// </summary>
        public event EventHandler<(string pageUrl, string js)>? ShouldExecuteJavascriptOnPage;

        public event EventHandler<bool>? NavigationChanged;

        public event EventHandler? DisplayMainMenu;

        /// <summary>
        /// Raised by HideMenu.
        /// </summary>
        public event EventHandler? HideMainMenu;

        public string HtmlPayloadPath
        {
            get => _htmlPayloadPath;
            private set
            {
                // The comparison ignores letter case, so assigning a path that differs only in
                // case keeps the old string and raises no PropertyChanged; the URL, session token
                // and item id setters follow the same rule.
                if (string.Equals(_htmlPayloadPath, value, StringComparison.OrdinalIgnoreCase)) return;
                
                _htmlPayloadPath = value;
                OnPropertyChanged();
            }
        }

        public string HtmlPayloadUrl
        {
            get => _htmlPayloadUrl;
            private set
            {
                if (string.Equals(_htmlPayloadUrl, value, StringComparison.OrdinalIgnoreCase)) return;
                
                _htmlPayloadUrl = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The constructor fills this with a fresh GUID string, so each view model instance starts
        /// with its own token.
        /// </summary>
        public string SessionToken
        {
            get => _sessionToken;
            set
            {
                if (string.Equals(_sessionToken, value, StringComparison.OrdinalIgnoreCase)) return;
                
                _sessionToken = value;
                OnPropertyChanged();
            }
        }

        public string ItemId
        {
            get => _itemId;
            private set
            {
                if (string.Equals(_itemId, value, StringComparison.OrdinalIgnoreCase)) return;
                
                _itemId = value;
                OnPropertyChanged();
            }
        }

        public CatalogItem Item
        {
            get => _item;
            private set
            {
                if (Equals(_item, value)) return;
                
                _item = value;
                OnPropertyChanged();
            }
        }
        
        public bool IsLoadingIndicatorVisible
        {
            get => _isLoadingIndicatorVisible;
            private set
            {
                if (_isLoadingIndicatorVisible == value) return;
                
                _isLoadingIndicatorVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stays at its default of 0 until the timer in ShowLoadingIndicatorDeferred sets it.
        /// </summary>
        public double LoadingIndicatorOpacity
        {
            get => _loadingIndicatorOpacity;
            private set
            {
                if (_loadingIndicatorOpacity == value) return;
            
                _loadingIndicatorOpacity = value;
                OnPropertyChanged();
            }
        }

        public Color AccentColor
        {
            get => _accentColor;
            private set
            {
                if (_accentColor == value) return;
                
                _accentColor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read on each access, so it reflects whatever ThemeManager.DefaultTheme is at that
        /// moment.
        /// </summary>
        private ThemeManager Theme => ThemeManager.DefaultTheme;

        private bool ReaderLoaded
        {
            get => _readerLoaded;
            set
            {
                if (_readerLoaded == value) return;
                
                _readerLoaded = value;
                OnPropertyChanged();
            }
        }

        public bool IsToolbarModeFixed
        {
            get => _isToolbarModeFixed;
            set
            {
                if (_isToolbarModeFixed == value) return;
                
                _isToolbarModeFixed = value;
                OnPropertyChanged();
            }
        }

        public bool IsToolbarModeFloating
        {
            get => _isToolbarModeFloating;
            set
            {
                if (_isToolbarModeFloating == value) return;
                
                _isToolbarModeFloating = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Together with FloatingToolbarVerticalOptions this places a floating toolbar in a corner;
        /// within this class both are written only by SetToolbarMode.
        /// </summary>
        public LayoutOptions FloatingToolbarHorizontalOptions
        {
            get => _floatingToolbarHorizontalOptions;
            set
            {
                if (_floatingToolbarHorizontalOptions.Equals(value)) return;
                
                _floatingToolbarHorizontalOptions = value;
                OnPropertyChanged();
            }
        }

        public LayoutOptions FloatingToolbarVerticalOptions
        {
            get => _floatingToolbarVerticalOptions;
            set
            {
                if (_floatingToolbarVerticalOptions.Equals(value)) return;
                
                _floatingToolbarVerticalOptions = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Which screen edges keep the safe area; it starts from App.Config and can be overridden
        /// per side by the package's safeInsets.
        /// </summary>
        public (bool Left, bool Top, bool Right, bool Bottom) IsSafeInsetsEnabled
        {
            get => _isSafeInsetsEnabled;
            set
            {
                if (_isSafeInsetsEnabled.Equals(value)) return;
                
                _isSafeInsetsEnabled = value;
                OnPropertyChanged();
            }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (_backgroundColor == value) return;
                
                _backgroundColor = value;
                OnPropertyChanged();
            }
        }

        public Color SplashBackgroundColor
        {
            get => _splashBackgroundColor;
            set
            {
                if (_splashBackgroundColor == value) return;
                
                _splashBackgroundColor = value;
                OnPropertyChanged();
            }
        }

        public bool UseFullscreenSplash
        {
            get => _useFullscreenSplash;
            set
            {
                if (_useFullscreenSplash == value) return;
                
                _useFullscreenSplash = value;
                OnPropertyChanged();
            }
        }

        public ImageSource SplashImage
        {
            get => _splashImage;
            private set
            {
                if (Equals(_splashImage, value)) return;
                
                _splashImage = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Both orientation flags start as true and change only when the package has an
        /// orientations object.
        /// </summary>
        public bool IsPortraitOrientationSupported
        {
            get => _isPortraitOrientationSupported;
            set
            {
                if (_isPortraitOrientationSupported == value) return;
                
                _isPortraitOrientationSupported = value;
                OnPropertyChanged();
            }
        }
        
        public bool IsLandscapeOrientationSupported
        {
            get => _isLandscapeOrientationSupported;
            set
            {
                if (_isLandscapeOrientationSupported == value) return;
                
                _isLandscapeOrientationSupported = value;
                OnPropertyChanged();
            }
        }
        
        public Command? CloseReaderCommand 
        { 
            get => _closeReaderCommand; 
            protected set
            {
                if (Equals(_closeReaderCommand, value)) return;
                
                _closeReaderCommand = value;
                OnPropertyChanged();
            }
        }
        
        public Command<JsonRpcCall>? HandleJavascriptMessageCommand 
        { 
            get => _handleJavascriptMessageCommand; 
            set
            {
                if (Equals(HandleJavascriptMessageCommand, value)) return;
                
                _handleJavascriptMessageCommand = value;
                OnPropertyChanged();
            }
        }

        private string _htmlPayloadPath;
        private string _htmlPayloadUrl;
        private string _sessionToken;
        private string _itemId;
        private CatalogItem _item;
        private bool _isLoadingIndicatorVisible;
        private double _loadingIndicatorOpacity;
        private Color _accentColor;
        private bool _readerLoaded;
        private bool _isToolbarModeFixed;
        private bool _isToolbarModeFloating;
        private LayoutOptions _floatingToolbarHorizontalOptions;
        private LayoutOptions _floatingToolbarVerticalOptions;
        private bool _useFullscreenSplash;
        private ImageSource _splashImage;
        private Command? _closeReaderCommand;
        private Command<JsonRpcCall>? _handleJavascriptMessageCommand;
        /// <summary>
        /// These defaults are read from App.Config when the instance is created; LoadDocument may
        /// replace them for each document.
        /// </summary>
        private (bool left, bool top, bool right, bool bottom) _isSafeInsetsEnabled = (left: App.Config.Reader.HtmlViewer.SafeArea.Left, top: App.Config.Reader.HtmlViewer.SafeArea.Top, right: App.Config.Reader.HtmlViewer.SafeArea.Right, bottom: App.Config.Reader.HtmlViewer.SafeArea.Bottom);
        private Color _backgroundColor = App.Config.Reader.HtmlViewer.BackgroundColor;
        private Color _splashBackgroundColor = App.Config.Reader.HtmlViewer.SplashBackgroundColor;
        private bool _isPortraitOrientationSupported = true;
        private bool _isLandscapeOrientationSupported = true;

        public HtmlViewerPageViewModel()
        {
            CloseReaderCommand = new Command(CloseReader);
            HandleJavascriptMessageCommand = new Command<JsonRpcCall>(HandleJavascriptMessage);
            SessionToken = Guid.NewGuid().ToString();
            
            AccentColor = Theme.GetColor("text.link.color");
            
            // Applying the configured mode here gives a document without a toolbar setting a valid
            // mode; LoadDocument may apply another later.
            SetToolbarMode(App.Config.Reader.HtmlViewer.ToolbarMode);
            
            // These subscriptions stay in place until Dispose removes them.
            App.Resumed += OnAppResume;
            App.Backgrounded += OnAppBackgrounded;
        }

        /// <summary>
        /// Item is read first because SplashImage starts as its cover image. Each later setting
        /// overrides only when its key exists, so a missing pubpackage.json or an empty
        /// viewerSettings leaves the constructor defaults and the cover splash in place.
        /// </summary>
        public async Task LoadDocument(string itemId, string htmlPayloadPath, string htmlPayloadUrl)
        {
            Item = CatalogManager.GetItem(itemId, null);
            ItemId = itemId;
            HtmlPayloadPath = htmlPayloadPath;
            HtmlPayloadUrl = htmlPayloadUrl;
            SplashImage = Item.CoverImageSource;

            if (FileManager.TryGetFileInUnzippedFolder(htmlPayloadPath, "pubpackage.json", out var packageMetadataFilePath))
            {
                // SelectToken returns null for an absent key, and every check below relies on that
                // to skip settings the package does not give.
                var packageMetadata = JObject.Parse(FileManager.ReadLocalFile(packageMetadataFilePath));
                var viewerSettings = packageMetadata.SelectToken("viewerSettings");

                if (viewerSettings != null)
                {
                    if (viewerSettings.SelectToken("backgroundColor") != null)
                    {
                        // The value is read as a string and parsed as a hex color, for example
                        // "#202020".
                        BackgroundColor = Color.FromHex((string) viewerSettings.SelectToken("backgroundColor"));
                    }

                    if (viewerSettings.SelectToken("splashBackgroundColor") != null)
                    {
                        SplashBackgroundColor = Color.FromHex((string) viewerSettings.SelectToken("splashBackgroundColor"));
                    }

                    if (viewerSettings.SelectToken("splashImage") != null)
                    {
                        try
                        {
                            // The image path is taken relative to the folder holding
                            // pubpackage.json: "img/splash.png" next to pkg/pubpackage.json
                            // resolves to pkg/img/splash.png.
                            var imagePath = Path.Combine(Path.GetDirectoryName(packageMetadataFilePath), (string)viewerSettings.SelectToken("splashImage"));
                            // A null read keeps the cover image, yet UseFullscreenSplash is still
                            // set on the next line; only an exception skips both.
                            SplashImage = FileManager.ReadLocalImage(imagePath) ?? SplashImage;
                            UseFullscreenSplash = true;
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    if (viewerSettings.SelectToken("toolbar") != null)
                    {
                        // The value is lowercased before matching, so "FloatingTopRight" and
                        // "floatingtopright" both select FloatingTopRight. Unrecognized text such
                        // as "sidebar" falls back to the App.Config mode, not to the current one.
                        var mode = (string)viewerSettings.SelectToken("toolbar") switch
                        {
                            var s when s.ToLowerInvariant() == "popup" => ReaderToolbarMode.PopUp,
                            var s when s.ToLowerInvariant() == "fixed" => ReaderToolbarMode.Fixed,
                            var s when s.ToLowerInvariant() == "floatingtopleft" => ReaderToolbarMode.FloatingTopLeft,
                            var s when s.ToLowerInvariant() == "floatingtopright" => ReaderToolbarMode.FloatingTopRight,
                            var s when s.ToLowerInvariant() == "floatingbottomleft" => ReaderToolbarMode.FloatingBottomLeft,
                            var s when s.ToLowerInvariant() == "floatingbottomright" => ReaderToolbarMode.FloatingBottomRight,
                            var s when s.ToLowerInvariant() == "none" => ReaderToolbarMode.None,
                            
                            _ => App.Config.Reader.HtmlViewer.ToolbarMode
                        };
                        
                        SetToolbarMode(mode);
                    }
                    
                    if (viewerSettings.SelectToken("safeInsets") != null)
                    {
                        // Each side takes the package value if present and otherwise the
                        // App.Config default, not the current value. For example, safeInsets
                        // {"top": false} gives top false and the other three sides from config.
                        IsSafeInsetsEnabled = (
                            left: (bool?) viewerSettings.SelectToken("safeInsets.left") ?? App.Config.Reader.HtmlViewer.SafeArea.Left,
                            top: (bool?) viewerSettings.SelectToken("safeInsets.top") ?? App.Config.Reader.HtmlViewer.SafeArea.Top,
                            right: (bool?) viewerSettings.SelectToken("safeInsets.right") ?? App.Config.Reader.HtmlViewer.SafeArea.Right,
                            bottom: (bool?) viewerSettings.SelectToken("safeInsets.bottom") ?? App.Config.Reader.HtmlViewer.SafeArea.Bottom
                        );
                    }

                    if (viewerSettings.SelectToken("orientations") != null)
                    {
                        // A missing key counts as supported, so an orientations object without
                        // either key enables both; nothing here stops both from being set to
                        // false.
                        IsPortraitOrientationSupported = (bool?) viewerSettings.SelectToken("orientations.portrait") ?? true;
                        IsLandscapeOrientationSupported = (bool?) viewerSettings.SelectToken("orientations.landscape") ?? true;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the indicator at once, and one second later sets its opacity from the visibility
        /// at that moment: 1 if it is still visible, 0 if it was hidden by then.
        /// </summary>
        void ShowLoadingIndicatorDeferred()
        {
            IsLoadingIndicatorVisible = true;

            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                try
                {
                    LoadingIndicatorOpacity = IsLoadingIndicatorVisible ? 1 : 0;
                }
                catch (Exception e)
                {
                }
                // Returning false stops the timer, so the callback fires only once.
                return false;
            });
        }

        public void HideMenu()
        {
            HideMainMenu?.Invoke(this, EventArgs.Empty);
        }

        public void ExecuteJavascript(string pageUrl, string js)
        {
            ShouldExecuteJavascriptOnPage?.Invoke(this, (pageUrl, js));
        }

        /// <summary>
        /// Derives all four toolbar properties from one mode. FloatingTopRight, for example, gives
        /// Fixed false, Floating true, horizontal End (not a left mode) and vertical Start (a top
        /// mode). Non-floating modes set both layout options to End, and PopUp and None leave both
        /// flags false.
        /// </summary>
        private void SetToolbarMode(ReaderToolbarMode mode)
        {
            IsToolbarModeFixed = mode == ReaderToolbarMode.Fixed;
            IsToolbarModeFloating = mode == ReaderToolbarMode.FloatingTopLeft || 
                mode == ReaderToolbarMode.FloatingTopRight || 
                mode == ReaderToolbarMode.FloatingBottomLeft || 
                mode == ReaderToolbarMode.FloatingBottomRight;

            FloatingToolbarHorizontalOptions = mode == ReaderToolbarMode.FloatingTopLeft || 
                mode == ReaderToolbarMode.FloatingBottomLeft ? LayoutOptions.Start : LayoutOptions.End;

            FloatingToolbarVerticalOptions = mode == ReaderToolbarMode.FloatingTopLeft || 
                mode == ReaderToolbarMode.FloatingTopRight ? LayoutOptions.Start : LayoutOptions.End;
        }

        private void CloseReader()
        {
            ReaderShouldClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pauses the shared web server only if App.IsPaused is true when the event arrives; a null
        /// Current makes this a no-op.
        /// </summary>
        private void OnAppBackgrounded(object sender, EventArgs e)
        {
            if (App.IsPaused)
            {
                XReaderWebServer.Current?.Pause();
            }
        }

        /// <summary>
        /// On resume this waits for XReaderWebServer to report ready, and does nothing further
        /// after the wait.
        /// </summary>
        private async void OnAppResume(object sender, EventArgs eventArgs)
        {
            await XReaderWebServer.AwaitUntilReady();
        }

        /// <summary>
        /// Only the method name "CloseReader" is acted on, matched case-sensitively; any other
        /// method passes through without effect.
        /// </summary>
        protected async void HandleJavascriptMessage(JsonRpcCall message)
        {
            try
            {
                if (message.method == "CloseReader")
                {
                    CloseReader();
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// disposedValue turns repeated calls into no-ops. The App events hold references to these
        /// handlers, so removing them is what stops App from reaching this instance after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    App.Resumed -= OnAppResume;
                    App.Backgrounded -= OnAppBackgrounded;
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
