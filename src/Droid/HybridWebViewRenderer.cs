/*
 * Hosts a Xamarin.Forms HybridWebView in an Android WebView and carries traffic both ways between
 * page and element. The renderer subscribes to the element's load and inject events and queues
 * each onto the main thread before touching the native control. HTML loaded as content gets a
 * Native function appended that calls the jsBridge interface, whose InvokeAction hands strings
 * back to the element. The WebViewClient reports page start and finish, answers basic-auth
 * challenges and handles a dead render process, while the chrome client sends JavaScript console
 * errors to analytics. Bridge and client reach the renderer only through weak references, and
 * DestroyWebView tears everything down once, guarded by a flag.
 */
namespace ValroVan.Droid
{
    using System;
    using System.Collections.Generic;
    using Android.Content;
    using Android.Graphics;
    using Android.Webkit;
    using Java.Interop;
    using Java.Lang;
    using Xamarin.Forms;
    using Xamarin.Forms.Platform.Android;
    using Boolean = System.Boolean;
    using Color = Xamarin.Forms.Color;
    using Exception = System.Exception;

    public class HybridWebViewRenderer : ViewRenderer<HybridWebView, Android.Webkit.WebView>
    {
        /// <summary>
        /// The injected Native function sends only its data argument to the bridge, run through
        /// JSON.stringify when it is an object, so {a:1} arrives as the string {"a":1} and a plain
        /// string arrives unchanged.
        /// </summary>
        const string JavaScriptFunction = "function Native(methodName, data){jsBridge.invokeAction((typeof data == 'object') ? JSON.stringify(data) : data);}";
        /// <summary>
        /// Set after the first teardown, so later Dispose calls find nothing left to do in
        /// DestroyWebView.
        /// </summary>
        bool destroyed = false;

        /// <summary>
        /// Holds the client created in RebuildControl; it is cleared during teardown.
        /// </summary>
        private HybridWebViewClient WebClient { get; set; }

        public HybridWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<HybridWebView> e)
        {
            base.OnElementChanged(e);

            // The native control is built only when none exists, so a later element swap reuses
            // the same WebView.
            if (Control == null)
                RebuildControl();

            if (e.OldElement != null) // Unsubscribe
            {
                e.OldElement.OnLoadContent -= LoadContent;
                e.OldElement.OnLoadContentFrom -= LoadContentFrom;
                e.OldElement.OnInjectJavaScript -= InjectJavascript;
                try
                {
                    // A failing Cleanup on the old element is ignored, so the new element below
                    // still gets subscribed.
                    e.OldElement.Cleanup();
                }
                catch (Exception)
                {
                }
            }

            if (e.NewElement != null)
            {
                // Handlers attach to Element, which base.OnElementChanged has already set to the
                // new element.
                Element.OnLoadContent += LoadContent;
                Element.OnLoadContentFrom += LoadContentFrom;
                Element.OnInjectJavaScript += InjectJavascript;
            }
        }

        public void RebuildControl()
        {
            // Before an existing control is replaced, its bridge and clients are detached; an
            // already disposed control throws ObjectDisposedException, which is ignored.
            if (Control != null)
            {
                try
                {
                    Control.RemoveJavascriptInterface("jsBridge");
                    Control.SetWebViewClient(null);
                    Control.SetWebChromeClient(null);
                    Control.SetAccessibilityDelegate(null);
                }
                catch (System.ObjectDisposedException)
                {
                }
            }

            var webView = new Android.Webkit.WebView(Context);
            webView.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            // JavaScript has to be on for the bridge and for injected scripts to run.
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.AllowFileAccess = true;
            webView.Settings.DomStorageEnabled = true;
            webView.SetBackgroundColor(Color.Transparent.ToAndroid());
            WebClient = new HybridWebViewClient(this);
            webView.SetWebViewClient(WebClient);
            webView.SetWebChromeClient(new HybridWebViewChromeClient());
            // The name jsBridge has to match the one called in JavaScriptFunction and the one
            // passed to every RemoveJavascriptInterface call.
            webView.AddJavascriptInterface(new JSBridge(this), "jsBridge");
            webView.SetAccessibilityDelegate(new Android.Views.View.AccessibilityDelegate());
            // From here on this view is the renderer's Control.
            SetNativeControl(webView);
        }

        protected override void Dispose(Boolean disposing)
        {
            // Every dispose goes through the guarded teardown, but only the first call does any
            // work.
            DestroyWebView();
            base.Dispose(disposing);
        }

        private void DestroyWebView()
        {
            if (destroyed)
                return;

            try
            {
                // Element and Control are handled in separate try blocks, so a null Element or a
                // failing Cleanup does not stop the native WebView from being destroyed.
                Element.OnLoadContent -= LoadContent;
                Element.OnLoadContentFrom -= LoadContentFrom;
                Element.OnInjectJavaScript -= InjectJavascript;
                Element.Cleanup();
            }
            catch (Exception)
            {
            }

            try
            {
                Control.RemoveJavascriptInterface("jsBridge");
                Control.SetWebViewClient(null);
                WebClient = null;
                // The view is paused, detached from its parent and emptied of child views before
                // Destroy releases it.
                Control.OnPause();
                Control.RemoveFromParent();
                Control.RemoveAllViews();
                Control.Destroy();
            }
            catch (Exception)
            {
            }

            destroyed = true;
        }

        private void LoadContentFrom(object sender, string uri)
        {
            // The event can come from any thread, so the load is queued to the main thread and
            // skipped if the control is gone by the time it runs.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Control == null)
                    return;
                Control.LoadUrl(uri);
            });
        }

        private void LoadContent(object sender, HybridWebView.LoadContentEventArgs contentArgs)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (Control == null)
                        return;
                    // The script tag goes before every "</body>" in the content; HTML without that
                    // tag loads without the Native function.
                    var injectedString = contentArgs.Content
                        .Replace("</body>", $"<script>{JavaScriptFunction}</script></body>");
                    Control.LoadDataWithBaseURL(contentArgs.BaseUri, injectedString, "text/html", "UTF-8", null);
                }
                catch (Exception e)
                {
                }
            });
        }

        private void InjectJavascript(object sender, string script)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (Control == null)
                        return;
                    // A javascript: URL runs the script inside the page that is already loaded
                    // instead of navigating away.
                    Control.LoadUrl($"javascript: {script}");
                }
                catch (Exception e)
                {
                }
            });
        }

        public class JSBridge : Java.Lang.Object
        {
            /// <summary>
            /// A weak reference, so the bridge, which the Java WebView holds, does not keep the
            /// renderer alive.
            /// </summary>
            readonly System.WeakReference<HybridWebViewRenderer> hybridWebViewRenderer;

            public JSBridge(HybridWebViewRenderer hybridRenderer)
            {
                hybridWebViewRenderer = new System.WeakReference<HybridWebViewRenderer>(hybridRenderer);
            }

            /// <summary>
            /// Both attributes are needed for JavaScript to call this method as
            /// jsBridge.invokeAction. Calls arrive on a WebView background thread, so the work is
            /// posted to the main thread; empty data or a collected renderer drops the message.
            /// </summary>
            [JavascriptInterface]
            [Export("invokeAction")]
            public void InvokeAction(string data)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!string.IsNullOrEmpty(data) && hybridWebViewRenderer != null &&
                        hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
                        hybridRenderer?.Element?.InvokeAction(data);
                });
            }
        }
    }

    public class HybridWebViewClient : WebViewClient
    {
        readonly System.WeakReference<HybridWebViewRenderer> _parent;

        /// <summary>
        /// Gives null once the renderer has been collected, and then every callback below leaves
        /// the element alone.
        /// </summary>
        private HybridWebViewRenderer Parent =>
            _parent != null && _parent.TryGetTarget(out var target) ? target : null;

        private HybridWebView ParentElement => Parent?.Element;

        public HybridWebViewClient(HybridWebViewRenderer parent) => _parent = new System.WeakReference<HybridWebViewRenderer>(parent);

        public override void OnReceivedHttpAuthRequest(Android.Webkit.WebView view, HttpAuthHandler handler, string host, string realm)
        {
            // The element's credentials go only to the host of its initial URL; any other request
            // is cancelled, as the base client does.
            var element = ParentElement;
            if (element != null && System.Uri.TryCreate(element.InitialUrl, System.UriKind.Absolute, out var initialUri) && initialUri.Host == host)
                handler.Proceed(element.BasicAuthUser, element.BasicAuthPassword);
            else
                base.OnReceivedHttpAuthRequest(view, handler, host, realm);
        }

        public override void OnPageStarted(Android.Webkit.WebView view, string url, Bitmap favicon)
        {
            // The start and finish commands each receive the page URL.
            ParentElement?.StartedLoadingCommand?.Execute(url);
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            ParentElement?.FinishedLoadingCommand?.Execute(url);
        }

        public override bool OnRenderProcessGone(Android.Webkit.WebView view, RenderProcessGoneDetail detail)
        {
            try
            {
                // A view whose render process has died cannot be used again, so it is stripped of
                // its bridge and clients, detached and destroyed.
                view.RemoveJavascriptInterface("jsBridge");
                view.SetWebViewClient(null);
                view.SetWebChromeClient(null);
                view.SetAccessibilityDelegate(null);
                view.RemoveFromParent();
                view.Destroy();
            }
            catch (Exception)
            {

            }

            // The element is notified with a null argument only after the dead view has been
            // removed.
            ParentElement?.OnNativeWebViewCrashed(null);

            // Returning true tells Android the crash was handled, so the app process is not ended.
            return true;
        }
    }

    public class HybridWebViewChromeClient : WebChromeClient
    {
        public HybridWebViewChromeClient()
        {
        }

        public override bool OnConsoleMessage(ConsoleMessage consoleMessage)
        {
            try
            {
                // Only error-level messages are reported, and only while the config switch is on;
                // Bootstrap's jQuery version message is filtered out.
                if (App.Config.Diagnostics.WebView.EnableAndroidJavascriptErrorLogging &&
                    consoleMessage.InvokeMessageLevel() == ConsoleMessage.MessageLevel.Error)
                {
                    var exceptionMessage = consoleMessage.Message();
                    if (exceptionMessage != null && !exceptionMessage.Contains("Bootstrap's JavaScript requires jQuery version"))
                    {
                        var fileLocation = consoleMessage.SourceId();
                        var lineNumber = consoleMessage.LineNumber();
                        // Message, file and line go into the exception text and are also sent as
                        // separate properties.
                        var exceptionMessageWithLocation = $"HybridWebView JavaScript error: \"{exceptionMessage}\" at {fileLocation}:{lineNumber}";
                        Analytics.Current.TrackError(
                            new ApplicationException(exceptionMessageWithLocation),
                            new Dictionary<string, string> { { "msg", exceptionMessage }, { "file", fileLocation }, { "line", lineNumber.ToString() } });
                    }
                }
            }
            catch (Exception e)
            {
            }

            // Reporting never consumes the message, because the base result is returned in every
            // case.
            return base.OnConsoleMessage(consoleMessage);
        }
    }
}
