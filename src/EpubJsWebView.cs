/*
 * Parses JSON-RPC strings sent back from the reader page and acts on each one on the main thread,
 * by method name. "Inited" pushes platform, idiom, version and padding script into the page, then
 * asks LoadEpubCommand to lay out the book at a given size. "ToggleMenu" and any "EPUB."-prefixed
 * call go to the matching public commands. The owner assigns those command fields, and while one
 * is null its messages are dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.PlatformConfiguration;

namespace ValroVan
{
    public class EpubJsWebView : HybridWebView
    {
        string currentItemId;
        /// <summary>
        /// Raises a change notification only when the value differs by ordinal comparison, so
        /// assigning the same id again stays silent.
        /// </summary>
        private string ItemId
        {
            get => currentItemId;
            set
            {
                if (string.Equals(currentItemId, value)) return;

                currentItemId = value;
                OnPropertyChanged();
            }
        }

        public Command<(double width, double height)> LoadEpubCommand;
        public Command ToggleMenuCommand;
        public Command<JsonRpcCall> HandleJavascriptMessageCommand;
        TaskCompletionSource<bool> SaveUserDataCompletionSource;

        public EpubJsWebView(string initialUrl, string itemId)
        {
            InitialUrl = initialUrl;
            ItemId = itemId;

            // OnReceivedJsonRpcCall is handed to RegisterAction and expects each raw string to be
            // a serialized JsonRpcCall.
            RegisterAction(OnReceivedJsonRpcCall);
            AutomationProperties.SetIsInAccessibleTree(this, false);
        }

        public override void LoadContentFrom(string uri)
        {
            base.LoadContentFrom(uri);
        }

        public void OnReceivedJsonRpcCall(string rawCall)
        {
            // The work is queued to the main thread, so this method returns before the call is
            // handled, and the reads of Width and Height happen there.
            Device.BeginInvokeOnMainThread(() =>
            {
                JsonRpcCall call = null;

                try
                {
                    call = JsonConvert.DeserializeObject<JsonRpcCall>(rawCall);

                    if (call == null) return;

                    switch (call.method)
                    {
                        case "Inited":
                            var platform = Device.RuntimePlatform switch
                            {
                                Device.iOS => "ValroVan.Platform.iOS",
                                Device.Android => "ValroVan.Platform.Android",
                                _ => "ValroVan.Platform.Unknown"
                            };

                            var idiom = Device.Idiom switch
                            {
                                { } p when p == TargetIdiom.Phone => "ValroVan.Idiom.Phone",
                                { } p when p == TargetIdiom.Tablet => "ValroVan.Idiom.Tablet",
                                { } p when p == TargetIdiom.Desktop => "ValroVan.Idiom.Desktop",
                                _ => "ValroVan.Idiom.Unknown"
                            };

                            var script = $"ValroVan.Version.Platform = {platform}; ValroVan.Version.Idiom = {idiom}; ValroVan.Version.Major = {App.Version.Major}; ValroVan.Version.Minor = {App.Version.Minor}; ValroVan.Version.Patch = {App.Version.Patch}; ";

                            // Insets come from the current viewer page's iOS configuration, and
                            // each side has a floor of 10px vertically and 15px horizontally, so
                            // insets 44, 0, 34, 0 give "44px 15px 34px 15px".
                            var safeArea = (ViewerManager.CurrentViewer as Xamarin.Forms.Page).On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
                            script += $"$(\"#container\").css(\"padding\", \"{Math.Max(10, safeArea.Top)}px {Math.Max(15, safeArea.Right)}px {Math.Max(10, safeArea.Bottom)}px {Math.Max(15, safeArea.Left)}px\");";

                            ExecuteJavaScript(script);

                            // Parameters 0 and 1 carry the page's size, and if either fails to
                            // parse the book is not loaded, even though the script above has
                            // already run.
                            if (!double.TryParse(call.parameters[0], out double epubWidth)) return;
                            if (!double.TryParse(call.parameters[1], out double epubHeight)) return;

                            // On iOS the parsed size is replaced by this view's own Width and
                            // Height, but only after both values have parsed.
                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                epubWidth = Width;
                                epubHeight = Height;
                            }

                            LoadEpubCommand?.Execute((epubWidth, epubHeight));
                            break;

                        case "WebViewReady":
                            break;

                        case "ToggleMenu":
                            ToggleMenuCommand?.Execute(this);
                            break;

                        default:
                            // Any other name is forwarded whole only when it carries the "EPUB."
                            // prefix, and anything else is dropped.
                            if (call.method.StartsWith("EPUB."))
                            {
                                HandleJavascriptMessageCommand?.Execute(call);
                            }
                            break;
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
