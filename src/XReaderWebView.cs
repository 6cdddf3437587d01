/*
 * Hosts a JavaScript reader page and connects it to native code. Messages from the page arrive as
 * JSON-RPC strings through the action registered in the constructor. They are parsed on the main
 * thread and turned into events or native work. On "Inited" the view injects environment values
 * and previously saved user data into the page, then raises OnInited with a size. SaveUserData
 * asks the page to back up its storage and waits up to five seconds for the matching
 * "BackupUserData" message, which stores the data under the item id and completes the shared
 * completion source.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Collections.Generic;

namespace ValroVan
{
    public class XReaderWebView : HybridWebView
    {
        /// <summary>
        /// Raised after the page reports "Inited". Width and height come from the first two message
        /// parameters, except on iOS, where the view's own Width and Height replace them.
        /// </summary>
        public event EventHandler<(double width, double height)> OnInited;
        /// <summary>
        /// Raised for "WindowResize" with the two parsed parameters. It is not raised if either
        /// parameter fails to parse as a double.
        /// </summary>
        public event EventHandler<(double width, double height)> OnWindowResize;
        public event EventHandler OnGoToPageAtRight;
        public event EventHandler OnGoToPageAtLeft;
        public event EventHandler OnToggleMenu;
        /// <summary>
        /// Raised for any method name starting with "XPUB.", passing the whole parsed call through
        /// unchanged.
        /// </summary>
        public event EventHandler<JsonRpcCall> OnReceivedXPUBMessage;

        private string itemId;
        /// <summary>
        /// Although private, it still raises a property change notification, but only when the
        /// value differs by ordinal comparison.
        /// </summary>
        private string ItemId
        {
            get { return itemId; }
            set
            {
                if (string.Equals(itemId, value, StringComparison.Ordinal))
                    return;
                itemId = value;
                OnPropertyChanged(nameof(ItemId));
            }
        }

        public XReaderWebView(string initialUrl, string itemId)
        {
            this.InitialUrl = initialUrl;
            ItemId = itemId;
            // Every message posted by the page script is routed into OnReceivedJsonRpcCall.
            RegisterAction(OnReceivedJsonRpcCall);

            AutomationProperties.SetIsInAccessibleTree(this, false);
        }

        public override void LoadContentFrom(string uri)
        {
            base.LoadContentFrom(uri);
        }

        /// <summary>
        /// Non-null while a backup request is outstanding. The "BackupUserData" handler completes
        /// it, and SaveUserData resets it to null once its wait ends.
        /// </summary>
        private TaskCompletionSource<bool> SaveUserDataCompletionSource;

        public async Task SaveUserData(List<string> indexedDbNames)
        {
            // A caller arriving while a backup is pending sends no new request. It waits on the
            // same task, with its own five-second limit, and then returns.
            if (SaveUserDataCompletionSource?.Task?.IsCompleted == false)
            {
                _ = await Task.WhenAny(SaveUserDataCompletionSource.Task, Task.Delay(5000));
                return;
            }

            SaveUserDataCompletionSource = new TaskCompletionSource<bool>();
            string js;
            // The names are serialized as a JSON array literal, so ["a","b"] produces
            // ValroVan.backupUserData(["a","b"]); a null or empty list sends an empty array.
            if (indexedDbNames?.Count > 0)
                js = $"ValroVan.backupUserData({JsonConvert.SerializeObject(indexedDbNames)});";
            else
                js = "ValroVan.backupUserData([]);";
            ExecuteJavaScript(js);
            // Resumes when the page answers or after five seconds, whichever comes first. A
            // timeout neither throws nor reports failure, so callers cannot tell the two outcomes
            // apart.
            _ = await Task.WhenAny(SaveUserDataCompletionSource.Task, Task.Delay(5000));
            // Cleared so the next call starts a fresh request. A reply arriving after this point
            // finds null and completes nothing.
            SaveUserDataCompletionSource = null;
        }

        public void OnReceivedJsonRpcCall(string rawCall)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                JsonRpcCall call = null;
                // Any exception is swallowed by the empty catch below, so the message is dropped
                // silently. This includes malformed JSON, a null method name, or too few
                // parameters.
                try
				{
                    call = JsonConvert.DeserializeObject<JsonRpcCall>(rawCall);
                    if (call == null)
                        return;

                    switch (call.method)
                    {
                        case "Inited":
                            {
                                string platform;
                                switch (Device.RuntimePlatform)
                                {
                                    case Device.iOS:
                                        platform = "xreader.Platform.iOS";
                                        break;
                                    case Device.Android:
                                        platform = "xreader.Platform.Android";
                                        break;
                                    case Device.macOS:
                                        // Only the macOS and UWP branches give the view focus.
                                        Focus();
                                        platform = "xreader.Platform.Mac";
                                        break;
                                    case Device.UWP:
                                        Focus();
                                        platform = "xreader.Platform.Windows";
                                        break;
                                    default:
                                        platform = "xreader.Platform.Unknown";
                                        break;
                                }

                                string idiom;
                                switch (Device.Idiom)
                                {
                                    case TargetIdiom.Phone:
                                        idiom = "xreader.Idiom.Phone";
                                        break;
                                    case TargetIdiom.Tablet:
                                        idiom = "xreader.Idiom.Tablet";
                                        break;
                                    case TargetIdiom.Desktop:
                                        idiom = "xreader.Idiom.Desktop";
                                        break;
                                    default:
                                        idiom = "xreader.Idiom.Unknown";
                                        break;
                                }

                                // Platform and idiom are inserted unquoted, as script expressions.
                                // ProductId, the username and the device id are JSON-serialized,
                                // so they arrive as quoted, escaped string literals.
                                var js = $"xreader.Environment.AppName = \"XReader.Hybrid\";" +
                                    $"xreader.Environment.AppVersion = \"{App.Version.Short}\"; " +
                                    $"xreader.Environment.Platform = {platform}; " +
                                    $"xreader.Environment.Idiom = {idiom}; " +
                                    $"xreader.Environment.ProductId = {JsonConvert.SerializeObject(ItemId ?? string.Empty)}; ";

                                // The username is assigned only when login is enabled and a user
                                // is set; otherwise the page never receives that property.
                                if (LoginManager.Enabled && !string.IsNullOrEmpty(LoginManager.CurrentUser))
                                    js += $"xreader.Environment.CurrentUsername = {JsonConvert.SerializeObject(LoginManager.CurrentUser)}; ";

                                js += $"xreader.Environment.CurrentDeviceId = {JsonConvert.SerializeObject(DeviceManager.DeviceId ?? string.Empty)}; ";

                                // Each saved piece is inserted as raw script text, so it must
                                // already be a valid JavaScript expression. Missing pieces become
                                // null.
                                var (localStorageData, indexedDbData, nativeStorageData) = WebViewBasedViewersUtils.GetSavedUserData(ItemId);
                                js += $"xreader.restoreUserData({localStorageData ?? "null"}, {indexedDbData ?? "null"}, {nativeStorageData ?? "null"}); ";

                                // This script runs before the size is parsed, so the page is
                                // configured even if parsing fails below; only OnInited is skipped
                                // then.
                                ExecuteJavaScript(js);

                                if (!double.TryParse(call.parameters[0], out double width))
                                    return;
                                if (!double.TryParse(call.parameters[1], out double height))
                                    return;

                                // On iOS the reported numbers are discarded in favour of the
                                // view's Width and Height, yet both must still parse or the event
                                // is not raised.
                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    width = Width;
                                    height = Height;
                                }

                                OnInited?.Invoke(this, (width, height));
                                break;
                            }
                        case "GoToPageAtRight":
                            {
                                OnGoToPageAtRight?.Invoke(this, EventArgs.Empty);
                                break;
                            }
                        case "GoToPageAtLeft":
                            {
                                OnGoToPageAtLeft?.Invoke(this, EventArgs.Empty);
                                break;
                            }
                        case "WindowResize":
                            {
                                if (!double.TryParse(call.parameters[0], out double width))
                                    return;
                                if (!double.TryParse(call.parameters[1], out double height))
                                    return;

                                OnWindowResize?.Invoke(this, (width, height));
                                break;
                            }
                        case "BackupUserData":
                            {
                                // With fewer than three parameters nothing is stored, and a
                                // waiting SaveUserData ends only by its timeout.
                                if (call.parameters.Count < 3)
                                    return;
                                string localStorageData = call.parameters[0];
                                string indexedDbData = call.parameters[1];
                                string nativeStorageData = call.parameters[2];
                                WebViewBasedViewersUtils.SetSavedUserData(ItemId, localStorageData, indexedDbData, nativeStorageData);
                                // A second reply for the same request would make SetResult throw.
                                // The catch below absorbs that after the data has already been
                                // stored.
                                SaveUserDataCompletionSource?.SetResult(true);
                                break;
                            }
                        case "ToggleMenu":
                            {
                                OnToggleMenu?.Invoke(this, EventArgs.Empty);
                                break;
                            }
                        // Recognised so it is not treated as an unknown method, but it triggers no
                        // action.
                        case "WebViewReady":
                            break;
                        default:
                            {
                                // Unknown methods without the "XPUB." prefix are ignored.
                                if (call.method.StartsWith("XPUB."))
                                {
                                    OnReceivedXPUBMessage?.Invoke(this, call);
                                }

                                break;
                            }
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
