using System;
using System.Collections.Generic;
using System.IO;

namespace ValroVan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using ValroVan;
    using Xamarin.Forms;
    using PelreRel;

    /// <summary>
    /// Holds the key/value pairs read from the embedded shelfconfig.xml. Until Init has loaded
    /// them, every getter returns its default.
    /// </summary>
    public static class ShelfInstanceManager
    {
        private static List<ApplicationPreferencesItemModel> shelfConfig;

        /// <summary>
        /// Call this to load and init custom application preferences from XML
        /// </summary>
        /// <returns></returns>
        public static bool Init()
        {
            try
            {
                var type = typeof(App);
                var info = type.GetTypeInfo();
                var assembly = info.Assembly;
                // The resource is looked up by this exact name in the assembly that contains App.
                // If it is absent, the reader construction throws and Init returns false.
                var stream = assembly.GetManifestResourceStream("shelfconfig.xml");
                var reader = new StreamReader(stream);
                string inputContents = reader.ReadToEnd();
                TextReader textReader = new StringReader(inputContents);

                var serializer = new XmlSerializer(typeof(ApplicationPreferencesModel));

                var preferences = (ApplicationPreferencesModel)serializer.Deserialize(textReader);

                // Items is null when the file has no Item elements; the getters treat that the
                // same as an empty list.
                shelfConfig = preferences.Items;

                // Init reports success only if the custom setup also returns true.
                return InitCustomCode();
            }
            catch
            {
                // A failure before the assignment above leaves shelfConfig as it was. A failure
                // inside InitCustomCode comes after the config has been stored.
                return false;
            }
        }

        public static string GetConfigValue(string keyName)
        {
            if (shelfConfig == null || shelfConfig.Count < 1)
            {
                return "";
            }

            // Keys match ordinally and case-sensitively. If a key appears twice, the first item
            // wins.
            if (shelfConfig.Exists(x => x.Key == keyName))
            {
                return shelfConfig.Find(x => x.Key == keyName).Value;
            }

            return "";
        }

        public static bool GetBoolConfigValue(string keyName)
        {
            var value = GetConfigValue(keyName);

            // Only "true" in any casing counts. A missing key, "1" or "yes" all give false.
            return value.ToLowerInvariant().Equals("true");
        }

        public static int GetIntConfigValue(string keyName)
        {
            var value = GetConfigValue(keyName);

            int ret;
            // A missing or non-numeric value gives 0, the same as a stored "0". So "42" gives 42,
            // while "4.2" gives 0.
            if (Int32.TryParse(value, out ret))
            {
                return ret;
            }
            else
            {
                return 0;
            }
        }

        public static string GetShelfID()
        {
            // Returns an empty string when no "shelf.id" item exists.
            return GetConfigValue("shelf.id");
        }

        #region Here be custom code (Alt+4 to collapse)

        /* Put your custom code here and overwrite from FRAMEWORK */

        #region Easing to configs

        public static string gpiaplpk
        {
            get { 
                return StringUtils.Base64Decode("YOUR_BASE64_ENCODED_GOOGLE_PLAY_LICENSE_KEY");
            }   
        }

        public static string msacssios
        {
            get
            {
                return "YOUR_APPCENTER_IOS_APP_SECRET";
            }
        }

        public static string msacssand
        {
            get
            {
                return "YOUR_APPCENTER_ANDROID_APP_SECRET";
            }
        }
        #endregion

        public static bool InitCustomCode()
        {
            // By default, PubShelf provides the AYCE subscription-based
            // IAP option, but it can be overridden with the lines below.
            var iaps = new Dictionary<SubscriptionPeriod, string>();
            // Add throws on a repeated period, so each period can be listed only once.
            iaps.Add(SubscriptionPeriod.OneMonth, "com.elratia.shelf.subscription");
            iaps.Add(SubscriptionPeriod.OneYear, "com.elratia.shelf.subscription12");
            // Assigning the dictionary replaces the whole option set, not just these entries.
            AllYouCanEatSubscriptionsManager.AllYouCanEatSubscriptionOptions = iaps;

            // Below you can customize various aspects of the shelf app's
            // appearance and behavior.

            // 1. When this command is called, a begin subscription popup is shown.
            ShelfInstanceManager.CustomActions.UnlockItemFromPage = new Command<(CatalogItem item, ShelfPage page)>(args =>
            {
                args.page.ManageSubscription();
            });

            return true;
        }

        #endregion

        /// <summary>
        /// These commands can be used for hooking custom behavior to various interactions. For example,
        /// if you have a custom login system, you can set the AlternativeLoginMethods here. Using
        /// AlternativeLoginMethods, bypasses all the default login methods and replaces them with
        /// the custom ones.
        /// </summary>
        public static class CustomActions
        {
            public static AsyncCommand LoadExtrasCommand;
            /// <summary>
            /// This starts as an empty list rather than null, so entries can be added without
            /// creating it first.
            /// </summary>
            public static List<(string title, AsyncCommand command)> AlternativeLoginMethods = new List<(string title, AsyncCommand command)>();

            public static Command<ShelfMenuView> ApplyPageMenuCustomization;
            public static Command<ShelfMenuView> ApplyPageMenuCustomization2;
            public static Command<(CatalogItem item, ShelfPage page)> UnlockItemFromPage;
            public static Command<(string settingName, ShelfPage page)> ManageSubscriptions;
            public static Command<ThemeManager> ApplyPageTheme;
            public static Command<ThemeManager> ApplyAppTheme;

            public static Command<(Picker filterQualifierPicker, Dictionary<string, Picker> searchFieldPickers)> SearchPickersItemSelectedCommand;

            public static Command<(XReaderPageViewModel pageViewModel, string filePath)> XReaderBeforePageLoad;
            public static Command<(XReaderPageViewModel pageViewModel, string filePath)> XReaderAfterPageLoad;
            public static Command<XReaderPageViewModel> XReaderInit;
            public static Command<ShelfDetailView> DetailViewLoadedCommand;
            public static Command<PdfViewerPage> PdfViewerLoadedCommand;
            public static Command<(
                string firstName,
                string lastName,
                bool isSubscribed)> UserSignedUp;
            public static Command<ShelfPage> ShelfPageAppearingCommand;
            public static Command OnboardingCompletedCommand;

            public delegate string GetSkuForIAPDelegate(CatalogItem item);

            public static GetSkuForIAPDelegate GetSkuForIAP;

            /// <summary>
            /// This function is called when we receive a JSON-RPC message from XPUB. You can use this
            /// function to handle app-specific messages. Two parameters are provided:
            /// 
            ///  - document: The XPUB viewer
            ///  
            ///  - message: The JSON-RPC call
            /// </summary>
            public delegate bool HandleXPUBMessageDelegate(XPUBDocument document, JsonRpcCall message);
            public static HandleXPUBMessageDelegate HandleXPUBMessage;

        }
    }
}
