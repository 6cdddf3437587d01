/*
 * Connects the app to a remote CMS. It downloads the catalog as an SQLite file, swaps it into
 * place and checks a SHA-256 fingerprint against a stored copy. It then answers catalog queries
 * for pages, sections, items, links and metadata by walking a tree of category rows in that
 * database. Account, purchase, coupon, subscription and push calls go out as form-encoded POSTs
 * carrying apiKey and the app code, plus username and session token once Login or
 * SetCurrentSession has set them. Load must succeed before any catalog query, because every query
 * reads the db connection and category ids that Load sets. Built items and metadata keys are
 * cached, and the cache is dropped whenever the localization changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Essentials;

namespace ValroVan
{
    /// <summary>
    /// Acts as the remote catalog, as the classic username/password login provider and as the
    /// coupon redeemer. All three roles share the same apiUrl, apiKey and session fields.
    /// </summary>
    public class ShelfCmsBackend : RemoteCatalogManager, IClassicLoginProvider, ICouponsManager
    {
        /// <summary>
        /// The download lands in catalogDownloadFilePath first. Load moves it over
        /// catalogCacheFilePath only when LoadCatalogFromNetwork returned true, so a failed or
        /// timed-out download leaves the previous cached catalog usable.
        /// </summary>
        protected string catalogDownloadFilePath = null;
        protected string catalogCacheFilePath = null;
        /// <summary>
        /// JSON file holding the date and hash computed after a network load. Offline starts read
        /// it back to validate the cached catalog, and it is deleted together with the old cache
        /// whenever a new catalog arrives.
        /// </summary>
        private string catalogFingerprintFilePath = null;
        
        protected string apiUrl = null;
        protected string apiStore = null;
        protected string apiAppName = null;
        /// <summary>
        /// Sent as the domain form field on receipt, payload and password calls; it is never
        /// reassigned in this class.
        /// </summary>
        protected string apiDomain = "valrovan";

        /// <summary>
        /// Opened by Load on the cached catalog file and read by every catalog query. It stays null
        /// until the first successful open, so queries made before Load throw or fall into their
        /// catch blocks. Load closes it before the cache file is replaced.
        /// </summary>
        protected SQLiteConnection db = null;
        /// <summary>
        /// Shared by concurrent LoadCatalogFromNetwork calls so that only one download runs at a
        /// time. The first caller creates it and starts the downloader, later callers await the
        /// same task, and it is reset to null once the result has been read.
        /// </summary>
        private TaskCompletionSource<bool> downloadCatalogCompletionSource = null;

        /// <summary>
        /// Items built by GetItemFromCatalog, keyed by item id, including proof ids that end in
        /// __proof__. PurgeCaches replaces it with an empty map so that localized titles are
        /// rebuilt for a new language.
        /// </summary>
        private Dictionary<string, CatalogItem> CachedItems { get; set; } = new Dictionary<string, CatalogItem>();

        /// <summary>
        /// Ids of root categories found by Load; -1 means not found yet. appdataIssuesCatId stays
        /// -1 when the catalog has no metadata/issues root, and GetIssueMetadata then skips
        /// per-issue overrides.
        /// </summary>
        protected int appdataSettingsCatId = -1;
        protected int appdataPagesCatId = -1;
        protected int appdataIssuesCatId = -1;

        /// <summary>
        /// The as cast gives null when the active remote catalog is some other backend type.
        /// </summary>
        public static ShelfCmsBackend Current
        {
            get
            {
                return CatalogManager.RemoteCatalog as ShelfCmsBackend;
            }
        }

        public bool UseTestCatalog { get; set; } = false;
        public string apiPlatformCode { get; protected set; }
        /// <summary>
        /// Used as the last path segment of the catalog request, so UseTestCatalog must be set
        /// before Load to fetch the test catalog.
        /// </summary>
        protected string apiEnvironment
        {
            get
            {
                return UseTestCatalog ? "test" : "production";
            }
        }

        /// <summary>
        /// Read once from DeviceManager in the constructor and sent as device_id or devuuid.
        /// </summary>
        public string apiDeviceId { get; protected set; }
        
        /// <summary>
        /// Session state set by Login or SetCurrentSession and cleared by Logout. IsLoggedIn looks
        /// only at the session token, so a username without a token does not count as logged in.
        /// </summary>
        private string apiUsername { get; set; } = null;
        private int apiUserId { get; set; } = 0;
        private string apiSessionToken { get; set; } = null;
        /// <summary>
        /// Picks the key from the backend URL. A URL starting with the test host prefix gets one
        /// fixed key, and any other URL, including a null apiUrl, gets the other key.
        /// </summary>
        private string apiKey
        {
            get
            {
                if(apiUrl?.StartsWith(@"https://cms-test.example") ?? false)
                    return "apikey";

                return "<API_KEY>";
            }
        }

        /// <summary>
        /// Built lazily by GetItemMetadataKeys and reset by PurgeCaches. Null means not built yet;
        /// an empty list means the catalog has no meta-keys category.
        /// </summary>
        private List<CatalogItemMetadataKey> ItemMetadataKeys { get; set; } = null;

        public override bool IsRemote
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Setting the language throws away cached items and metadata keys, because their titles
        /// and values were resolved through the previous LocalizationsPriority.
        /// </summary>
        public override string CurrentLocalization
        {
            get
            {
                return base.CurrentLocalization;
            }
            set
            {
                base.CurrentLocalization = value;
                this.PurgeCaches();
            }
        }

        /// <summary>
        /// All three file paths sit in the catalogs folder. Platform codes pair iOS with macOS and
        /// Android with UWP; on any other platform apiPlatformCode and apiStore stay null.
        /// </summary>
        public ShelfCmsBackend() : base()
        {
            this.catalogCacheFilePath = Path.Combine(FileManager.CatalogsFolder, "catalog.sqlite");
            this.catalogDownloadFilePath = Path.Combine(FileManager.CatalogsFolder, "catalog.sqlite.download");
            this.catalogFingerprintFilePath = Path.Combine(FileManager.CatalogsFolder, "catalog.sqlite.fingerprint");

            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.macOS)
            {
                this.apiPlatformCode = "ios";
                this.apiStore = "itunes";
            }
            else if (Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
            {
                this.apiPlatformCode = "and";
                this.apiStore = "play";
            }

            // Device id, app id and backend URL are read once here, so later changes to the config
            // or device id are not picked up by this instance.
            this.apiDeviceId = DeviceManager.DeviceId;
            this.apiAppName = App.Config.Shelf.Id;
            this.apiUrl = App.Config.Shelf.Backend.Url;
        }

        /// <summary>
        /// Called when the language changes. The next GetItemFromCatalog or GetItemMetadataKeys
        /// call rebuilds its result from the database.
        /// </summary>
        protected void PurgeCaches()
        {
            this.CachedItems = new Dictionary<string, CatalogItem>();
            this.ItemMetadataKeys = null;
        }

        /// <summary>
        /// The steps run in a fixed order: base load, then an optional network refresh and file
        /// swap, then the database open and category lookups, the localization lists, the
        /// fingerprint write or check, and finally coupon version gating. It returns true only when
        /// the catalog opened and its fingerprint was either written or matched.
        /// </summary>
        public override async Task<bool> Load()
        {
            // Cleared first so that availability is only reported again after the new database and
            // localizations are in place.
            this.IsAvailable = false;

            if(!await base.Load())
                return false;

            bool isLoadedFromNetwork = await this.LoadCatalogFromNetwork();
            this.IsLoadedFromNetwork = isLoadedFromNetwork;
            if (isLoadedFromNetwork)
            {
                // The open connection is closed before the file it points at is deleted and
                // replaced by the download.
                if(this.db != null)
                    this.db.Close();

                // The old fingerprint goes with the old cache, since it hashes the old items; a
                // new one is written further down.
                if (FileManager.FileExists(catalogCacheFilePath))
                    FileManager.DeleteFile(catalogCacheFilePath);

                if (FileManager.FileExists(catalogFingerprintFilePath))
                    FileManager.DeleteFile(catalogFingerprintFilePath);

                FileManager.MoveFile(this.catalogDownloadFilePath, this.catalogCacheFilePath);
            }
            else
            {
                // Offline start with no earlier download: there is nothing to open, so the load
                // fails with whatever message LoadCatalogFromNetwork left.
                if (!FileManager.FileExists(catalogCacheFilePath))
                    return false;
            }

            try
            {
                // FullMutex serializes access to the one shared connection across threads. The
                // final true tells sqlite-net to store DateTime values as ticks.
                this.db = new SQLiteConnection(this.catalogCacheFilePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                if (this.db == null)
                    throw new Exception("error connecting to database catalog");

                // The settings and pages roots are required. ElementAt(0) throws when the query
                // finds no row, and the catch below turns that into ErrorLoadingCatalog.
                this.appdataSettingsCatId = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == null) && (x.Type == "appdata") && (x.Item == "settings"))).ElementAt(0).Id;
                this.appdataPagesCatId = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == null) && (x.Type == "appdata") && (x.Item == "pages"))).ElementAt(0).Id;

                try
                {
                    // The issues root is optional. FirstOrDefault gives null, reading .Id then
                    // throws, and the empty catch leaves appdataIssuesCatId unchanged.
                    this.appdataIssuesCatId = this.db.Table<LanrovanSQLiteCategory>().FirstOrDefault(x => ((x.Parent == null) && (x.Type == "metadata") && (x.Item == "issues"))).Id;
                }
                catch(Exception) { }

                this.LocalizationsList = new List<CatalogLocalization>();
                this.DefaultLocalizationsPriority = new List<string>();

                // Both localization categories sit under settings. Priority rows hold the language
                // codes, ordered by their Item text, and list rows hold each language's display
                // name.
                int localizationsPriorityCatId = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == appdataSettingsCatId) && (x.Type == "localizations") && (x.Item == "priority"))).ElementAt(0).Id;
                int localizationsListCatId = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == appdataSettingsCatId) && (x.Type == "localizations") && (x.Item == "list"))).ElementAt(0).Id;
                foreach (LanrovanSQLiteCatalogLocalization lanrovanLoc in this.db.Table<LanrovanSQLiteCatalogLocalization>().Where(x => x.CategoryId == localizationsPriorityCatId).OrderBy(x => x.Item))
                {
                    this.DefaultLocalizationsPriority.Add(lanrovanLoc.Language);

                    // A priority language with no row in the list category still counts for
                    // priority, but it is left out of LocalizationsList.
                    LanrovanSQLiteCatalogLocalization correspondingLocalization = this.db.Table<LanrovanSQLiteCatalogLocalization>().Where(x => ((x.CategoryId == localizationsListCatId) && (x.Language == lanrovanLoc.Language))).FirstOrDefault();
                    if(correspondingLocalization == null)
                        continue;
                    // English display names from the catalog are swapped for the languages' own
                    // names before they go into LocalizationsList; any other name passes through
                    // as stored.
                    if(correspondingLocalization.Item.Equals("Chinese"))
                        correspondingLocalization.Item = "中文";
                    else if(correspondingLocalization.Item.Equals("Arabic"))
                        correspondingLocalization.Item = "عربى";
                    else if(correspondingLocalization.Item.Equals("Greek"))
                        correspondingLocalization.Item = "Ελληνική";
                    else if(correspondingLocalization.Item.Equals("Japanese"))
                        correspondingLocalization.Item = "日本語";
                    else if(correspondingLocalization.Item.Equals("Hindi"))
                        correspondingLocalization.Item = "हिन्दी";
                    else if(correspondingLocalization.Item.Equals("Bengali/Bangla"))
                        correspondingLocalization.Item = "বাংলা";
                    else if(correspondingLocalization.Item.Equals("Indonesian"))
                        correspondingLocalization.Item = "Bahasa Indonesia";
                    else if(correspondingLocalization.Item.Equals("Swahili"))
                        correspondingLocalization.Item = "Kiswhaili";

                    if(correspondingLocalization != null)
                        this.LocalizationsList.Add(new CatalogLocalization(correspondingLocalization.Language, correspondingLocalization.Item));
                }
                // The self-assignment goes through the overridden setter, which clears the
                // CachedItems and ItemMetadataKeys built against the previous catalog.
                this.CurrentLocalization = this.CurrentLocalization; // DefaultLocalizationsPriority could have changed
            }
            catch (Exception)
            {
                this.LoadErrorMessage = LocalizedStrings.ErrorLoadingCatalog;
                return false;
            }

            // Set before the fingerprint step, which reads items through the now open database.
            this.IsAvailable = true;

            // Generate catalog fingerprint and verify it
            var sha256 = global::System.Security.Cryptography.SHA256.Create();
            // sw collects the hash input in this order: every item's Fingerprint, then a UTC date
            // string, then superSecret. Both branches below must append in the same order, or the
            // stored and the recomputed hashes will differ.
            var sw = new StringWriter();
            string superSecret;
            try
            {
                string onTheBusInTheBus = "<FINGERPRINT_SALT>";
                
                // The licensing key comes from the shelf-licensing-key metadata key and may be
                // null; string concatenation turns a null into an empty segment.
                string licensingKey = this.GetLicensingKey();
                // Items are taken in the order the issue table query returns them. Enumerating
                // them also fills CachedItems.
                foreach (CatalogItem catalogItem in this.GetAllItemsFromCatalog())
                {
                    var fingerprint = catalogItem.Fingerprint;
                    sw.Write(fingerprint);
                }
                // superSecret joins the app id, the licensing key and a constant string with
                // single-letter separators. Changing any of these makes every stored fingerprint
                // fail to match.
                superSecret = "z" + App.Config.Shelf.Id + "i" + licensingKey + "k" + onTheBusInTheBus;
            }
            catch(Exception)
            {
                this.LoadErrorMessage = "Error generating catalog fingerprint";
                return false;
            }
            // After a fresh download the date is the current UTC time formatted by ToSqlDateTime.
            // It is stored next to the hash so that offline starts can rebuild exactly the same
            // input.
            if (isLoadedFromNetwork)
            {
                try
                {
                    string dateStr = StringUtils.ToSqlDateTime(DateTime.UtcNow);
                    sw.Write(dateStr);

                    sw.Write(superSecret);

                    // SHA-256 is taken over the ASCII bytes of the whole text and rendered by
                    // ToHexString. Encoding.ASCII maps every non-ASCII character to '?'.
                    string calculatedFingerprint = StringUtils.ToHexString(sha256.ComputeHash(Encoding.ASCII.GetBytes(sw.ToString())));
                    
                    string fingerprintJson = JsonConvert.SerializeObject(new Dictionary<string, string>()
                    {
                        { "Version", "1.0" },
                        { "DateUtc", dateStr },
                        { "Fingerprint", calculatedFingerprint }
                    });
                    // The file holds a flat JSON object with Version 1.0, DateUtc and Fingerprint.
                    FileManager.WriteLocalFile(this.catalogFingerprintFilePath, fingerprintJson);
                }
                catch(Exception)
                {
                    this.LoadErrorMessage = LocalizedStrings.ErrorLoadingCatalog;
                    return false;
                }
            }
            else
            {
                try
                {
                    // Offline path. A missing or unparsable file, or a missing DateUtc or
                    // Fingerprint key, throws and fails validation just as a hash mismatch does.
                    string fingerprintJson = FileManager.ReadLocalFile(this.catalogFingerprintFilePath);
                    Dictionary<string, string> fingerprintDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(fingerprintJson);
                    string fingerprintDateUtc = fingerprintDictionary["DateUtc"];
                    sw.Write(fingerprintDateUtc);
                    
                    sw.Write(superSecret);
                    string calculatedFingerprint = StringUtils.ToHexString(sha256.ComputeHash(Encoding.ASCII.GetBytes(sw.ToString())));
                    // Any change to item fingerprints, the app id, the licensing key or the stored
                    // date makes the recomputed hash differ. The load then fails even though the
                    // database opened.
                    if (calculatedFingerprint != fingerprintDictionary["Fingerprint"])
                    {
                        this.LoadErrorMessage = "Error validating catalog fingerprint";
                        return false;
                    }
                }
                catch (Exception)
                {
                    this.LoadErrorMessage = "Error validating catalog fingerprint";
                    return false;
                }
            }

            try
            {
                // Coupon gating runs only when CouponsManager is enabled and the
                // remote-coupons-override key exists. The key's LocalizedName lists inclusive
                // version ranges separated by commas, each written as start-end. Example: with
                // '1.0-1.4,2.0-2.2', app 2.1 keeps coupons, while app 1.5 matches no range and
                // CouponsManager is disposed.
                var qaMetadataKeys = this.GetItemMetadataKeys();

                if (CouponsManager.Enabled)
                {
                var appVersion = AppInfo.Version;
                    if (qaMetadataKeys.Any(k => k.Name.Equals("remote-coupons-override")))
                {
                        CatalogItemMetadataKey couponsChangeKey = qaMetadataKeys.First(k => k.Name.Equals("remote-coupons-override"));
                        var couponsEnabledRanges = couponsChangeKey.LocalizedName.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                        bool hideCoupons = true;
                        foreach (var couponsEnabledRange in couponsEnabledRanges)
                        {
                            // The split is on '-', and new Version needs at least major.minor. A
                            // range without an end part, or a version like '2', throws; the empty
                            // catch below then skips the gating and leaves coupons enabled.
                            var couponsEnabledRange_items = couponsEnabledRange.Split("-", StringSplitOptions.RemoveEmptyEntries).ToList();
                            var startVersion = new Version(couponsEnabledRange_items[0]);
                            var endVersion = new Version(couponsEnabledRange_items[1]);

                            if (appVersion >= startVersion && appVersion <= endVersion)
                            {
                                hideCoupons = false;
                                break;
                            }
                        }
                                
                        if(hideCoupons)
                            CouponsManager.Dispose();
                    }
                }
            }
            catch(Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Works in two stages. A POST to catalog/{app}/{platform}/{environment} returns JSON whose
        /// result field is the download URL, and then the file is fetched to
        /// catalogDownloadFilePath. Returns true only when the downloader reports completion.
        /// </summary>
        private async Task<bool> LoadCatalogFromNetwork()
        {
            // Without internet there is no request at all, and Load falls back to the cached
            // catalog if one exists.
            if(!DeviceManager.InternetAvailable)
            {
                this.LoadErrorMessage = LocalizedStrings.NoInternetConnection + "\n\n" + LocalizedStrings.NoInternetConnectionExplanation;
                return false;
            }
            string catalogDownloadUrl = null;
            using (var client = new HttpClient())
            {
                var requestTime = DateTime.Now;
                try
                {
                    try
                    {
                        // A 10-second timeout bounds the URL request; HttpClient reports a timeout
                        // as TaskCanceledException.
                        client.Timeout = TimeSpan.FromSeconds(10);
                        string url = Path.Combine(this.apiUrl, "catalog", this.apiAppName, this.apiPlatformCode, this.apiEnvironment);

                        var values = new[]
                        {
                            new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                        };

                        var content = new FormUrlEncodedContent(values);
                        // The body is read whatever the status, but it is only parsed on success.
                        var response = await client.PostAsync(url, content);
                        var responseString = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            // Expects a flat JSON object of string values. A missing result key
                            // throws KeyNotFoundException, which the outer catch reports as a URL
                            // error.
                            Dictionary<string, string> dataDictionary = JsonConvert.DeserializeObject<Dictionary<string, string> > (responseString);
                            catalogDownloadUrl =  dataDictionary["result"];
                        }    
                        else
                        {
                            this.LoadErrorMessage = string.Format("HTTP Error {0}", response.StatusCode);
                            return false;
                        }
                    }
                    catch (TaskCanceledException catchedExc)
                    {   /// no internet connection: TaskCanceledException will be thrown at timeout
                        // A cancellation that came before the full timeout had passed is treated
                        // as transient: after one second the method calls itself again with a
                        // fresh client and its own 10-second window. A cancellation at or after 10
                        // seconds is rethrown to the outer catch.
                        if ((DateTime.Now - requestTime) >= client.Timeout)
                        {
                            throw catchedExc;
                        }

                        await Task.Delay(1000);
                        return await this.LoadCatalogFromNetwork();
                    }
                }
                catch (Exception error)
                {
                    this.LoadErrorMessage = "Error getting catalog url\n" + error.Message;
                    Analytics.Current.TrackError(error);
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(catalogDownloadUrl))
            {
                this.LoadErrorMessage = "Error getting catalog url";
                return false;
            }

            // Only a caller that finds no pending download creates a completion source and starts
            // a downloader. thisDownloadCatalogCompletionSource is captured so the handlers
            // complete this attempt's task even after the field has been cleared.
            TaskCompletionSource<bool> thisDownloadCatalogCompletionSource = null;
            if (this.downloadCatalogCompletionSource == null)
            {
                thisDownloadCatalogCompletionSource = new TaskCompletionSource<bool>();
                this.downloadCatalogCompletionSource = thisDownloadCatalogCompletionSource;

                IFileDownloader catalogDownloader = DownloadManager.MakeFileDownloader();
                catalogDownloader.DownloadError += (s, error) =>
                {
                    this.LoadErrorMessage = error;
                    thisDownloadCatalogCompletionSource.TrySetResult(false);
                };
                catalogDownloader.DownloadCompleted += (s, e) =>
                {
                    thisDownloadCatalogCompletionSource.TrySetResult(true);
                };

                // When a cached catalog exists to fall back on, the download is cut off after 20
                // seconds: the timer cancels the downloader and completes with false, so Load uses
                // the cache. Without a cache there is no time limit. The timer returns false so it
                // fires once, and it does nothing if its download already finished or a newer one
                // replaced it.
                if (FileManager.FileExists(catalogCacheFilePath))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Device.StartTimer(TimeSpan.FromSeconds(20), () =>
                        {
                            if ((this.downloadCatalogCompletionSource == null) || (thisDownloadCatalogCompletionSource != this.downloadCatalogCompletionSource))
                                return false;

                            catalogDownloader.CancelAsync();
                            thisDownloadCatalogCompletionSource.TrySetResult(false);
                            return false;
                        });
                    });
                }

                // Started without awaiting; completion arrives through the DownloadCompleted or
                // DownloadError event.
                catalogDownloader.DownloadFileAsync(catalogDownloadUrl, this.catalogDownloadFilePath);
            }

            // Every concurrent caller awaits the same task. Clearing the field afterwards lets the
            // next Load start a fresh download.
            bool result = await this.downloadCatalogCompletionSource.Task;
            this.downloadCatalogCompletionSource = null;
            return result;
        }

        /// <summary>
        /// Reads update settings from the metadata keys app-mandatory-update-version-{platform} and
        /// app-update-version-{platform}, mandatory first; the first one present decides. Example:
        /// for app 3.1, a mandatory key of 3.2 gives (true, 3.2, url, true), and a key of 3.0 gives
        /// (false, 3.0, url, true). Any error returns the all-default tuple.
        /// </summary>
        public async override Task<(bool AvailableVersion, Version AvailableVersionNumber, string AvailableVersionURL, bool AvailableVersionMandatory) > CheckForAppUpdate()
        {
            var rslt = (updateAvailable: false, appVersion: (Version)null, appUrl: (string)null, isMandatory: false);
            try
            {
                var qaMetadataKeys = this.GetItemMetadataKeys();

                // These platform names differ from apiPlatformCode; for example Android is android
                // here but and in API calls.
                string platform;
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        platform = "ios";
                        break;

                    case Device.Android:
                        platform = "android";
                        break;

                    case Device.macOS:
                        platform = "mac";
                        break;

                    case Device.UWP:
                        platform = "win";
                        break;

                    default:
                        platform = "unknown";
                        break;
                }

                var appVersion = AppInfo.Version;
                for(int mandatory=1; mandatory >= 0; mandatory--)
                {
                    var qualifier = mandatory==1 ? "-mandatory-" : "-";
                    var updateVersionKeyName = "app" + qualifier + "update-version-" + platform;
                    var updateUrlKeyName = "app" + qualifier + "update-url-" + platform;

                    if (qaMetadataKeys.Any(k => k.Name.Equals(updateVersionKeyName)))
                    {
                        // The key's LocalizedName must parse as a Version. A value like 'abc'
                        // throws, and the method returns the default tuple.
                        rslt.appVersion = new Version(qaMetadataKeys.First(k => k.Name.Equals(updateVersionKeyName)).LocalizedName);
                        if (qaMetadataKeys.Any(k => k.Name.Equals(updateUrlKeyName)))
                        {
                            rslt.appUrl = qaMetadataKeys.First(k => k.Name.Equals(updateUrlKeyName)).LocalizedName;
                        }
                        else
                        {
                            // With no URL key for the platform, the link falls back to the app
                            // store URL.
                            rslt.appUrl = await App.GetAppStoreUrl();
                        }

                        rslt.isMandatory = mandatory == 1;

                        // Only a strictly greater remote version counts as an update. An equal or
                        // older version still returns its version, URL and mandatory flag.
                        rslt.updateAvailable = rslt.appVersion > appVersion;

                        return rslt;
                    }
                }
            }
            catch (Exception)
            {
            }
            return rslt;
        }

        /// <summary>
        /// Maintenance is signalled by the app-maintenance-message key simply existing, and its
        /// LocalizedName is the message. Errors, including a database that is not open, report no
        /// maintenance.
        /// </summary>
        public override bool CheckForMaintenance(out string maintenanceMessage)
        {
            maintenanceMessage = null;
            try
            {
                var qaMetadataKeys = this.GetItemMetadataKeys();

                if (qaMetadataKeys.Any(k => k.Name.Equals("app-maintenance-message")))
                {
                    maintenanceMessage = qaMetadataKeys.First(k => k.Name.Equals("app-maintenance-message")).LocalizedName;
                    return true;
                }
            }
            catch(Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Links live under an optional appdata/links root, each as a link category in Position
        /// order, with label and url metadata children. Those children are read as localized text
        /// only, with no fallback to their Item. Links with an empty url are dropped, and any error
        /// returns the links gathered so far.
        /// </summary>
        public override List<CatalogLink> GetLinks()
        {
            List<CatalogLink> rslt = new List<CatalogLink>();
            try
            {
                int? appdataLinksCatId = this.db.Table<LanrovanSQLiteCategory>().FirstOrDefault(x => ((x.Parent == null) && (x.Type == "appdata") && (x.Item == "links")))?.Id;
                if (!appdataLinksCatId.HasValue)
                    return rslt;

                foreach (LanrovanSQLiteCategory linkCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == appdataLinksCatId) && (x.Type == "link"))).OrderBy(x => x.Position))
                {
                    CatalogLink link = new CatalogLink();
                    foreach(LanrovanSQLiteCategory linkProp in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == linkCat.Id) && (x.Type == "metadata"))).OrderBy(x => x.Position))
                    {
                        switch(linkProp.Item)
                        {
                            case "label":
                                link.Label = this.GetCatValue(linkProp, false);
                                break;

                            case "url":
                                link.Url = this.GetCatValue(linkProp, false);
                                break;
                        }
                    }
                    if(!string.IsNullOrEmpty(link.Url))
                        rslt.Add(link);
                }
            }
            catch { }
            return rslt;
        }

        /// <summary>
        /// Returns null when the key is absent. There is no try here, so a database that is not
        /// open throws to the caller.
        /// </summary>
        public override string GetLicensingKey()
        {
            var metadataKeys = this.GetItemMetadataKeys();

            if (metadataKeys.Any(k => k.Name.Equals("shelf-licensing-key")))
            {
                return metadataKeys.First(k => k.Name.Equals("shelf-licensing-key")).LocalizedName;
            }

            return null;
        }

        /// <summary>
        /// The rootpage category under settings names the page through its Item. A missing category
        /// or page gives null.
        /// </summary>
        public override CatalogPage GetRootPage()
        {
            try
            {
                string rootPageName = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == appdataSettingsCatId) && (x.Type == "rootpage"))).ElementAt(0).Item;
                return this.GetPage(rootPageName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a page from the page category named pageId under the pages root, reading its
        /// children in Position order. Metadata children fill the abstract and footers with
        /// localized text only, theme takes the raw Item, image children fall back to their Item,
        /// and section children go through GetPageSection. An unknown pageId makes ElementAt throw,
        /// and the method returns null.
        /// </summary>
        public override CatalogPage GetPage(string pageId)
        {
            try
            {
                LanrovanSQLiteCategory pageCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == appdataPagesCatId) && (x.Type == "page") && (x.Item == pageId))).ElementAt(0);
                if (pageCat == null)
                    return null;

                CatalogPage rslt = new CatalogPage(pageId);

                // The title falls back to the category Item, which is the page id, when no
                // localization exists.
                rslt.Title = this.GetCatValue(pageCat);

                foreach (LanrovanSQLiteCategory sectionCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => x.Parent == pageCat.Id).OrderBy(x => x.Position))
                {
                    switch(sectionCat.Type)
                    {
                        case "metadata":
                            switch(sectionCat.Item)
                            {
                                case "abstract":
                                    rslt.Abstract = this.GetCatValue(sectionCat, false);
                                    break;

                                case "footer":
                                    rslt.Footer = this.GetCatValue(sectionCat, false);
                                    break;

                                case "footerHTML":
                                    rslt.FooterHtml = this.GetCatValue(sectionCat, false);;
                                    break;
                            }
                            break;

                        case "theme":
                            rslt.Theme = sectionCat.Item;
                            break;

                        case "coverimage":
                            rslt.CoverImage = this.GetCatValue(sectionCat);
                            break;

                        case "headcoverimage":
                            rslt.HeadCoverImage = this.GetCatValue(sectionCat);
                            break;

                        case "titlebarimage":
                            rslt.TitleBarImage = this.GetCatValue(sectionCat);
                            break;

                        case "section":
                            CatalogPageSection section = this.GetPageSection(sectionCat);
                            if(section != null)
                                rslt.Sections.Add(section);
                            break;
                    }
                }

                return rslt;
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The kind comes from an optional kind child and defaults to issueList. Kind-specific
        /// children are read first, then a second pass sets title, abstract and cssClasses. An
        /// unknown kind returns null, and GetPage skips the section.
        /// </summary>
        private CatalogPageSection GetPageSection( LanrovanSQLiteCategory sectionCat )
        {
            // get identifier
            LanrovanSQLiteCategory kindCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == sectionCat.Id) && (x.Type == "kind"))).FirstOrDefault();

            string sectionKind = "issueList";
            if (kindCat != null)
                sectionKind = kindCat.Item;

            // get specific content
            CatalogPageSection rslt;
            switch (sectionKind)
            {
                // pageList and issueList store only the referenced ids, in Position order, not the
                // pages or items themselves.
                case "pageList":
                    CatalogPageSectionPagesContainer prslt = new CatalogPageSectionPagesContainer(sectionCat.Item);
                    foreach (LanrovanSQLiteCategory pagerefCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == sectionCat.Id) && (x.Type == "pageref"))).OrderBy(x => x.Position))
                    {
                        prslt.pagerefs.Add(pagerefCat.Item);
                    }
                    rslt = prslt;
                    break;

                case "issueList":
                    CatalogPageSectionItemsContainer irslt = new CatalogPageSectionItemsContainer(sectionCat.Item);

                    foreach (LanrovanSQLiteCategory issuerefCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == sectionCat.Id) && (x.Type == "issueref"))).OrderBy(x => x.Position))
                    {
                        irslt.itemrefs.Add(issuerefCat.Item);
                    }
                    rslt = irslt;
                    break;

                case "cloudItems":
                    rslt = new CatalogPageSectionCloudItemsContainer(sectionCat.Item);
                    break;

                case "recentItems":
                    rslt = new CatalogPageSectionRecentItemsContainer(sectionCat.Item);
                    break;

                // htmlCode and cards need their content child. First throws when that child is
                // missing, and GetPage catches it, so the whole page comes back null.
                case "htmlCode":
                    CatalogPageSectionHtmlCodeContainer hrslt = new CatalogPageSectionHtmlCodeContainer(sectionCat.Item);
                    LanrovanSQLiteCategory htmlCodeCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == sectionCat.Id) && (x.Type == "html"))).First();
                    hrslt.code = this.GetCatValue(htmlCodeCat);
                    rslt = hrslt;
                    break;
                    
                case "cards":
                    var cardsSectionRslt = new CatalogPageSectionCardsContainer(sectionCat.Item);
                    var cardsContainerCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == sectionCat.Id) && (x.Type == "cards"))).First();
                    // The cards content is JSON with a top-level cards array that is deserialized
                    // into Card objects.
                    var jobject = JObject.Parse(this.GetCatValue(cardsContainerCat));
                    List<CatalogPageSectionCardsContainer.Card> cards = jobject["cards"].ToObject<List<CatalogPageSectionCardsContainer.Card>>();
                    cardsSectionRslt.Cards = cards;
                    rslt = cardsSectionRslt;
                    break;

                default:
                    return null;
            }

            // set common attributes
            foreach (LanrovanSQLiteCategory childCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => x.Parent == sectionCat.Id))
            {
                // This pass reads children in database order, not by Position, so if a child type
                // appears twice the last one read wins.
                switch (childCat.Type)
                {
                    case "metadata":
                        switch (childCat.Item)
                        {
                            case "title":
                                rslt.Title = this.GetCatValue(childCat, false);
                                break;

                            case "abstract":
                                rslt.Abstract = this.GetCatValue(childCat, false);
                                break;
                        }
                        break;

                    case "cssClasses":
                        rslt._CssClasses = this.GetCatValue(childCat);
                        break;
                }
            }

            return rslt;
        }

        /// <summary>
        /// Works in two modes. With onlyOnesVisibleInPages it returns the item ids referenced from
        /// any page under the pages root, made unique by a HashSet. Otherwise it returns every
        /// issue in the database. Ids that fail to resolve are dropped, so the list never holds
        /// null.
        /// </summary>
        public override List<CatalogItem> GetAllItemsFromCatalog(bool onlyOnesVisibleInPages = false )
        {
            List<CatalogItem> rslt = new List<CatalogItem>();
            
            if( onlyOnesVisibleInPages )
            {
                ISet<string> visibleItemIds = new HashSet<string>();
                // ToList runs GetPage for every page before the loop starts. Pages that failed to
                // load come back null and are skipped.
                foreach (CatalogPage page in (from p in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == this.appdataPagesCatId) && (x.Type == "page"))) select this.GetPage(p.Item))
                    .ToList())
                {
                    if (page == null)
                        continue;

                    visibleItemIds.UnionWith(page.GetAllItemRefs());
                }

                rslt = (from itemId in visibleItemIds select this.GetItemFromCatalog(itemId)).ToList();
            }
            else
            {
                try
                {
                    // An error while reading the issue table leaves the empty list instead of
                    // throwing.
                    rslt = this.db.Table<LanrovanSQLiteIssue>().Select(issue => this.GetItemFromCatalog(issue.Code)).Where(item => item != null).ToList();
                }
                catch { }
            }

            if(rslt == null)
                rslt = new List<CatalogItem>();

            rslt = rslt.Where(item => item != null).ToList(); // just to be safe

            return rslt;
        }

        /// <summary>
        /// Returns the cached item when there is one. Built items are stored before they are
        /// returned, but null results are not cached, so missing ids are queried again on every
        /// call. Ids ending in __proof__ derive a proof item from the original, and all other ids
        /// are built from the issue row plus metadata from GetIssueMetadata. Any uncaught exception
        /// returns null.
        /// </summary>
        protected override CatalogItem GetItemFromCatalog(string itemId)
        {
            CatalogItem rslt;
            if (CachedItems.TryGetValue(itemId, out rslt))
                return rslt;

            try
            {
                // Example: 'abc__proof__' loses its 9-character suffix to give 'abc', that item is
                // loaded, and a free copy is made with the same title, cover and format and a Sku
                // that also ends in __proof__.
                if (itemId.EndsWith("__proof__"))
                {
                    var originalId = itemId.Substring(0, itemId.Length - "__proof__".Length);
                    var origItem = this.GetItemFromCatalog(originalId);
                    if(origItem == null)
                        return null;
                    
                    LanrovanSQLiteIssue origIssue = this.db.Table<LanrovanSQLiteIssue>().FirstOrDefault(x => x.Code == originalId);
                    if(origIssue == null)
                        return null;

                    // The proof version comes from the original issue's version-proof metadata. It
                    // stays 1 when that value is empty or not an integer.
                    var proofRemoteVersionNumber = 1;
                    var remoteVersionForProofStr = this.GetIssueMetadata(origIssue, "version-proof"); // version of the issue we're setting for proof. if this is changed we'll update
                    try
                    {
                        if ((remoteVersionForProofStr != null) && (remoteVersionForProofStr.Length > 0))
                            proofRemoteVersionNumber = int.Parse(remoteVersionForProofStr);
                    }
                    catch (FormatException) { }

                    CatalogItem item = new CatalogItem(itemId)
                    {
                        Sku = origItem.Sku + "__proof__",
                        DefaultLocalization = origItem.DefaultLocalization,
                        Free = true,
                        Title = origItem.Title,
                        CoverImage = origItem.CoverImage,
                        PayloadFormat = origItem.PayloadFormat,
                        OriginalId = originalId,
                        RemoteVersionNumber = proofRemoteVersionNumber
                    };

                    CachedItems[itemId] = item;
                    return item;
                }
                else
                {
                    // A code with no issue row returns null before ElementAt can throw.
                    SQLite.TableQuery<LanrovanSQLiteIssue> q = this.db.Table<LanrovanSQLiteIssue>().Where(x => x.Code == itemId);
                    if (q == null || q.Count() <= 0)
                        return null;

                    LanrovanSQLiteIssue issue = q.ElementAt(0);
                    if (issue == null)
                        return null;

                    CatalogItem item = new CatalogItem(itemId);
                    item.Sku = issue.Sku;
                    item.DefaultLocalization = issue.Language;
                    // Free and Locked are true only for the exact lowercase text true.
                    item.Free = issue.Free.Equals("true");
                    item.Locked = this.GetIssueMetadata(issue, "locked").Equals("true");

                    item.Title = this.GetIssueMetadata(issue, "Title");
                    item.Description = this.GetIssueMetadata(issue, "Description");

                    // An empty cover value leaves CoverImage unset instead of assigning an empty
                    // string.
                    string coverImage = this.GetIssueMetadata(issue, "coverimage");
                    if (coverImage.Length > 0)
                        item.CoverImage = coverImage;

                    // XPUB is the format used when none is stored.
                    string payloadFormat = this.GetIssueMetadata(issue, "payloadformat");
                    if (string.IsNullOrEmpty(payloadFormat))
                        item.PayloadFormat = "XPUB";
                    else
                        item.PayloadFormat = payloadFormat;

                    item.Publisher = this.GetIssueMetadata(issue, "publisher");
                    item.Author = this.GetIssueMetadata(issue, "author");
                    item.Copyright = this.GetIssueMetadata(issue, "copyright");

                    item.CustomJsonMetadata = this.GetIssueMetadata(issue, "json");
                    item.OriginalId = this.GetIssueMetadata(issue, "original");

                    string pagesCountStr = this.GetIssueMetadata(issue, "pagescount");
                    string releaseDateStr = this.GetIssueMetadata(issue, "ReleaseDate");
                    string lastUpdateStr = this.GetIssueMetadata(issue, "LastUpdate");
                    string fileSizeMbStr = this.GetIssueMetadata(issue, "filesizemb");
                    string versionStr = this.GetIssueMetadata(issue, "version");
                    // Malformed numbers and dates raise FormatException, which is swallowed: that
                    // field keeps its default and the rest of the item still builds. An integer
                    // out of range raises OverflowException instead, which reaches the outer catch
                    // and makes the whole item null.
                    try
                    {
                        if (!string.IsNullOrEmpty(pagesCountStr))
                            item.PagesCount = int.Parse(pagesCountStr);
                    }
                    catch (FormatException) { }
                    try
                    {
                        if (!string.IsNullOrEmpty(releaseDateStr))
                            item.ReleaseDate = DateTime.Parse(releaseDateStr, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException) { }
                    try
                    {
                        if (!string.IsNullOrEmpty(lastUpdateStr))
                            item.LastUpdate = DateTime.Parse(lastUpdateStr, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException) { }
                    try
                    {
                        if (!string.IsNullOrEmpty(fileSizeMbStr))
                            item.FileSizeMB = double.Parse(fileSizeMbStr, NumberStyles.Any, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException) { }
                    // The remote version defaults to 1 when the version metadata is missing or
                    // unparsable.
                    item.RemoteVersionNumber = 1;
                    try
                    {
                        if (!string.IsNullOrEmpty(versionStr))
                            item.RemoteVersionNumber = int.Parse(versionStr);
                    }
                    catch (FormatException) { }

                    var seriesStr = this.GetIssueMetadata(issue, "meta-series");
                    if (!string.IsNullOrEmpty(seriesStr))
                        item.Series = seriesStr;

                    // Example: 'Sport, News ' becomes [sport, news]. A trailing comma leaves one
                    // empty tag.
                    var tagsStr = this.GetIssueMetadata(issue, "tags");
                    if (!string.IsNullOrEmpty(tagsStr))
                        item.Tags = tagsStr.Split(",").Select(t => t.Trim().ToLowerInvariant()).ToList();

                    // A proof id is only set when hasProof is exactly true, and it resolves
                    // through the __proof__ branch above.
                    if (GetIssueMetadata(issue, "hasProof") == "true")
                        item.ProofId = itemId + "__proof__";

                    // metadata
                    item.CustomMetadata = new List<CatalogItemMetadataValue>();
                    // For each metadata key, the issue's raw property value is matched against the
                    // key's values and the matching definition is attached with its localized
                    // text. GetItemMetadataKeys also registers stored values that have no
                    // definition, so any stored value finds a match.
                    foreach (CatalogItemMetadataKey key in this.GetItemMetadataKeys())
                    {
                        // get issue assigned values of this metadataKey
                        {
                            LanrovanSQLiteIssueProperties issueProp = this.db.Table<LanrovanSQLiteIssueProperties>().Where(x => ((x.IssueId == issue.Id) && (x.Name == key.Name))).FirstOrDefault();
                            if( issueProp != null )
                            {
                                var filteredValues = key.Values.Where(v => v.Value.Equals(issueProp.Value));
                                if(filteredValues.Count() > 0)
                                {
                                    CatalogItemMetadataValue instantiatedMetaValue = filteredValues.First();
                                    item.CustomMetadata.Add(instantiatedMetaValue);
                                }
                            }
                        }
                    }

                    CachedItems[itemId] = item;
                    return item;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the code of the first issue with this Sku, or null. It throws if the database is
        /// not open.
        /// </summary>
        public override string GetItemIdForSku(string sku)
        {
            LanrovanSQLiteIssue issue = this.db.Table<LanrovanSQLiteIssue>().Where(x => x.Sku == sku).FirstOrDefault();
            if (issue != null)
                return issue.Code;
            return null;
        }

        /// <summary>
        /// Returns every issue's Sku in table order; on an error it returns the SKUs gathered so
        /// far.
        /// </summary>
        public override List<string> GetItemsSkus()
        {
            List<string> rslt = new List<string>();
            try
            {
                foreach (LanrovanSQLiteIssue issue in this.db.Table<LanrovanSQLiteIssue>().AsEnumerable())
                {
                    rslt.Add(issue.Sku);
                }
            }
            catch (Exception)
            {
            }
            return rslt;
        }

        /// <summary>
        /// The title is quoted so that it reads as a label in the wrong-account error message.
        /// </summary>
        public override async Task SetItemPurchaseReceipt(CatalogItem item, string receipt, string customStore = null )
        {
            await this.SetPurchaseReceipt(item.Sku, "\"" + item.Title + "\"", receipt, false, customStore);
        }

        /// <summary>
        /// Posts a store receipt to v2/user/receipt with device, store, app and sku fields, plus
        /// username and session token when logged in. A 403 means another account owns the
        /// purchase. Other non-success statuses throw, and an empty response body also throws.
        /// </summary>
        public override async Task SetPurchaseReceipt(string sku, string label, string receipt, bool isSubscription, string customStore = null )
        {
            var store = customStore ?? this.apiStore;
                
            var serviceUrl = Path.Combine(this.apiUrl, "v2", "user", "receipt");

            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                new KeyValuePair<string, string>("platform", this.apiPlatformCode) ,
                new KeyValuePair<string, string>("device_id", this.apiDeviceId) ,
                new KeyValuePair<string, string>("store", store) ,
                new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                new KeyValuePair<string, string>("domain", this.apiDomain) ,
                new KeyValuePair<string, string>("sku", sku) ,
                new KeyValuePair<string, string>("isSubscription", isSubscription.ToString().ToLowerInvariant()) ,
                new KeyValuePair<string, string>("package_name", AppInfo.PackageName)
            };

            if (this.IsLoggedIn())
            {
                values.Add(new KeyValuePair<string, string>("username", this.apiUsername));
                values.Add(new KeyValuePair<string, string>("session_token", this.apiSessionToken));
            }

            
            string body = "";
            // The wrapping is chosen by apiStore, the platform store, even when a customStore was
            // passed. For the itunes and play stores the receipt is base64-encoded into a
            // one-element JSON array with type 1; any other store gets the receipt text unchanged.
            if (this.apiStore.Equals("itunes") || this.apiStore.Equals("play"))
            {
                body = "[{\"receipt\" : \"" + StringUtils.Base64Encode(receipt) + "\", \"type\" : \"1\"}]";
            }
            else
            {
                body = receipt;
            }
            values.Add(new KeyValuePair<string, string>("body", body));

            using (var client = new HttpClient())
            {
                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if(response.StatusCode == HttpStatusCode.Forbidden)
                {            
                    // The 403 body's message field holds the owning username, and it is inserted
                    // into the exception text.
                    JToken username = JObject.Parse(responseString)["message"];
                    throw new Exception(string.Format("Cannot restore {0} because it was purchased with another user account. Login as \"{1}\" to restore this purchase", label, username));
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("v2/user/receipt HTTP Error {0}", response.StatusCode));
                }
                if (responseString.Length == 0)
                    throw new Exception("Error storing receipts");
            }
        }

        /// <summary>
        /// An item with a non-empty OriginalId goes to the proof endpoint with the original item.
        /// Otherwise the method posts to lanrovan/getCDNCodes/issue/{id} and returns the response
        /// body unparsed. Non-success statuses throw with the body included.
        /// </summary>
        public override async Task<string> GetItemPayloadDownloadUrl(CatalogItem item)
        {
            if (!string.IsNullOrEmpty(item.OriginalId))
            {
                return await GetProofPayloadDownloadUrl(this.GetItemFromCatalog(item.OriginalId));
            }

            string serviceUrl = Path.Combine(this.apiUrl, "lanrovan/getCDNCodes", "issue", item.Id);

            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("apiKey", this.apiKey),
                new KeyValuePair<string, string>("platform", this.apiPlatformCode),
                new KeyValuePair<string, string>("device_id", this.apiDeviceId),
                new KeyValuePair<string, string>("store", this.apiStore),
                new KeyValuePair<string, string>("app_code", this.apiAppName),
                new KeyValuePair<string, string>("sku", item.Sku),
                new KeyValuePair<string, string>("domain", this.apiDomain)
            };

            // Logged-in requests identify the user by username, sent in the user_id field.
            if (this.IsLoggedIn())
            {
                values.Add(new KeyValuePair<string, string>("user_id", this.apiUsername));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(values.ToArray());

            string rslt = null;
            using (var client = new HttpClient())
            {
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("HTTP Error {0}\n{1}", response.StatusCode, responseString));
                }
                rslt = responseString;
            }

            return rslt;
        }

        /// <summary>
        /// Sends the same request as the normal payload URL but to getProofCDNCodes.
        /// </summary>
        private async Task<string> GetProofPayloadDownloadUrl(CatalogItem item)
        {
            string serviceUrl = Path.Combine(this.apiUrl, "lanrovan/getProofCDNCodes", "issue", item.Id);

            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("apiKey", this.apiKey),
                new KeyValuePair<string, string>("platform", this.apiPlatformCode),
                new KeyValuePair<string, string>("device_id", this.apiDeviceId),
                new KeyValuePair<string, string>("store", this.apiStore),
                new KeyValuePair<string, string>("app_code", this.apiAppName),
                new KeyValuePair<string, string>("sku", item.Sku),
                new KeyValuePair<string, string>("domain", this.apiDomain)
            };

            if (this.IsLoggedIn())
            {
                values.Add(new KeyValuePair<string, string>("user_id", this.apiUsername));
            }

            FormUrlEncodedContent content = new FormUrlEncodedContent(values.ToArray());

            string rslt = null;
            using (var client = new HttpClient())
            {
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                // A 403 here means the proof is locked, and it throws the localized locked message
                // instead of the HTTP status.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new Exception(LocalizedStrings.ThisItemIsLocked);
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("HTTP Error {0}\n{1}", response.StatusCode, responseString));
                }
                rslt = responseString;
            }

            return rslt;
        }

        /// <summary>
        /// Returns an empty list when logged out or on any error. ResetAndExpire mode calls
        /// v2/user/authorizations and reads result.products as ProductAuth objects. Other modes
        /// call user/authorizations, where result is an array of SKU strings, each wrapped in a
        /// ProductAuth.
        /// </summary>
        public async override Task<List<ProductAuth>> GetAuthorizations()
        {
            var rslt = new List<ProductAuth>();
            if (!this.IsLoggedIn())
                return rslt;

            string url = App.Config.Shelf.Auth.LockedItems.Mode == ShelfAuthLockedItemsMode.ResetAndExpire
                            ? Path.Combine(this.apiUrl, "v2", "user", "authorizations")
                            : Path.Combine(this.apiUrl, "user", "authorizations");

            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("apiKey", this.apiKey),
                new KeyValuePair<string, string>("app_code", this.apiAppName),
                new KeyValuePair<string, string>("username", this.apiUsername),
                new KeyValuePair<string, string>("session_token", this.apiSessionToken)
            };

            try
            {
                using (var client = new HttpClient())
                {
                    var content = new FormUrlEncodedContent(values);
                    var response = await client.PostAsync(url, content);

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format("getAuthorizations HTTP Error {0}", response.StatusCode));
                    }

                    // Only a status of OK yields entries. Any other status returns the empty list
                    // without an error.
                    if (JObject.Parse(await response.Content.ReadAsStringAsync())["status"].Value<string>() == "OK")
                    {
                        if (App.Config.Shelf.Auth.LockedItems.Mode == ShelfAuthLockedItemsMode.ResetAndExpire)
                        {
                            rslt = JObject.Parse(await response.Content.ReadAsStringAsync())["result"]["products"].ToObject<List<ProductAuth>>();
                        }
                        else
                        {
                            var skuAuths = JObject.Parse(await response.Content.ReadAsStringAsync())["result"].Values<string>().ToList();
                            rslt = skuAuths.Select(sku => new ProductAuth(sku)).ToList();
                        }
                    }
                }
            }
            catch (Exception) { }
            return rslt;
        }

        /// <summary>
        /// Asks the backend for an Android subscription's expiry time. Non-success statuses throw,
        /// and a missing result or expirytimemillis field throws from the JSON access.
        /// </summary>
        public async Task<DateTime?> GetSubscriptionExpirationFromReceipt(string receipt)
        {
            string serviceUrl = Path.Combine(this.apiUrl, "v2", "subscription", "android", "get");
            using (var client = new HttpClient())
            {
                var values = new[]
                {
                    new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                    new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                    new KeyValuePair<string, string>("package_name", AppInfo.PackageName) ,
                    new KeyValuePair<string, string>("subscriptionReceipt", receipt)
                };

                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("subscription/android/get HTTP Error {0}", response.StatusCode));
                }

                JObject result = JObject.Parse(responseString);

                // expirytimemillis counts milliseconds from the Unix epoch in UTC. For example,
                // 86400000 gives a time one day after the epoch.
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime expireDate = epoch.AddMilliseconds(result.SelectToken("result").Value<double>("expirytimemillis"));
                return expireDate;
            }
        }

        public override void ClearRestorableItems()
        {
            base.ClearRestorableItems();
        }

        /// <summary>
        /// Registers the account with the given name as both username and user_email, privacy
        /// always true and privacy3rd taken from privacyOptional.
        /// </summary>
        public async Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
        {
            string serviceUrl = Path.Combine(this.apiUrl, "user", "register");

            using (var client = new HttpClient())
            {
                var values = new[]
                {
                    new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                    new KeyValuePair<string, string>("app_code", this.apiAppName) ,

                    new KeyValuePair<string, string>("username", userName) ,
                    new KeyValuePair<string, string>("user_email", userName) ,

                    new KeyValuePair<string, string>("password", password) ,
                    new KeyValuePair<string, string>("device_id", this.apiDeviceId) ,
                    new KeyValuePair<string, string>("platform", this.apiPlatformCode) ,

                    new KeyValuePair<string, string>("privacy", "true") ,
                    new KeyValuePair<string, string>("privacy3rd", privacyOptional ? "true" : "false")
                };

                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if(response.IsSuccessStatusCode)
                    return true;

                // A 403 is returned as false, meaning the registration was refused. Any other
                // failure status throws, so callers can tell a refusal from an error.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return false;

                throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
            }
        }

        /// <summary>
        /// Logs in with a username and password and fills the session fields from the response.
        /// </summary>
        public async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
        {
            // With a session token already set and forceNewSession false, the method returns
            // success without a request and with no profile.
            if(!forceNewSession && !string.IsNullOrEmpty(this.apiSessionToken))
            {
                return new LoginResult(LoginResultState.Successful, null, null);
            }

            string serviceUrl = Path.Combine(this.apiUrl, "user", "login");

            bool loginOK = false;
            UserProfile userProfile = null;
            try
            {
                using (var client = new HttpClient())
                {
                    var values = new[]
                    {
                        new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                        new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                        new KeyValuePair<string, string>("username", userName) ,
                        new KeyValuePair<string, string>("password", password) ,
                        new KeyValuePair<string, string>("device_id", this.apiDeviceId) ,
                        new KeyValuePair<string, string>("platform", this.apiPlatformCode)
                    };

                    var content = new FormUrlEncodedContent(values);
                    var response = await client.PostAsync(serviceUrl, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // A non-success status returns FailedWrongCredentials and keeps the existing
                    // session state; only the paths below call Logout.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new LoginResult(LoginResultState.FailedWrongCredentials, null, null);
                    }

                    JObject respJson = JObject.Parse(responseString);
                    if (respJson["status"].Value<string>() == "OK")
                    {
                        JToken resJS = respJson["result"];

                        // On status OK the username, user id and token come from result. A missing
                        // field throws, and the catch turns that into Failed.
                        this.apiUsername = resJS["username"].Value<string>();
                        this.apiUserId = resJS["userid"].Value<int>();
                        this.apiSessionToken = resJS["session_token"].Value<string>();

                        userProfile = new UserProfile()
                        {
                            UserId = this.apiUserId.ToString(),
                            Tag = resJS["tag"].Value<string>(),
                            DisplayName = userName,
                            Email = userName
                        };

                        loginOK = true;
                    }
                }
            }
            catch (Exception)
            {
                loginOK = false;
            }

            // A body without status OK, or any exception, clears the session and returns Failed.
            // On success the profile uses the entered name as both display name and email.
            if (!loginOK)
            {
                this.Logout();
                return new LoginResult(LoginResultState.Failed, null, null);
            }
            return new LoginResult(LoginResultState.Successful, userProfile, null);
        }

        /// <summary>
        /// Restores a session known from elsewhere without a network call. An empty token leaves
        /// IsLoggedIn false.
        /// </summary>
        public void SetCurrentSession(string userName, string sessionToken, int userId = 0)
        {
            this.apiUsername = userName;
            this.apiUserId = userId;
            this.apiSessionToken = sessionToken;
        }

        public void Logout()
        {
            this.apiUsername = null;
            this.apiUserId = 0;
            this.apiSessionToken = null;
        }

        /// <summary>
        /// Returns true only for a success status; network errors return false instead of throwing.
        /// The session token is sent as stored, which is null when logged out.
        /// </summary>
        public async Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
        {
            string serviceUrl = Path.Combine(this.apiUrl, "lanrovan", "user", "edit", "password");

            try
            {
                using (var client = new HttpClient())
                {
                    var values = new[]
                    {
                        new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                        new KeyValuePair<string, string>("username", userName) ,
                        new KeyValuePair<string, string>("old_password", oldPassword) ,
                        new KeyValuePair<string, string>("new_password", newPassword) ,
                        new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                        new KeyValuePair<string, string>("device_id", this.apiDeviceId) ,
                        new KeyValuePair<string, string>("platform", this.apiPlatformCode) ,
                        new KeyValuePair<string, string>("domain", this.apiDomain) ,
                        new KeyValuePair<string, string>("session_token", this.apiSessionToken)
                    };

                    var content = new FormUrlEncodedContent(values);
                    var response = await client.PostAsync(serviceUrl, content);
                    var responseString = await response.Content.ReadAsStringAsync();

                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs a session. Success needs both a success status and status OK. Every failure
        /// returns (false, null), and the string part is null in every return. Local session state
        /// is not cleared here.
        /// </summary>
        public virtual async Task<(bool, string)> DeleteAccount()
        {
            if (!IsLoggedIn())
            {
                return (false, null);
            }

            try
            {
                using (var client = new HttpClient())
                {
                    var values = new[]
                    {
                        new KeyValuePair<string, string>("apiKey", this.apiKey),
                        new KeyValuePair<string, string>("app_code", this.apiAppName),
                        new KeyValuePair<string, string>("username", this.apiUsername),
                        new KeyValuePair<string, string>("session_token", this.apiSessionToken)
                    };

                    var content = new FormUrlEncodedContent(values);
                    var response = await client.PostAsync(Path.Combine(this.apiUrl, "user", "delete"), content);
                    var responseString = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format("deleteUser HTTP Error {0}", response.StatusCode));
                    }

                    if (JObject.Parse(responseString)["status"].Value<string>() != "OK")
                    {
                        throw new Exception(string.Format("deleteUser Error"));
                    }

                    return (true, null);
                }
            }
            catch (Exception)
            {
            }

            return (false, null);
        }

        /// <summary>
        /// The session token alone decides whether a user is logged in.
        /// </summary>
        public bool IsLoggedIn()
        {
            return !string.IsNullOrEmpty(this.apiSessionToken);
        }

        /// <summary>
        /// Shows its own UI instead of returning a result: an offline alert, an email prompt
        /// prefilled with email, then one alert for success, for an unknown user (403) or for any
        /// other error. The request carries the app's current language.
        /// </summary>
        public async Task StartForgotPasswordProcedure(string email = null)
        {
            if (!DeviceManager.InternetAvailable)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return;
            }

            var prompt = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(new Acr.UserDialogs.PromptConfig()
            {
                Title = LocalizedStrings.LoginWinForgotPasswordLabel,
                Message = LocalizedStrings.LoginWinEmailPlaceholder,
                Text = email,
                OkText = LocalizedStrings.OK,
                CancelText = LocalizedStrings.Cancel,
                InputType = Acr.UserDialogs.InputType.EmailAddress
            });
            // Cancelling the prompt or leaving it empty ends without any request or message.
            if (!prompt.Ok)
                return;

            string sentEmail = prompt.Text;
            if (string.IsNullOrEmpty(sentEmail))
                return;

            string serviceUrl = Path.Combine(this.apiUrl, "lanrovan", "user", "recoverPassword");

            try
            {
                using (UIManager.Current.Loading())
                {
                    using (var client = new HttpClient())
                    {
                        var values = new[]
                        {
                            new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                            new KeyValuePair<string, string>("app_code", this.apiAppName) ,

                            new KeyValuePair<string, string>("username", sentEmail) ,

                            new KeyValuePair<string, string>("language", ValroVan.App.CurrentLocalization)
                        };

                        var content = new FormUrlEncodedContent(values);
                        var response = await client.PostAsync(serviceUrl, content);
                        var responseString = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.ForgotPasswordSuccessfulMessage, null, null);
                            return;
                        }

                        if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.ForgotPasswordUnknownUserMessage, null, null);
                            return;
                        }

                        UIManager.Current.DisplayAlert(LocalizedStrings.AnUnexpectedErrorOccurred,
                                                       string.Format("HTTP Error {0}", response.StatusCode),
                                                       null);
                    }
                }
            }
            catch (Exception) // get out preventively in case of communication errors
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.AnUnexpectedErrorOccurred, null, null);
            }
        }

        /// <summary>
        /// Needs at least a user name or an email. The request carries the external system id and
        /// whichever identity fields are non-empty. Success returns true and any other status
        /// throws, so false is never returned.
        /// </summary>
        public async Task<bool> SubmitExternalUser(string externalSystemIdentifier, string userName = null, string userEmail = null, string externalSystemData = null)
        {
            string serviceUrl = Path.Combine(this.apiUrl, "user", "external", "hookexists");

            if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(userEmail))
            {
                throw new ArgumentException("SubmitExternalUser: one between userName and userEmail must not be empty");
            }

            using (var client = new HttpClient())
            {
                var values = new List<KeyValuePair<string, string>>
                {
                            new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                            new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                            new KeyValuePair<string, string>("externalsystem", externalSystemIdentifier)
                };

                if (!string.IsNullOrEmpty(userName))
                    values.Add(new KeyValuePair<string, string>("username", userName));

                if (!string.IsNullOrEmpty(userEmail))
                    values.Add(new KeyValuePair<string, string>("email", userEmail));

                if (!string.IsNullOrEmpty(externalSystemData))
                    values.Add(new KeyValuePair<string, string>("externalsystem_data", externalSystemData));

                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
            }
        }

        /// <summary>
        /// Coupons always need a logged-in user, and RedeemCouponCode returns nothing without a
        /// session.
        /// </summary>
        public bool GetRedeemCouponRequiresLogin()
        {
            return true;
        }

        public bool GetRedeemCouponRequiresCustomUI()
        {
            return false;
        }

        /// <summary>
        /// Redeems a coupon code for the logged-in user and returns the SKUs it unlocks.
        /// </summary>
        public async Task<List<string>> RedeemCouponCode(string couponCode)
        {
            List<string> restorableSkus = new List<string>();
            if (!IsLoggedIn())
            {
                return restorableSkus;
            }

            string serviceUrl = Path.Combine(this.apiUrl, "coupon", "redeem");
            using (var client = new HttpClient())
            {
                var values = new[]
                {
                    new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                    new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                    new KeyValuePair<string, string>("username", this.apiUsername) ,
                    new KeyValuePair<string, string>("coupon_code", couponCode) ,
                    new KeyValuePair<string, string>("session_token", this.apiSessionToken)
                };

                var content = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(serviceUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                // A 403 returns an empty list, meaning the code was rejected. Other failure
                // statuses throw, and with status OK the result array supplies the SKUs to
                // restore.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return restorableSkus;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("coupons.redeemCouponCode HTTP Error {0}", response.StatusCode));
                }

                JObject responseJson = JObject.Parse(responseString);
                if (responseJson["status"].Value<string>() == "OK")
                {
                    JToken skusJT = responseJson["result"];
                    restorableSkus = skusJT.Values<string>().ToList();
                }
            }

            return restorableSkus;
        }

        /// <summary>
        /// Turning notifications off sends no request and returns false. Turning them on registers
        /// deviceToken for this device and platform, and any failure returns false.
        /// </summary>
        public async override Task<bool> SetPushNotificationsEnabled(bool value, string deviceToken)
        {
            if(!value)
                return false;

            string serviceUrl = Path.Combine(this.apiUrl, "pushnotification", "token", "register");

            try
            {
                using (var client = new HttpClient())
                {
                    var values = new[]
                    {
                        new KeyValuePair<string, string>("apiKey", this.apiKey) ,
                        new KeyValuePair<string, string>("app_code", this.apiAppName) ,
                        new KeyValuePair<string, string>("package_name", AppInfo.PackageName) ,
                        new KeyValuePair<string, string>("devuuid", this.apiDeviceId) ,
                        new KeyValuePair<string, string>("devptf", this.apiPlatformCode) ,
                        new KeyValuePair<string, string>("pushreg", deviceToken)
                    };

                    var content = new FormUrlEncodedContent(values);
                    var response = await client.PostAsync(serviceUrl, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks a localized text for a category. It tries each language in LocalizationsPriority,
        /// then rows whose language is null, and returns the first match. Example: with priority
        /// [it, en] and rows for en and null, the en text is returned. With no matching row it
        /// returns the category Item, or an empty string when returnCatItemAsFallbackValue is
        /// false.
        /// </summary>
        private string GetCatValue(LanrovanSQLiteCategory cat, bool returnCatItemAsFallbackValue = true)
        {
            SQLite.TableQuery<LanrovanSQLiteCatalogLocalization> localizationsList = this.db.Table<LanrovanSQLiteCatalogLocalization>().Where(x => x.CategoryId == cat.Id);

            if (localizationsList.Count() > 0)
            {
                // The list is copied before null is appended, so the shared LocalizationsPriority
                // is left unchanged.
                List<string> localizationsPriorityList = new List<string>(this.LocalizationsPriority);
                localizationsPriorityList.Add(null);

                foreach (string localizationCode in localizationsPriorityList)
                {
                    var itemsWithThisLanguage = localizationsList.Where(x => x.Language == localizationCode);
                    if (itemsWithThisLanguage.Count() > 0)
                        return itemsWithThisLanguage.ElementAt(0).Item;
                }
            }

            if (returnCatItemAsFallbackValue)
                return cat.Item;
            return "";
        }

        /// <summary>
        /// Looks up one issue field. The native value comes from the issue row for Title,
        /// Description, ReleaseDate and LastUpdate, and from the issue property of that name for
        /// any other key. It defaults to an empty string. Title and Description are renamed to
        /// label and abstract so that the override lookup below uses catalog key names.
        /// </summary>
        private string GetIssueMetadata(LanrovanSQLiteIssue issue, string key)
        {
            string defaultLanguageCode = issue.Language;

            // in-db properties
            string nativeValue = "";
            switch(key)
            {
                case "Title":
                    nativeValue = issue.Label;
                    key = "label";
                    break;

                case "Description":
                    nativeValue = issue.Teaser;
                    key = "abstract";
                    break;

                case "ReleaseDate":
                    nativeValue = issue.ReleaseDate;
                    break;

                case "LastUpdate":
                    nativeValue = issue.LatestExport;
                    break;

                default:
                {
                    LanrovanSQLiteIssueProperties issueProp = this.db.Table<LanrovanSQLiteIssueProperties>().Where(x => ((x.IssueId == issue.Id) && (x.Name == key))).FirstOrDefault();
                    if( issueProp != null )
                    {
                        nativeValue = issueProp.Value;
                    }
                    break;
                }
            }

            // An override is only possible when the issues root exists (id above 0) and holds an
            // issueref category for this issue's Code.
            LanrovanSQLiteCategory issueCat = (this.appdataIssuesCatId > 0) ? this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == this.appdataIssuesCatId) && (x.Type == "issueref") && (x.Item == issue.Code))).FirstOrDefault() : null;
            if(issueCat == null)
                return nativeValue;
            
            LanrovanSQLiteCategory metadataCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == issueCat.Id) && (x.Type == "metadata") && (x.Item == key))).FirstOrDefault();
            if(metadataCat == null)
                return nativeValue;

            SQLite.TableQuery<LanrovanSQLiteCatalogLocalization> localizationTQ = this.db.Table<LanrovanSQLiteCatalogLocalization>().Where(x => x.CategoryId == metadataCat.Id);

            string rslt;
            if (localizationTQ.Count() > 0)
            {
                // Walks the priority list. A language that has an override returns it, and
                // reaching the issue's own language without an override returns the native value.
                // Example: issue in en, priority [it, en, fr], overrides only for fr: it has none,
                // en is the issue's language, so the native value is returned and fr is never
                // reached.
                foreach (string localizationCode in this.LocalizationsPriority)
                {
                    LanrovanSQLiteCatalogLocalization itemsWithThisLanguage = localizationTQ.Where(x => x.Language == localizationCode).FirstOrDefault();
                    if (itemsWithThisLanguage == null && localizationCode == defaultLanguageCode)
                    {
                        rslt = nativeValue;
                        return rslt;
                    }
                    if( itemsWithThisLanguage != null)
                    {
                        rslt = itemsWithThisLanguage.Item;
                        return rslt;
                    }
                }
            }
            return nativeValue;
        }

        /// <summary>
        /// Collects every available version of one property. The key "" holds the native value,
        /// followed by one entry per priority language that has an override. Unknown property kinds
        /// and missing issues return an empty map, and errors return what was gathered so far.
        /// </summary>
        public override Dictionary<string, string> GetItemLocalizedMetadata(string itemId, CatalogItem.LocalizableProperties locProp)
        {
            Dictionary<string, string> rslt = new Dictionary<string, string>();

            string key = "";
            try
            {
                LanrovanSQLiteIssue issue = this.db.Table<LanrovanSQLiteIssue>().FirstOrDefault(x => x.Code == itemId);
                if (issue == null)
                    return rslt;

                // in-db properties
                switch(locProp)
                {
                    case CatalogItem.LocalizableProperties.LocalizedTitles:
                        rslt.Add("", issue.Label);
                        key = "label";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedDescriptions:
                        rslt.Add("", issue.Teaser);
                        key = "abstract";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedAuthors:
                        key = "author";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedCopyrights:
                        key = "copyright";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedPublishers:
                        key = "publisher";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedCoverImages:
                        key = "coverimage";
                        break;

                    case CatalogItem.LocalizableProperties.LocalizedPagesCounts:
                        key = "pagescount";
                        break;

                    default:
                        return rslt;
                }

                {
                    // For titles and descriptions "" is already filled from the issue row, so the
                    // label or abstract property is not used.
                    LanrovanSQLiteIssueProperties issueProp = this.db.Table<LanrovanSQLiteIssueProperties>().Where(x => ((x.IssueId == issue.Id) && (x.Name == key))).FirstOrDefault();
                    if( issueProp != null && !rslt.ContainsKey("") )
                    {
                        rslt.Add("", issueProp.Value);
                    }
                }

                LanrovanSQLiteCategory issueCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == this.appdataIssuesCatId) && (x.Type == "issueref") && (x.Item == issue.Code))).FirstOrDefault();
                if (issueCat != null)
                {
                    LanrovanSQLiteCategory metadataCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == issueCat.Id) && (x.Type == "metadata") && (x.Item == key))).FirstOrDefault();
                    if (metadataCat != null)
                    {
                        SQLite.TableQuery<LanrovanSQLiteCatalogLocalization> localizationTQ = this.db.Table<LanrovanSQLiteCatalogLocalization>().Where(x => x.CategoryId == metadataCat.Id);
                        if( localizationTQ.Count() > 0 )
                        {
                            // Unlike GetIssueMetadata, this adds every priority language that has
                            // an override instead of stopping at the first one.
                            foreach (string localizationCode in this.LocalizationsPriority)
                            {
                                LanrovanSQLiteCatalogLocalization itemsWithThisLanguage = localizationTQ.Where(x => x.Language == localizationCode).FirstOrDefault();
                                if( itemsWithThisLanguage != null )
                                {
                                    rslt.Add(itemsWithThisLanguage.Language, itemsWithThisLanguage.Item);
                                }
                            }
                        }
                    }
                }

                if (locProp == CatalogItem.LocalizableProperties.LocalizedCoverImages)
                {
                    Dictionary<string, string> rslt2 = new Dictionary<string, string>();
                    foreach (var kv in rslt)
                    {
                        rslt2.Add(kv.Key, kv.Value);
                    }
                    rslt = rslt2;
                }
                
                return rslt;
            }
            catch (Exception)
            {
                return rslt;
            }
        }

        /// <summary>
        /// Built once per language and cached. Key categories under the root metadata/meta-keys are
        /// read in Position order: flag children set search and detail inclusion, and value
        /// children become defined values. A key whose reading throws is left out, and the
        /// remaining keys continue. There is no try around the root lookup, so a database that is
        /// not open throws.
        /// </summary>
        public override List<CatalogItemMetadataKey> GetItemMetadataKeys()
        {
            if(this.ItemMetadataKeys != null)
                return this.ItemMetadataKeys;

            this.ItemMetadataKeys = new List<CatalogItemMetadataKey>();

            LanrovanSQLiteCategory metaKeysCat = this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == null) && (x.Type == "metadata") && (x.Item == "meta-keys"))).FirstOrDefault();
            if (metaKeysCat == null)
                return this.ItemMetadataKeys;

            int metaKeysCatId = metaKeysCat.Id;
            foreach (LanrovanSQLiteCategory keyCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => ((x.Parent == metaKeysCatId) && (x.Type == "key"))).OrderBy(x => x.Position))
            {
                try
                {
                    // LocalizedName is the key's localized text, or its Item when there is none.
                    // It also serves as the value of configuration keys read elsewhere in this
                    // class, such as shelf-licensing-key, app-maintenance-message and the update
                    // keys.
                    CatalogItemMetadataKey metaKeyDef = new CatalogItemMetadataKey() { Name = keyCat.Item, LocalizedName = GetCatValue( keyCat, true), Values = new List<CatalogItemMetadataValue>() };

                    // get values definition
                    foreach (LanrovanSQLiteCategory childCat in this.db.Table<LanrovanSQLiteCategory>().Where(x => x.Parent == keyCat.Id).OrderBy(x => x.Position))
                    {
                        switch (childCat.Type)
                        {
                            case "flag":
                                switch (childCat.Item)
                                {
                                    case "include-in-search":
                                        metaKeyDef.IncludeInSearch = true;
                                        break;

                                    case "include-in-details":
                                        metaKeyDef.IncludeInDetails = true;
                                        break;
                                }
                                break;

                            case "value":
                                CatalogItemMetadataValue itemMetaValue = new CatalogItemMetadataValue() { KeyName = metaKeyDef.Name, Value = childCat.Item, LocalizedValue = GetCatValue(childCat, true) };
                                metaKeyDef.Values.Add(itemMetaValue);

                                break;
                        }
                    }

                    // also add custom values (i.e. not sync'ed) in property keys
                    foreach (string customValue in (from x in this.db.Table<LanrovanSQLiteIssueProperties>().Where(x => x.Name == metaKeyDef.Name) select x.Value).ToList().Distinct().Where(v => !metaKeyDef.Values.Any(d => d.Value == v)))
                    {
                        // Values stored on issues for this key but never defined are added with
                        // the raw value as their localized text, so GetItemFromCatalog can always
                        // match a stored value.
                        CatalogItemMetadataValue itemMetaValue = new CatalogItemMetadataValue() { KeyName = metaKeyDef.Name, Value = customValue, LocalizedValue = customValue };
                        metaKeyDef.Values.Add(itemMetaValue);
                    }

                    this.ItemMetadataKeys.Add(metaKeyDef);
                }
                catch { } // yep, catch and discard
            }

            return this.ItemMetadataKeys;
        }
    }
}
