// Stand-in for Mono.Android's Android.Webkit: a web view that keeps what it loads, GETs http(s) pages with its user agent, records scripts and lets a caller call its JavaScript interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        bool IsForMainFrame { get; }
        Android.Net.Uri Url { get; }
    }

    public class RenderProcessGoneDetail : Java.Lang.Object
    {
    }

    public class HttpAuthHandler : Java.Lang.Object
    {
        public void Proceed(string username, string password) { }
    }

    public class WebSettings : Java.Lang.Object
    {
        public enum RenderPriority { High = 1 }

        string userAgent;

        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; }
        public int TextZoom { get; set; } = 100;

        /// <summary>Null sets the default user agent back.</summary>
        public string UserAgentString
        {
            get => userAgent ?? "Mozilla/5.0 (Linux; Android 13; Stand-in Phone; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0.0.0 Mobile Safari/537.36";
            set => userAgent = value;
        }

        public void SetRenderPriority(RenderPriority priority) { }
        public void SetSupportMultipleWindows(bool support) { }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm) { }
        public virtual bool OnRenderProcessGone(WebView view, RenderProcessGoneDetail detail) => false;
        public virtual void OnScaleChanged(WebView view, float oldScale, float newScale) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
    }

    public class ConsoleMessage : Java.Lang.Object
    {
        public enum MessageLevel { Error }

        readonly string message, sourceId;
        readonly int lineNumber;
        readonly MessageLevel level;

        public ConsoleMessage(string message, string sourceId, int lineNumber, MessageLevel msgLevel)
        {
            this.message = message;
            this.sourceId = sourceId;
            this.lineNumber = lineNumber;
            level = msgLevel;
        }

        public string Message() => message;
        public string SourceId() => sourceId;
        public int LineNumber() => lineNumber;
        public MessageLevel InvokeMessageLevel() => level;
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public interface ICustomViewCallback
        {
            void OnCustomViewHidden();
        }

        public virtual Bitmap DefaultVideoPoster => null;
        public virtual bool OnConsoleMessage(ConsoleMessage consoleMessage) => false;
        public virtual void OnShowCustomView(Android.Views.View view, ICustomViewCallback callback) { }
        public virtual void OnHideCustomView() { }
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;
    }

    public class WebView : Android.Views.ViewGroup
    {
        static readonly HttpClient http = new HttpClient();
        readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
        WebViewClient client;
        int loads;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }

        /// <summary>Stand-in only: the HTML given by LoadDataWithBaseURL (null after a URL load).</summary>
        public string Data { get; private set; }

        /// <summary>Stand-in only: the HTTP status of the last http(s) page loaded (0 while loading or when it failed).</summary>
        public int StatusCode { get; private set; }

        /// <summary>Stand-in only: the body of the last http(s) page loaded.</summary>
        public string Body { get; private set; }

        /// <summary>Stand-in only: every script evaluated, in order (EvaluateJavascript and javascript: URLs).</summary>
        public List<string> EvaluatedJavascript { get; } = new List<string>();

        public static void SetWebContentsDebuggingEnabled(bool enabled) { }

        public void SetWebViewClient(WebViewClient client) => this.client = client;
        public void SetWebChromeClient(WebChromeClient client) { }
        public void SetInitialScale(int scaleInPercent) { }
        public void OnPause() { }
        public void Destroy() => Interlocked.Increment(ref loads);
        public void ClearCache(bool includeDiskFiles) { }
        public HitTestResult GetHitTestResult() => new HitTestResult();

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (interfaces) interfaces[interfaceName] = obj;
        }

        public void RemoveJavascriptInterface(string name)
        {
            lock (interfaces) interfaces.Remove(name);
        }

        /// <summary>Stand-in only: calls the registered interface's [JavascriptInterface][Export(method)] method, as the page's script would (e.g. jsBridge.invokeAction(json)).</summary>
        public void InvokeJavascriptInterface(string interfaceName, string method, params object[] args)
        {
            Java.Lang.Object target;
            lock (interfaces) target = interfaces[interfaceName];
            target.GetType().GetMethods()
                .Single(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null && m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method)
                .Invoke(target, args);
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            lock (EvaluatedJavascript) EvaluatedJavascript.Add(script);
            if (resultCallback != null) StandIn.Host.Post(() => resultCallback.OnReceiveValue(null));
        }

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:"))
            {
                EvaluateJavascript(url.Substring("javascript:".Length).TrimStart(), null);
                return;
            }
            Show(url, null);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Show(baseUrl ?? "about:blank", data);

        /// <summary>Starts a load: the page-started hook on the main thread, the GET of an http(s) URL, then the page-finished hook (a load that a newer one replaced finishes silently).</summary>
        void Show(string url, string data)
        {
            int load = Interlocked.Increment(ref loads);
            Url = url;
            Data = data;
            StatusCode = 0;
            Body = null;
            StandIn.Host.Print("web view loads: " + url + (data != null ? $" ({data.Length} characters of HTML)" : ""));
            StandIn.Host.Post(() => { if (load == loads) client?.OnPageStarted(this, url, null); });
            Task.Run(async () =>
            {
                int status = 0;
                string body = null;
                if (data == null && (url.StartsWith("http://") || url.StartsWith("https://")))
                {
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
                        using var response = await http.SendAsync(request);
                        body = await response.Content.ReadAsStringAsync();
                        status = (int)response.StatusCode;
                    }
                    catch (Exception e)
                    {
                        StandIn.Host.Print($"web view could not load {url}: {e.Message}");
                    }
                }
                StandIn.Host.Post(() =>
                {
                    if (load != loads) return;
                    StatusCode = status;
                    Body = body;
                    client?.OnPageFinished(this, url);
                });
            });
        }

        public class HitTestResult : Java.Lang.Object
        {
            public string Extra { get; }
        }
    }
}
