/*
 * Web view that hosts the HTML reader and answers messages sent by its page script. The
 * constructor registers OnReceivedJsonRpcCall as the action callback, so each raw string the
 * script sends is deserialized as a JsonRpcCall on the main thread. Two handshake methods are
 * answered here by injecting script back into the page. Every other call is handed to
 * HandleJavascriptMessageCommand, which the owner must assign for those calls to reach anything.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unosquare.Labs.EmbedIO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
    public class HtmlViewerWebView : HybridWebView
    {
        private string _itemId;
        public Command<(double width, double height)> LoadEpubCommand;
        public Command ToggleMenuCommand;
        public Command<JsonRpcCall> HandleJavascriptMessageCommand;

        TaskCompletionSource<bool> _saveUserDataCompletionSource;

        private string ItemId
        {
            get => _itemId;
            set
            {
                if (string.Equals(_itemId, value, StringComparison.OrdinalIgnoreCase)) return;
                
                _itemId = value;
                OnPropertyChanged();
            }
        }

        public HtmlViewerWebView(string initialUrl, string itemId)
        {
            InitialUrl = initialUrl;
            ItemId = itemId;
            
            RegisterAction(data => OnReceivedJsonRpcCall(data));
            // Keeps the web view itself out of the accessibility tree.
            AutomationProperties.SetIsInAccessibleTree(this, false);
        }

        public override void LoadContentFrom(string uri)
        {
            base.LoadContentFrom(uri);
        }

        /// <summary>
        /// Runs the handling on the main thread so ExecuteJavaScript and Focus are called there; a
        /// body that deserializes to null is dropped.
        /// </summary>
        public void OnReceivedJsonRpcCall(string rawCall)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                JsonRpcCall call = null;

                try
                {
                    call = (JsonRpcCall)JsonConvert.DeserializeObject(rawCall, typeof(JsonRpcCall));

                    if (call == null) return;

                    switch (call.method)
                    {
                            case "WebViewReady":
                                // Adds listeners for the page's load and ready events, and each
                                // listener only writes a console warning.
                                this.ExecuteJavaScript("console.warn('WebView Ready!');window.addEventListener('load', function(e) { console.warn('loaded'); });document.addEventListener('ready', function(e) { console.warn('ready'); });document.addEventListener('domcontentready', function(e) { console.warn('domready'); });document.addEventListener('domcontentloaded', function(e) { console.warn('domloaded'); });");
                                break;

                            // The page sends this when its script is ready. The reply sets the
                            // version fields and then calls ValroVan.load(), so those fields are
                            // set before loading starts.
                            case "Inited":
                                // The platform and idiom names are inserted unquoted, so the page
                                // script evaluates them as members of ValroVan.Platform and
                                // ValroVan.Idiom. On macOS and UWP the view also takes focus
                                // before the name is returned.
                                var platform = Device.RuntimePlatform switch
                                {
                                    Device.iOS => "ValroVan.Platform.iOS",
                                    Device.Android => "ValroVan.Platform.Android",
                                    
                                    Device.macOS => ((Func<string>)(() =>
                                    {
                                        Focus();
                                        return "ValroVan.Platform.Mac";
                                    }))(),
                                    Device.UWP => ((Func<string>)(() =>
                                    {
                                        Focus();
                                        return "ValroVan.Platform.Windows";
                                    }))(),
                                    
                                    _ => "ValroVan.Platform.Unknown"
                                };

                                var idiom = Device.Idiom switch
                                {
                                    TargetIdiom.Phone => "ValroVan.Idiom.Phone",
                                    TargetIdiom.Tablet => "ValroVan.Idiom.Tablet",
                                    TargetIdiom.Desktop => "ValroVan.Idiom.Desktop",
                                    _ => "ValroVan.Idiom.Unknown"
                                };
                                
                                // The major, minor and patch numbers come from App.Version and are
                                // inserted as plain numbers.
                                this.ExecuteJavaScript($"ValroVan.Version.Platform = {platform}; ValroVan.Version.Idiom = {idiom}; ValroVan.Version.Major = {App.Version.Major}; ValroVan.Version.Minor = {App.Version.Minor}; ValroVan.Version.Patch = {App.Version.Patch}; " +
                                    $"ValroVan.load(); ");
                                break;

                        default:
                            // When no command is assigned, these calls are silently dropped.
                            HandleJavascriptMessageCommand?.Execute(call);
                            break;
                    }
                }
                catch (Exception e)
                {
                }
            });
        }
    }
}
