/*
 * Connects the push-notification plugin to the app. Init records the device token, hands it to the
 * remote catalog to enable pushes, and wires the received, opened and (on iOS) action events to
 * HandleNotification. It then asks for the notification permission on Android 13 and later.
 * HandleNotification extracts a title, body and optional sku from the platform-specific payload
 * and either shows an alert or opens the item's detail page.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.OS;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using Plugin.PushNotification;
using Xamarin.Forms;

namespace ValroVan
{
    public static class PushNotificationsManager
    {
        public static string Token { get; private set; }
        public static async Task Init()
        {
            // A token that is already known is registered at once, and OnTokenRefresh registers
            // again whenever it changes.
            Token = CrossPushNotification.Current.Token;
            if (!string.IsNullOrEmpty(Token))
                OnRegistered(Token);

            CrossPushNotification.Current.OnTokenRefresh += (s, p) =>
            {
                Token = p.Token;
                OnRegistered(Token);
            };

            CrossPushNotification.Current.OnNotificationReceived += (s, p) =>
            {
                HandleNotification(false, p.Data);
            };

            CrossPushNotification.Current.OnNotificationOpened += (s, p) =>
            {
                HandleNotification(true, p.Data);
            };


            if (Device.RuntimePlatform == Device.iOS)
            {
                CrossPushNotification.Current.OnNotificationAction += (s, p) =>
                {
                    HandleNotification(true, p.Data);
                };
            }
            // From API level 33 (Tiramisu) on, posting notifications needs a runtime permission,
            // which is requested only when not yet granted.
            if(Build.VERSION.SdkInt>=BuildVersionCodes.Tiramisu)
            {
                string[] permissions = { Android.Manifest.Permission.PostNotifications };
                bool havePermission = CrossCurrentActivity.Current.Activity.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) == Android.Content.PM.Permission.Granted;
                if (!havePermission)
                {
                    CrossCurrentActivity.Current.Activity.RequestPermissions(permissions, 0);
                }
            }
        }

        public static void HandleNotification(bool opened, System.Collections.Generic.IDictionary<string, object> data)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // The sku comes from a top-level "sku" entry, or else from a.sku inside the
                    // JSON string under "custom".
                    var sku = data.ContainsKey("sku") ? (string)data["sku"] : null;

                    if (string.IsNullOrEmpty(sku) && data.ContainsKey("custom"))
                    {
                        var jobj = JObject.Parse(data["custom"] as string);
                        sku = jobj.SelectToken("$.a.sku")?.ToString();
                    }

                    var title = LocalizedStrings.NotificationAlertDialogTitle;
                    string alert = "";

                    // On iOS the body comes from aps.alert.body, falling back to aps.alert, with
                    // the subtitle prepended on its own line. Other platforms take the body from
                    // "alert" or "body", and a payload with neither shows nothing.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        if (data.ContainsKey("aps.alert.title"))
                            title = data["aps.alert.title"] as string;

                        if (data.ContainsKey("aps.alert.body"))
                            alert = data["aps.alert.body"] as string;
                        else
                            alert = data["aps.alert"] as string;

                        if (data.ContainsKey("aps.alert.subtitle"))
                            alert = (data["aps.alert.subtitle"] as string) + "\n" + alert;
                    }
                    else
                    {
                        if (data.ContainsKey("title"))
                            title = data["title"] as string;

                        if (data.ContainsKey("alert"))
                            alert = data["alert"] as string;
                        else if (data.ContainsKey("body"))
                            alert = data["body"] as string;
                        else return;
                    }


                    // Without an sku, only received notifications show an alert. With one, an
                    // opened notification goes straight to the detail page, while a received one
                    // asks first. For example, {"title":"Sale","body":"New","sku":"X1"} received
                    // on Android shows "New" titled "Sale", and Open calls
                    // PresentDetailPage("X1").
                    if (string.IsNullOrEmpty(sku))
                    {
                        if (!opened)
                            UIManager.Current.DisplayAlert(title, alert);
                    }
                    else if (opened || await UserDialogs.Instance.ConfirmAsync(alert, title, LocalizedStrings.Open, LocalizedStrings.Cancel))
                        await UIManager.Current.PresentDetailPage(sku);
                }
                catch (Exception) { }
            });
        }
            
        static void OnRegistered(string token)
        {
            // Skipped for an empty token or when no remote catalog exists yet. Otherwise
            // registration runs on a background task that is not awaited, and any exception it
            // throws is discarded.
            if (string.IsNullOrEmpty(token))
                return;
            if (CatalogManager.RemoteCatalog == null)
                return;
            Task.Factory.StartNew(async () => {
                try
                {
                    await CatalogManager.RemoteCatalog.SetPushNotificationsEnabled(true, token);
                }catch(Exception)
                {
                }
            });
        }
    }

}
