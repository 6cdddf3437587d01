/*
 * Connects the app to the LMS backend: it signs short-lived JWTs for the current user, injects LMS
 * settings and the lms.js library into XReader pages, and wraps the class, teacher and
 * assessment-statistics endpoints, each of which returns null or false on any failure. Usage
 * events are posted as JSON to "events/" with the JWT as a bearer header. When a post fails, the
 * events are queued in a local SQLite "events" table. Every later post then flushes that backlog
 * under a semaphore. Init must run once before Current is used, and a login-status change wipes
 * the cached token, the queued events and the web viewers' saved user data.
 */
using Acr.UserDialogs;
using Plugin.CurrentActivity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace ValroVan.LMS
{
    public class LmsService
    {
        /// <summary>
        /// Singleton set only by Init; it stays null until Init succeeds.
        /// </summary>
        public static LmsService Current { get; private set; }

        /// <summary>
        /// SQLite store for events that could not be posted; it is opened with FullMutex because
        /// TrackEvent posts from thread-pool tasks.
        /// </summary>
        private SQLiteConnection db;
        /// <summary>
        /// Shared client whose BaseAddress is LmsApiRoot, so relative paths such as "events/"
        /// resolve under ".../lms/"; only the event-posting methods use it.
        /// </summary>
        private HttpClient HttpClient;

        /// <summary>
        /// Cached JWT and its UTC expiry, reused by GetToken and reset to null on any login-status
        /// change.
        /// </summary>
        private string LastToken = null;
        private DateTime? LastTokenExpiration = null;

        private string CurrentUser => LoginManager.CurrentUser;
        private UserProfile CurrentUserProfile => LoginManager.CurrentUserProfile;
        private string SessionToken => ShelfBackend.Current?.SessionToken;

        public Command<XReaderPageViewModel> XReaderInitedCommand { get; private set; }

        /// <summary>
        /// Validates the configuration before creating the singleton, and throws
        /// InvalidOperationException if LMS is disabled or the login manager's backend is not a
        /// ShelfBackend.
        /// </summary>
        public static void Init()
        {
            if (!App.Config.Shelf.LMS.Enabled)
                throw new InvalidOperationException("LMS.Init was called but LMS is disabled in app config");

            if (!((LoginManager.Current as ClassicLoginManager).Backend is ShelfBackend))
                throw new InvalidOperationException("LMS Service requires a classic login manager and Shelf Backend");

            Current = new LmsService();
        }

        /// <summary>
        /// Both roots come from the backend URL plus "lms/...", so they end with '/'; Path.Combine
        /// therefore appends "classes/" and similar paths without adding a separator.
        /// </summary>
        string LmsJsRoot = App.Config.Shelf.Auth.Backend.Url + "lms/static/js/";
        string LmsApiRoot = App.Config.Shelf.Auth.Backend.Url + "lms/";
        /// <summary>
        /// Lets only one backlog flush run at a time, so two flushes cannot post and delete the
        /// same rows.
        /// </summary>
        SemaphoreSlim PostingLoggedEventsSem = new SemaphoreSlim(1, 1);

        private LmsService()
        {

            HttpClient = new HttpClient();
            HttpClient.BaseAddress = new Uri(LmsApiRoot);

            FileManager.CreateDirectory(Path.Combine(FileManager.AppDataFolder, "lms"));

            string dbPath = Path.Combine(FileManager.AppDataFolder, "lms/db.sqlite");
            db = new SQLiteConnection(dbPath, SQLiteOpenFlags.FullMutex | SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite, true);
            db.CreateTable<EventLog>();

            XReaderInitedCommand = new Command<XReaderPageViewModel>(OnXReaderInited);

            // On any login or logout, the token and queued events of the previous user are
            // discarded so they are never sent under the new identity.
            Notifications.Subscribe(this, Notifications.Message.LoginStatusChanged, null, (o, args) => 
            {
                LastToken = null;
                LastTokenExpiration = null;
                db.DeleteAll<EventLog>();
                WebViewBasedViewersUtils.ClearSavedUserData(true, true);
            }, true);
        }

        /// <summary>
        /// Downloads lms.js into the xreader_custom page folder that OnXReaderInited's injected
        /// script loads from, and throws FileNotFoundException when CacheRemoteFile reports
        /// failure.
        /// </summary>
        public async Task FetchRemoteResources()
        {
            bool synced = await FileManager.CacheRemoteFile(Path.Combine(Current.LmsJsRoot, "lms.js"), Path.Combine(FileManager.LibraryFolder, "xreader_custom", "page", "js", "lms.js"));
            if (!synced) throw new System.IO.FileNotFoundException("Unable to download required LMS data.");
        }

        /// <summary>
        /// Returns the cached token unless fresh is set or it expires within an hour; otherwise it
        /// signs a new HS256 token carrying a "user" claim and a two-day expiry. For example, a
        /// token issued now is reused for roughly 47 hours and then replaced. When no user or
        /// profile is present, it returns whatever is cached, which is null after a login change.
        /// </summary>
        public string GetToken(bool fresh = false)
        {
            if (!string.IsNullOrEmpty(CurrentUser) && CurrentUserProfile != null)
            {
                if (!fresh && LastToken != null && LastTokenExpiration != null && LastTokenExpiration > DateTime.Now + TimeSpan.FromHours(1))
                    return LastToken;

                var secretKey = App.Config.Shelf.LMS.AuthPrivateKey;
                var symmetricKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secretKey));

                var now = DateTime.UtcNow;
                var expires = now.AddDays(2);

                var claimsData = new[] { new Claim("user", CurrentUser) };
                var tokenHandler = new JwtSecurityTokenHandler();

                var jwtToken = new JwtSecurityToken(
                    issuer: null,
                    audience: null,
                    claims: claimsData,
                    notBefore: null,
                    expires: expires,
		            signingCredentials: new SigningCredentials(symmetricKey , "HS256"));

                LastToken = tokenHandler.WriteToken(jwtToken);
                LastTokenExpiration = expires;
            }

            return LastToken;
            
        }

        /// <summary>
        /// Builds one script and runs it in the reader. The script writes the product SKU, the
        /// assessments flag ("true" or "false"), the session token (or removes it when empty) and
        /// the API URL into localStorage. It also installs a BeforePagePlay hook that runs inside
        /// each page, copies the host's underscore library into the page window when missing, and
        /// injects lms.js through a relative path to the file cached by FetchRemoteResources.
        /// </summary>
        void OnXReaderInited(XReaderPageViewModel xreader)
        {
            string token = xreader.SessionToken;
            string lmsJs = $@"console.log('XReader.Hybrid LMS Initialization');";

            CatalogItem item = CatalogManager.GetItem(xreader.ItemId);
            if (!String.IsNullOrEmpty(item?.Sku))
            {
                lmsJs += $@" localStorage.setItem('pubcoder-override-project-id', '{item.Sku}');";
            }
            lmsJs += $@" localStorage.setItem('pubcoder-lms-assessments-enabled', '{App.Config.Shelf.LMS.Assessments.Enabled.ToString().ToLowerInvariant()}');";
            lmsJs += (String.IsNullOrEmpty(token)) ? $@"localStorage.removeItem('pubcoder-lms-token');" : $@"localStorage.setItem('pubcoder-lms-token', '{token}');";

            lmsJs += $@" localStorage.setItem('pubcoder-lms-api-url', '{LmsApiRoot}');";
            lmsJs += " ValroVan.Hooks.BeforePagePlay = function(pageSrc) {\n";
            lmsJs += " var underscorejs = _;";
            lmsJs += " ValroVan.executeJavascript(pageSrc, function($,window) {\n";
            lmsJs += " if (typeof(window._) === 'undefined') { window._ = underscorejs; } ";
            lmsJs += " var xpub = $(window)[0].XPUB; var lmsLibSrc = '../../../../../../../xreader_custom/page/js/lms.js'; console.log('Injecting LMS library', lmsLibSrc); xpub.injectScript(lmsLibSrc); ";
            lmsJs += "});";
            lmsJs += "};";
            xreader.ExecuteJavascript("/", lmsJs);
        }



        #region Service methods

        /// <summary>
        /// Sends a GET to classes/ with username and session token. It returns null when not logged
        /// in, on a non-success status, or on any exception, including a JSON parse failure.
        /// </summary>
        public async Task<List<LmsClass>> GetClasses()
        {
            if (!LoginManager.Current.IsLoggedIn()) return null;

            try
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString.Add("username", CurrentUser);
                queryString.Add("token", SessionToken);
                var requestUri = $"{Path.Combine(LmsApiRoot, "classes/")}?{queryString}";

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(requestUri);
                    string data = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode) return null;
                    return JsonConvert.DeserializeObject<List<LmsClass>>(data);
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        /// <summary>
        /// Adds the user to a class by posting the join code as a form. Only the HTTP status
        /// decides the result, and the response body is read but ignored.
        /// </summary>
        public async Task<bool> JoinClass(string joinCode)
        {
            if (!LoginManager.Current.IsLoggedIn()) return false;

            var form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("username", CurrentUser),
                new KeyValuePair<string, string>("token", SessionToken),
                new KeyValuePair<string, string>("joinCode", joinCode),
            });
            var url = Path.Combine(LmsApiRoot, "classes/students/");

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.PostAsync(url, form);
                    string data = await response.Content.ReadAsStringAsync();
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Unlike the other calls, this one does not check the status code; any body that is not a
        /// JSON array, or a teacher object missing "username", "displayName" or "metadata", throws
        /// inside the try and yields null. The "username" field is mapped into UserProfile.Email.
        /// </summary>
        public async Task<List<UserProfile>> GetClassTeachers(LmsClass myClass)
        {
            if (!LoginManager.Current.IsLoggedIn()) return null;

            NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString.Add("username", CurrentUser);
            queryString.Add("token", SessionToken);
            queryString.Add("classId", myClass.Id.ToString());
            var requestUri = $"{Path.Combine(LmsApiRoot, "classes/teachers/")}?{queryString}";

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(requestUri);
                    string responseData = await response.Content.ReadAsStringAsync();

                    var arrTeachers = JArray.Parse(responseData);
                    List<UserProfile> teachers = new List<UserProfile>();

                    foreach (JObject objTeacher in arrTeachers)
                    {
                        UserProfile teacher = new UserProfile();
                        teacher.Email = objTeacher.GetValue("username").ToString();
                        teacher.DisplayName = objTeacher.GetValue("displayName").ToString();
                        teacher.Metadata = objTeacher.GetValue("metadata").ToObject<Dictionary<string, string>>();
                        teachers.Add(teacher);
                    }
                    return teachers;
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        /// <summary>
        /// Sends a DELETE to the same classes/students/ endpoint that JoinClass posts to, with the
        /// class id in the query string.
        /// </summary>
        public async Task<bool> LeaveClass(int classId)
        {
            if (!LoginManager.Current.IsLoggedIn()) return false;

            try
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString.Add("username", CurrentUser);
                queryString.Add("token", SessionToken);
                queryString.Add("classId", classId.ToString());
                var requestUri = $"{Path.Combine(LmsApiRoot, "classes/students/")}?{queryString}";

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.DeleteAsync(requestUri);
                    string data = await response.Content.ReadAsStringAsync();
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Asks users/stats/ for a single product by SKU and returns the first element; an empty
        /// list makes the indexer throw, which the catch turns into null.
        /// </summary>
        public async Task<ProductAssessmentsStats> GetUserStatsForProduct(string sku)
        {
            if (!LoginManager.Current.IsLoggedIn()) return null;

            try
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString.Add("token", SessionToken);
                queryString.Add("username", CurrentUser);
                queryString.Add("lookupProductId", sku);
                var requestUri = $"{Path.Combine(LmsApiRoot, "users/stats/")}?{queryString}";

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(requestUri);
                    string data = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode) return null;
                    var assessmentStats =  JsonConvert.DeserializeObject<List<ProductAssessmentsStats>>(data);
                    // There should be only one element in the list.
                    return assessmentStats[0];
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }


        /// <summary>
        /// Without a class, the stats endpoint is queried for the user alone; with one,
        /// lookupClassId narrows it to that class. Entries with no CatalogItem are dropped and the
        /// rest are sorted by title.
        /// </summary>
        public async Task<List<ProductAssessmentsStats>> GetUserStats(LmsClass aClass = null)
        {
            if (!LoginManager.Current.IsLoggedIn()) return null;

            try
            {
                NameValueCollection queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString.Add("token", SessionToken);
                queryString.Add("username", CurrentUser);
                if (aClass != null)
                {
                    queryString.Add("lookupClassId", aClass.Id.ToString());
                }
                
                
                var requestUri = $"{Path.Combine(LmsApiRoot, "users/stats/")}?{queryString}";

                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(requestUri);
                    string data = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode) return null;
                    var assessmentStats =  JsonConvert.DeserializeObject<List<ProductAssessmentsStats>>(data).Where(p=>p.CatalogItem != null).OrderBy(p=>p.CatalogItem.Title);
                    return assessmentStats.ToList();
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        #endregion



        #region UI Methods

        /// <summary>
        /// Checks connectivity and login first and shows an alert instead of the page. On desktop
        /// the page is pushed onto the current stack; elsewhere it is shown modally as a sheet, and
        /// on Android the bar colours are taken from the theme.
        /// LmsUserStatsPageViewModel.CloseCommand pops in the matching way.
        /// </summary>
        public async Task DisplayUserStats()
        {
            if (!DeviceManager.InternetAvailable)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.ConnectToAccessAssessmentsData);
                return;
            }

            if (string.IsNullOrEmpty(CurrentUser))
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.GetValue(LocalizedStrings.PleaseLoginToAccessStatistics));
                return;
            }

            var page = new LmsUserStatsPage();
            if (Device.Idiom == TargetIdiom.Desktop)
            {
                await UIManager.Current.Navigation.PushAsync(page);
            }
            else
            {
                var navPage = new ShelfNavigationPage(page)
                {
                    Translucent = false,
                    DisplayAsSheet = true
                };
                if (Device.RuntimePlatform == Device.Android)
                {
                    navPage.BarTextColor = ThemeManager.DefaultTheme.GetColor("navigationbar.text.color");
                    navPage.BarBackgroundColor = ThemeManager.DefaultTheme.GetColor("navigationbar.background.color");

                }
                await UIManager.Current.Navigation.PushModalAsync(navPage);
            }

        }
        
        /// <summary>
        /// Works the same as DisplayUserStats but passes the class to the page, so the page title
        /// and the stats query are limited to that class.
        /// </summary>
        public async Task DisplayClassStats(LmsClass aClass)
        {
            if (!DeviceManager.InternetAvailable)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.ConnectToAccessAssessmentsData);
                return;
            }

            if (string.IsNullOrEmpty(CurrentUser))
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.GetValue(LocalizedStrings.PleaseLoginToAccessData));
                return;
            }

            var page = new LmsUserStatsPage(aClass);
            if (Device.Idiom == TargetIdiom.Desktop)
            {
                await UIManager.Current.Navigation.PushAsync(page);
            }
            else
            {
                var navPage = new ShelfNavigationPage(page)
                {
                    Translucent = false,
                    DisplayAsSheet = true
                };
                if (Device.RuntimePlatform == Device.Android)
                {
                    navPage.BarTextColor = ThemeManager.DefaultTheme.GetColor("navigationbar.text.color");
                    navPage.BarBackgroundColor = ThemeManager.DefaultTheme.GetColor("navigationbar.background.color");

                }

                await UIManager.Current.Navigation.PushModalAsync(navPage);
            }

        }

        #endregion



       #region Event logging and tracking

        /// <summary>
        /// Fire-and-forget: the post runs on the thread pool, and failures end up in the local
        /// queue rather than reaching the caller.
        /// </summary>
        public void TrackEvent(EventLog myEvent)
        {
            Task.Run(async () => { await TrackEvents(new List<EventLog> { myEvent }); });
        }

        /// <summary>
        /// Builds an event with PageRef 0 and Time in milliseconds since the Unix epoch in UTC; for
        /// example, one second after the epoch gives Time 1000.
        /// </summary>
        public void TrackEventWithName(string eventName, string productId = null)
        {
            EventLog eventLog = new EventLog
            {
                Event = eventName,
                ProductId = productId,
                PageRef = 0,
                Time = (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
            };

            TrackEvent(eventLog);
        }

        /// <summary>
        /// Posts the batch, then flushes any queued backlog under the semaphore. A non-success
        /// status is turned into an exception so that the catch queues the batch in SQLite, with
        /// InsertAll running in one transaction.
        /// </summary>
        async Task TrackEvents(List<EventLog> myEvents)
        {
            try
            {
                //app_closed event is sent in a thread and even if we have internet we can receive a success in the post
                //despite the application is closed. 
                if (myEvents?.Count() == 1 && myEvents[0].Event == Events.e_AppClosed)
                {
                    TrackLoggedEvents();
                    return;
                }
                    

                HttpClient client = HttpClient;
                string jwt = GetToken();
                // Without a user there is no token, so the method returns here; nothing is queued
                // and the backlog flush is skipped.
                if (string.IsNullOrEmpty(jwt)) return;

                // The header is set on the shared client each time, so every post carries the
                // newest token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                var form = new StringContent(JsonConvert.SerializeObject(myEvents), Encoding.UTF8, "application/json");
                var response = await client.PostAsync("events/", form);
                var data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(data);
            }
            catch (Exception e)
            {
                // Oops. No internet? Caching locally for later.
                System.Diagnostics.Debug.WriteLine("Storing events for later because the request failed. Error: " + e.Message);
                try { db.InsertAll(myEvents, true); } catch (Exception e2) { System.Diagnostics.Debug.WriteLine(e2); }
            }

            await PostingLoggedEventsSem.WaitAsync();
            try
            {
                await TrackLoggedEvents();
            }
            finally
            {
                PostingLoggedEventsSem.Release();
            }
        }

        /// <summary>
        /// Sends the queued events in one batch and deletes them only after a success status; on
        /// any failure they stay queued for the next call.
        /// </summary>
        async Task TrackLoggedEvents()
        {
            try
            {
                // Takes a rowid bound first so that rows queued during the post are neither sent
                // nor deleted. For example, if rows 1 to 5 exist, maxRowId is 5 and a row 6
                // inserted meanwhile survives the DELETE. An empty table gives 0 and the method
                // returns at once.
                long maxRowId = db.ExecuteScalar<long>("SELECT IFNULL(MAX(rowid), 0) FROM events");
                var events = db.Query<EventLog>("SELECT * FROM events WHERE rowid <= ?", maxRowId);
                if (events.Count() == 0) return;

                HttpClient client = HttpClient;
                string jwt = GetToken();
                if (string.IsNullOrEmpty(jwt)) return;

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                var form = new StringContent(JsonConvert.SerializeObject(events), Encoding.UTF8, "application/json");
                var response = await client.PostAsync("events/", form);
                var data = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) return;
                db.Execute("DELETE FROM events WHERE rowid <= ?", maxRowId);
            }
            catch (Exception e)
            {
                // Oops. No internet? Caching locally for later.
            }
        }

        #endregion



        #region Event logging entity class

        /// <summary>
        /// One queued or posted usage event. The SQLite column names match the JSON property names,
        /// so stored rows serialize into the same payload shape as fresh events.
        /// </summary>
        [Table("events")]
        public class EventLog
        {
            [Column("event"), JsonProperty(PropertyName = "event")]
            public string Event { get; set; }

            // Basically, CatalogItem.SKU. It means Product ID from the author's perspective.
            [Column("productId"), JsonProperty(PropertyName = "productId")]
            public string ProductId { get; set; }

            // Page reference, in the context of "book", not actual page number.
            [Column("pageRef"), JsonProperty(PropertyName = "pageRef")]
            public int PageRef { get; set; }

            // Milliseconds since Unix epoch.
            [Column("time"), JsonProperty(PropertyName = "time")]
            public long Time { get; set; }

            /// <summary>
            /// SQLite-net needs a public parameterless constructor to build rows read back by
            /// Query.
            /// </summary>
            public EventLog() { }
        }

        #endregion
    }
}
