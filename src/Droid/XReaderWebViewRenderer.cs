/*
 * Hosts app pages in an Android WebView for Xamarin.Forms HybridWebView elements, and adds a
 * themed slider effect, a typeface cache and an entry scroll workaround. On a new element, the
 * renderer builds and configures a WebView, loads about:blank first, and hands the element's
 * InitialUrl to its WebViewClient. The client loads that URL only once the blank page finishes.
 * Element events route load, script-injection and reload requests onto the main thread. Page
 * JavaScript calls back through the jsBridge object into the element. Chrome-client fullscreen
 * state defers reloads until fullscreen video ends. DestroyWebView undoes the wiring and sets a
 * flag so the next element gets a fresh WebView.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.Views;
using Android.Webkit;
using Java.Interop;
using ValroVan;
using ValroVan.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using WebView = Android.Webkit.WebView;
using Plugin.CurrentActivity;
using Android.OS;
using Xamarin.Essentials;
using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(XReaderWebViewRenderer))]
[assembly: ExportEffect(typeof(ThemedSliderEffect), "ThemedSliderEffect")]
namespace ValroVan.Droid {
    public class XReaderWebViewRenderer : ViewRenderer<HybridWebView, WebView> {
        public XReaderWebViewRenderer(Context context) : base(context) { }
        /// <summary>
        /// Set by DestroyWebView and cleared after a new WebView is built; it stops a second
        /// teardown and forces a rebuild when a destroyed Control is still attached.
        /// </summary>
        bool destroyed = false;

        XReaderWebViewClient WebClient {
            get;
            set;
        }
        XReaderWebViewChromeClient WebChromeClient {
            get;
            set;
        }
        /// <summary>
        /// Records a reload that OnReload skipped because a video was fullscreen;
        /// OnExitedFullscreen consumes it.
        /// </summary>
        bool ShouldReloadOnExitFullscreen {
            get;
            set;
        }

        /// <summary>
        /// Teardown of the old element runs before setup of the new one, so a replaced element
        /// loses its handlers and its WebView. Handlers are attached to every new element, even
        /// when the existing Control is reused.
        /// </summary>
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<HybridWebView> e) {
            base.OnElementChanged(e);

            if (e.OldElement != null) {
                DestroyWebView(e.OldElement);
            }

            if (e.NewElement != null) {
                // A Control left over after DestroyWebView is unusable, so the destroyed flag
                // forces a new WebView as well as the null case.
                if (Control == null || destroyed) {
                    var webView = new WebView(Context);
                    webView.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                    webView.Settings.JavaScriptEnabled = true;
                    webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                    webView.Settings.AllowFileAccess = true;
                    // Hardware layer with a transparent background lets the Forms page behind show
                    // through the web content.
                    webView.SetLayerType(LayerType.Hardware, null);
                    webView.SetBackgroundColor(Xamarin.Forms.Color.Transparent.ToAndroid());

                    if (Element is HtmlViewerWebView) {
                        WebClient = new HtmlViewerWebViewClient(this);
                    } else {
                        WebClient = new XReaderWebViewClient(this);
                    }
                    // The initial URL is held by the client rather than loaded here; it loads only
                    // after the about:blank load below finishes.
                    WebClient.AutoLoadWhenReady = Element.InitialUrl;
                    webView.SetWebViewClient(WebClient);
                    WebChromeClient = new XReaderWebViewChromeClient();
                    webView.SetWebChromeClient(WebChromeClient);

                    // 100 means 100 percent, so the page starts unscaled.
                    webView.SetInitialScale(100);

                    // Setting text zoom to 100 helps with TalkBack
                    webView.Settings.TextZoom = 100;

                    webView.Settings.SetRenderPriority(WebSettings.RenderPriority.High);

                    // Allow multiple windows
                    webView.Settings.SetSupportMultipleWindows(true);

                    // Disable zoom controls
                    webView.Settings.DisplayZoomControls = false;
                    // Built-in zoom stays on so pinch zooming works; with DisplayZoomControls
                    // false the on-screen zoom buttons are hidden.
                    webView.Settings.BuiltInZoomControls = true;
                    webView.Settings.UseWideViewPort = true;
                    webView.Settings.MediaPlaybackRequiresUserGesture = false;

                    webView.Settings.DomStorageEnabled = true;
                    webView.Settings.AllowFileAccessFromFileURLs = true;
                    webView.Settings.AllowUniversalAccessFromFileURLs = true;
                    // The web server module's mandatory token is appended, so the platform's
                    // default user agent is kept in front of it.
                    webView.Settings.UserAgentString += " " + XReaderWebServerModule.MandatoryUserAgent;
                    // The name must match the jsBridge object that the injected script calls and
                    // that the teardown paths remove.
                    webView.AddJavascriptInterface(new JSBridge(this), "jsBridge");
                    webView.SetAccessibilityDelegate(new Android.Views.View.AccessibilityDelegate());
                    SetNativeControl(webView);
                    destroyed = false;

                    // This blank load is the one that makes the client ready; it passes
                    // LoadContentFrom's check because about:blank is always allowed.
                    LoadContentFrom(this, "about:blank");
                }
                Element.OnLoadContent += LoadContent;
                Element.OnLoadContentFrom += LoadContentFrom;
                Element.OnInjectJavaScript += InjectJavascript;
                Element.ShouldReload += OnReload;
                WebChromeClient.ExitedFullscreen += OnExitedFullscreen;
            }
        }

        /// <summary>
        /// DestroyWebView is guarded by the destroyed flag, so a Dispose after an element change
        /// does no second teardown.
        /// </summary>
        protected override void Dispose(bool disposing) {
            DestroyWebView(Element);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each stage has its own try block so a failure in one, such as a null chrome client,
        /// still lets the later stages and the final flag run.
        /// </summary>
        void DestroyWebView(HybridWebView element) {
            if (destroyed) return;

            try {
                WebChromeClient.ExitedFullscreen -= OnExitedFullscreen;
            } catch (Exception) { }

            try {
                element.OnLoadContent -= LoadContent;
                element.OnLoadContentFrom -= LoadContentFrom;
                element.OnInjectJavaScript -= InjectJavascript;
                element.ShouldReload -= OnReload;
                element.Cleanup();
            } catch (Exception) { }

            try {
                Control.RemoveJavascriptInterface("jsBridge");
                Control.SetWebViewClient(null);
                WebClient = null;
                Control.SetWebChromeClient(null);
                WebChromeClient = null;

                // The WebView is paused and detached before Destroy, and its clients are cleared
                // first so no callback reaches the renderer during teardown.
                Control.OnPause();
                Control.RemoveFromParent();
                Control.RemoveAllViews();
                Control.Destroy();
            } catch (Exception) { }
            destroyed = true;
        }

        /// <summary>
        /// Any URI other than about:blank is dropped, not queued, while the client is not yet
        /// ready; the initial URL goes through AutoLoadWhenReady instead.
        /// </summary>
        void LoadContentFrom(object sender, string uri) {
            Device.BeginInvokeOnMainThread(() => {
                if (Control == null) return;
                if (uri == "about:blank" || WebClient.IsReady)
                    Control.LoadUrl(uri);
            });
        }

        /// <summary>
        /// The content is loaded as UTF-8 HTML against the given base URI, so relative links
        /// resolve against it; the history URL is left null.
        /// </summary>
        void LoadContent(object sender, HybridWebView.LoadContentEventArgs contentArgs) {
            Device.BeginInvokeOnMainThread(() => {
                if (Control == null) return;
                Control.LoadDataWithBaseURL(contentArgs.BaseUri, contentArgs.Content, "text/html", "UTF-8", null);
            });
        }

        /// <summary>
        /// Script results are ignored, and errors thrown while evaluating, for example on a
        /// torn-down view, are swallowed.
        /// </summary>
        void InjectJavascript(object sender, string script) {
            Device.BeginInvokeOnMainThread(() => {
                try {
                    if (Control == null) return;
                    Control.EvaluateJavascript(script, null);
                } catch (Exception) { }
            });
        }

        /// <summary>
        /// Reloading while a video is fullscreen would drop the custom view, so the request is
        /// remembered and replayed by OnExitedFullscreen.
        /// </summary>
        void OnReload(object sender, EventArgs e) {
            if (Control == null) return;

            if (WebChromeClient?.IsFullscreen ?? false) {
                ShouldReloadOnExitFullscreen = true;
                return;
            }
            Control.LoadUrl(Control.Url);
        }

        void OnExitedFullscreen(object sender, EventArgs e) {
            // The flag is cleared before OnReload runs; the chrome client has already set
            // IsFullscreen false, so this call reloads instead of deferring again.
            if (ShouldReloadOnExitFullscreen) {
                ShouldReloadOnExitFullscreen = false;
                OnReload(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exposed to page JavaScript as jsBridge. It holds the renderer only weakly, so the
        /// Java-side object does not keep a disposed renderer alive.
        /// </summary>
        public class JSBridge : Java.Lang.Object {
            readonly WeakReference<XReaderWebViewRenderer> hybridWebViewRenderer;

            public JSBridge(XReaderWebViewRenderer hybridRenderer) {
                hybridWebViewRenderer = new WeakReference<XReaderWebViewRenderer>(hybridRenderer);
            }

            /// <summary>
            /// Android calls JavascriptInterface methods on a background thread, so the action is
            /// marshalled to the main thread. Empty data, or a renderer already collected, is
            /// ignored.
            /// </summary>
            [JavascriptInterface]
            [Export("invokeAction")]
            public void InvokeAction(string data) {
                Device.BeginInvokeOnMainThread(() => {
                    if (!string.IsNullOrEmpty(data) && hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out XReaderWebViewRenderer hybridRenderer)) {
                        hybridRenderer?.Element?.InvokeAction(data);
                    }
                });
            }
        }

        /// <summary>
        /// Tracks readiness of the WebView and performs the deferred initial load. It reports zoom
        /// changes to the page and recovers from render-process crashes.
        /// </summary>
        public class XReaderWebViewClient : Android.Webkit.WebViewClient {
            readonly WeakReference<XReaderWebViewRenderer> _parent = null;

            /// <summary>
            /// Determines if the web view has finish loading blank string.
            /// This should be happen before loading is properly done.
            /// </summary>
            public bool IsReady { get; private set; }

            /// <summary>
            /// Once the blank URL load is finished, it will automatically run the callback with that param
            /// </summary>
            public string AutoLoadWhenReady { get; set; }

            XReaderWebViewRenderer Parent {
                get {
                    if (_parent != null && _parent.TryGetTarget(out var parent)) {
                        return parent;
                    }
                    return null;
                }
            }

            HybridWebView ParentElement => Parent?.Element;

            public XReaderWebViewClient(XReaderWebViewRenderer parent) {
                _parent = new WeakReference<XReaderWebViewRenderer>(parent);
            }

            /// <summary>
            /// For real pages, the script registers a console warning for the window load event. It
            /// also reports WebViewReady to the element through jsBridge.invokeAction with an empty
            /// params list and id 0.
            /// </summary>
            public override void OnPageStarted(WebView view, string url, Bitmap favicon) {
                base.OnPageFinished(view, url);

                if (url != "about:blank") {
                    // Load and inject js code for initial web view load done
                    view.EvaluateJavascript("window.addEventListener('load', function(e) { console.warn('WebViewWindowLoaded'); });jsBridge.invokeAction(JSON.stringify({'method' : 'WebViewReady', 'params' : [], 'id' : 0}));", null);
                }

            }

            /// <summary>
            /// The initial URL is kept only until a non-blank page finishes. After that it is
            /// cleared, so a later about:blank load does not navigate back to it.
            /// </summary>
            public override void OnPageFinished(WebView view, string url) {
                base.OnPageFinished(view, url);

                // Safe guard space when the url is about:blank
                if (url == "about:blank") {
                    // Verifies if the Android webView is ready (in appropriate load)
                    IsReady = true;

                    if (AutoLoadWhenReady != null) {
                        view.LoadUrl(AutoLoadWhenReady);
                    }
                } else {
                    if (AutoLoadWhenReady != null) {
                        // It should be save to clean up this value after any page load
                        // that's not a blank page
                        AutoLoadWhenReady = null;
                    }
                }
            }

            /// <summary>
            /// On newer Android versions the scale is divided by display density before it is
            /// passed to the page. For example, a scale of 2.625 on a 2.625-density screen becomes
            /// 1.
            /// </summary>
            public override void OnScaleChanged(WebView view, float oldScale, float newScale) {
                base.OnScaleChanged(view, oldScale, newScale);
                if ((int)Android.OS.Build.VERSION.SdkInt > 19) { // above KITKAT
                    newScale = newScale / (float)DeviceDisplay.MainDisplayInfo.Density;
                }
                // The assignment is guarded so pages without a ValroVan object raise no script
                // error.
                view.EvaluateJavascript($"if (typeof(ValroVan) !== 'undefined') ValroVan.zoom={newScale}", null);
            }

            /// <summary>
            /// Returning true tells Android the app handled the render-process loss, so the app
            /// process is not killed. The dead WebView is torn down, and an open viewer is closed.
            /// </summary>
            public override bool OnRenderProcessGone(WebView view, RenderProcessGoneDetail detail) {
                try {
                    view.RemoveJavascriptInterface("jsBridge");
                    view.SetWebViewClient(null);
                    view.SetWebChromeClient(null);
                    view.SetAccessibilityDelegate(null);
                    view.RemoveFromParent();
                    view.Destroy();
                    if (ViewerManager.IsDisplayingViewer) {
                        ViewerManager.CloseViewer(true);
                    }
                } catch (Exception) { }
                return true;
            }
        }

        /// <summary>
        /// Used when the element is an HtmlViewerWebView. It keeps only local-server navigation
        /// inside the WebView.
        /// </summary>
        public class HtmlViewerWebViewClient : XReaderWebViewClient {
            public HtmlViewerWebViewClient(XReaderWebViewRenderer parent) : base(parent) {
            }

            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) {
                try {
                    if (request.IsForMainFrame && request.Url.Host != "127.0.0.1") {
                        UIManager.Current.PushModalWebBrowser(request.Url.ToString(), false);
                        return true;
                    } else {
                        return base.ShouldOverrideUrlLoading(view, request);
                    }
                } catch (Exception) {
                    return base.ShouldOverrideUrlLoading(view, request);
                }
            }
        }


        /// <summary>
        /// Shows HTML5 fullscreen video as a modal landscape page and exposes whether it is active.
        /// It forwards selected script errors to analytics and sends new-window requests to the
        /// in-app browser.
        /// </summary>
        public class XReaderWebViewChromeClient : FormsWebChromeClient {
            public bool IsFullscreen { get; private set; }
            public event EventHandler ExitedFullscreen;
            ScreenOrientation mOriginalOrientation;
            /// <summary>
            /// IsFullscreen is cleared before ExitedFullscreen fires, so handlers that reload see
            /// the normal state.
            /// </summary>
            public override void OnHideCustomView() {
                IsFullscreen = false;
                CrossCurrentActivity.Current.Activity.RequestedOrientation = mOriginalOrientation;
                UIManager.Current.Navigation.PopModalAsync();
                ExitedFullscreen?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// The activity's orientation is saved before landscape is forced, so OnHideCustomView
            /// can restore it. The native video view is wrapped in a Forms page to show it modally.
            /// </summary>
            public override void OnShowCustomView(Android.Views.View paramView, ICustomViewCallback paramCustomViewCallback) {
                IsFullscreen = true;
                mOriginalOrientation = CrossCurrentActivity.Current.Activity.RequestedOrientation;
                CrossCurrentActivity.Current.Activity.RequestedOrientation = ScreenOrientation.SensorLandscape;
                var page = new ContentPage { Content = paramView.ToView() };
                UIManager.Current.Navigation.PushModalAsync(page);
            }

            /// <summary>
            /// Errors are reported only when the diagnostics option is on, the EpubJsViewer is
            /// showing and the message is not the known passive-listener warning. Any failure while
            /// reporting is swallowed, and the message still reaches the base handler.
            /// </summary>
            public override bool OnConsoleMessage(ConsoleMessage consoleMessage) {
                try {
                    if (App.Config.Diagnostics.WebView.EnableAndroidJavascriptErrorLogging) {
                        if (ViewerManager.CurrentViewer?.ViewerIdentifier == "EpubJsViewer"
                            && consoleMessage.InvokeMessageLevel() == ConsoleMessage.MessageLevel.Error) {
                            var msg = consoleMessage.Message();
                            if (msg != null && !msg.Contains("Unable to preventDefault inside passive event listener due to target being treated as passive")) {
                                var file = consoleMessage.SourceId();
                                var line = consoleMessage.LineNumber();
                                var err = $"XReaderWebView JavaScript error: \"{msg}\" at {file}:{line}";
                                Analytics.Current.TrackError(new System.ApplicationException(err), new Dictionary<string, string> {
                                    ["msg"] = msg,
                                    ["file"] = file,
                                    ["line"] = line.ToString()
                                });
                            }
                        }
                    }
                } catch (Exception) { }
                return base.OnConsoleMessage(consoleMessage);
            }

            /// <summary>
            /// Android doesn't implement the default video poster, fix this to prevent users from seeing exceptions 
            /// </summary>
            public override Bitmap DefaultVideoPoster => Bitmap.CreateBitmap(10, 10, Bitmap.Config.Argb8888);

            /// <summary>
            /// The URL comes from the hit test on the touched link, not from the new-window
            /// message. It opens in the modal browser, and true is returned even when that fails.
            /// </summary>
            public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) {
                try {
                    var href = view.GetHitTestResult().Extra;
                    var context = view.Context;
                    Android.Net.Uri uri = Android.Net.Uri.Parse(href);
                    UIManager.Current.PushModalWebBrowser(uri.ToString(), false);
                    return true;
                } catch (Exception) {
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Colours a Slider's filled track and thumb with the theme's navigation bar text colour and
    /// its remaining track light grey. Non-slider elements are left unchanged, and detaching does
    /// not restore the colours.
    /// </summary>
    public class ThemedSliderEffect : PlatformEffect {
        public ThemedSliderEffect() {
        }

        protected override void OnAttached() {
            if (Element is Xamarin.Forms.Slider formsElement) {
                formsElement.MinimumTrackColor = ThemeManager.DefaultTheme.GetColor("navigationbar.text.color");
                formsElement.MaximumTrackColor = Xamarin.Forms.Color.LightGray;
                formsElement.ThumbColor = ThemeManager.DefaultTheme.GetColor("navigationbar.text.color");
            }
        }

        protected override void OnDetached() {
        }
    }

    public static class TypefaceHelper {
        // Create a cache of fonts so we don't have to do 
        // file I/O every time a typeface is set. 
        static Dictionary<string, Typeface> CachedTypefaces = new System.Collections.Generic.Dictionary<string, Android.Graphics.Typeface>();

        /// <summary>
        /// Returns null for empty names, "System", a missing theme or a missing font file, so
        /// callers keep the default typeface. Only successful loads are cached, keyed by the name
        /// as given.
        /// </summary>
        public static Typeface GetTypeface(string typefaceName) {
            if (string.IsNullOrEmpty(typefaceName) || (typefaceName.Equals("System", StringComparison.OrdinalIgnoreCase))) {
                return null;
            }

            if (ThemeManager.DefaultTheme == null) return null;

            if (CachedTypefaces.ContainsKey(typefaceName))
                return CachedTypefaces[typefaceName];

            // A .ttf file is tried first and .otf second. For example, "Lato" resolves to the
            // theme's fonts/Lato.ttf, or to fonts/Lato.otf if the .ttf is absent.
            var fontPath = System.IO.Path.Combine(ThemeManager.DefaultTheme.Path, $"fonts", $"{typefaceName}.ttf");
            if (!FileManager.FileExists(fontPath)) {
                fontPath = System.IO.Path.Combine(ThemeManager.DefaultTheme.Path, $"fonts", $"{typefaceName}.otf");
            }

            if (!FileManager.FileExists(fontPath)) {
                return null;
            }

            // Android isn't happy with /android_asset/ prefixes when requested from asset manager
            if (fontPath.StartsWith("/android_asset/", StringComparison.OrdinalIgnoreCase)) {
                fontPath = fontPath.Replace("/android_asset/", string.Empty);
            }

            var typeface = Typeface.CreateFromAsset(Forms.Context.ApplicationContext.Assets, fontPath);
            CachedTypefaces[typefaceName] = typeface;
            return typeface;
        }
    }

    public class CustomMaterialEntryRenderer : Xamarin.Forms.Material.Android.MaterialEntryRenderer {
        public CustomMaterialEntryRenderer(Context context) : base(context) { }

        /// <summary>
        /// Each handler reapplies the scroll workaround after focus changes.
        /// </summary>
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Entry> e) {
            base.OnElementChanged(e);

            if (e.NewElement != null) {
                Element.Unfocused += (sender, args) => {
                    Element.FixParentScrollView();
                };
                Element.Focused += (sender, args) => {
                    Element.FixParentScrollView();
                };
                Element.TextChanged += (sender, args) => {
                    // This fires only when text appears in a previously empty entry with more than
                    // one character at once, as when text is pasted or filled in.
                    if (string.IsNullOrEmpty(args.OldTextValue) && args.NewTextValue.Length > 1) {
                        Element.FixParentScrollView();
                    }
                };
            }
        }
    }

    /// <summary>
    /// This class plugs an Android issue with scrollviews and focused entries
    /// </summary>
    public static class EntryHelper {
        /// <summary>
        /// Shared by every entry, so only one ScrollView adjustment runs at a time.
        /// </summary>
        static bool fixingScroll = false;

        public static async Task FixParentScrollView(this Entry element) {
            /* I apologize for the following mess, it fixes the scrollview to be a couple pixels scrollable before reverting,
             * this fixes the bug with the ScrollView locking up on android for some reason
             */
            try {
                // Callers poll every 100 ms until the running adjustment finishes. Two waiters can
                // both resume after the flag clears.
                if (fixingScroll) {
                    while (fixingScroll) {
                        await Task.Delay(100);
                    }
                }

                fixingScroll = true;

                var el = element as Element;
                // The walk stops at the nearest ScrollView ancestor. If none exists, el ends at
                // the root, the check below returns, and the finally block still clears the flag.
                while (el.Parent != null) {
                    el = el.Parent;
                    if (el is ScrollView)
                        break;
                }

                // Shouldn't happen but just in case
                if (el == null || !(el is ScrollView)) {
                    return;
                }

                // The pause lets the focus or keyboard layout change settle before the nudge.
                await Task.Delay(300);

                var sv = el as ScrollView;
                var oPadding = sv.Padding;
                var oMargin = sv.Margin;

                // Adding 1 to the bottom padding and removing 1 from the bottom margin keeps the
                // outer size the same but changes the content area, which forces a new layout
                // pass.
                sv.Padding = new Thickness(oPadding.Left, oPadding.Top, oPadding.Right, oPadding.Bottom + 1);
                sv.Margin = new Thickness(oMargin.Left, oMargin.Top, oMargin.Right, oMargin.Bottom - 1);

                await Task.Delay(100);

                // The original values are restored after 100 ms, so the net layout is unchanged.
                sv.Padding = oPadding;
                sv.Margin = oMargin;
            } catch (Exception) {
            } finally {
                fixingScroll = false;
            }
        }
    }
}
