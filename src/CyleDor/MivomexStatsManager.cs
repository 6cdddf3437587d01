/*
 * Talks to the statistics web service for the logged-in user. Each request method first checks
 * LoginManager, builds a dictionary holding the API key and the user's email and username, posts
 * it as JSON to a path under ApiEndpoint with a fresh HttpClient, and reads the status.
 * AddCurrentUser and JoinClassroom turn every failure into false, while GetClassrooms and GetStats
 * throw on a failed status. DisplayUserStats checks its preconditions, calls GetStats under a
 * progress dialog and opens the stats page. InitObbevoExJsCommand hands the same identity and the
 * classroom tokens to a script in a web view.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace ValroVan.CyleDor {
    public static class MivomexStatsManager {
        /// <summary>
        /// The trailing slash matters: Path.Combine then joins the relative paths below without
        /// inserting a separator, so each URL is this endpoint followed directly by the path.
        /// </summary>
        static string ApiEndpoint => "https://stats.example/stat_api/";
        static string ApiKey => "YOUR_API_KEY";
        
        /// <summary>
        /// False when no profile is logged in or the profile is not a MivomexUserProfile, since
        /// the null-conditional yields null and null never equals Student.
        /// </summary>
        public static bool StatisticsEnabled => (LoginManager.CurrentUserProfile as MivomexUserProfile)?.Role == MivomexUserProfile.UserRole.Student;
        
        public static async Task<bool> AddCurrentUser() {
            // Without a logged-in user no request is sent and the call reports failure.
            if (string.IsNullOrEmpty(LoginManager.CurrentUser)) return false;
            var profile = LoginManager.CurrentUserProfile as MivomexUserProfile;
            if (profile == null) return false;

            // Only a teacher registers as docente; every other role, including the default,
            // registers as studente.
            string role = profile.Role == MivomexUserProfile.UserRole.Teacher
                ? "docente"
                : "studente";
            string addUrl = Path.Combine(ApiEndpoint, $"private/stats/entities/{role}/add");      

            var data = new Dictionary<string, object>() {
                {"apiKey", ApiKey},
                {"email", LoginManager.CurrentUserProfile.Email},
                {"username", LoginManager.CurrentUser},
                {"external_id", "shelf-mobile-app"},
                {"nome", profile.FirstName},
                {"cognome", profile.LastName},
            };

            // Each call creates its own client and disposes of it when the block ends.
            using (var client = new HttpClient()) {
                // Any non-success status returns false, and any exception from serializing,
                // sending or reading is caught below and also returns false, so callers never see
                // an exception from this method.
                try {
                    var dataJson = JsonConvert.SerializeObject(data);
                    var response = await client.PostAsync(addUrl, new StringContent(dataJson, Encoding.UTF8, "application/json"));
                    var result = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode == false) return false;
                    return true; 
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        public static async Task<List<MivomexClassroom>> GetClassrooms() {
            // Without a logged-in user the result is an empty list rather than null.
            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                return new List<MivomexClassroom>();
            string apiUrl = Path.Combine(ApiEndpoint, "private/stats/entities/classi_studente/get");
            var request = new Dictionary<string, object>()
            {
                {"apiKey", ApiKey},
                {"studente_email", LoginManager.CurrentUserProfile.Email},
                {"studente_username", LoginManager.CurrentUser}
            };

            using (var client = new HttpClient()) {
                var requestJson = JsonConvert.SerializeObject(request);
                var response = await client.PostAsync(apiUrl, new StringContent(requestJson, Encoding.UTF8, "application/json"));
                var result = await response.Content.ReadAsStringAsync();
                // A 404 is checked before the general status test and means the student has no
                // classrooms, so it yields an empty list instead of an exception.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new List<MivomexClassroom>();
                if (response.IsSuccessStatusCode == false)
                    throw new Exception($"HTTP {response.StatusCode}: {result}");

                // The body is first read as a loose dictionary. The value under "result" is then
                // serialized again and deserialized into typed classrooms. A body without "result"
                // throws KeyNotFoundException.
                var resultObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);

                var classroomsJson = JsonConvert.SerializeObject(resultObj["result"]);
                return JsonConvert.DeserializeObject<List<MivomexClassroom>>(classroomsJson);
            }
        }

        public static async Task<bool> JoinClassroom(string token) {
            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                return false;
            // An empty token returns false without contacting the service.
            if (string.IsNullOrEmpty(token))
                return false;

            string addUrl = Path.Combine(ApiEndpoint, "private/stats/entities/classe_studente/add");
            var data = new Dictionary<string, object>() {
                {"apiKey", ApiKey},
                {"studente_email", LoginManager.CurrentUserProfile.Email},
                {"studente_username", LoginManager.CurrentUser},
                {"token_classe", token},
            };

            using (var client = new HttpClient()) {
                try {
                    var dataJson = JsonConvert.SerializeObject(data);
                    var response = await client.PostAsync(addUrl, new StringContent(dataJson, Encoding.UTF8, "application/json"));
                    var result = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode == false) return false;
                    return true;
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null when nobody is logged in or the profile is not a MivomexUserProfile, and
        /// throws on a non-success status. The tuple holds stats grouped by book, by skill and
        /// level, and by skill and book, in that order.
        /// </summary>
        public static async Task<(List<MivomexStatEntry>, List<MivomexStatEntry>, List<MivomexStatEntry>)?> GetStats(string sku = null) {
            if (string.IsNullOrEmpty(LoginManager.CurrentUser)) 
                return null;
            if (!(LoginManager.CurrentUserProfile is MivomexUserProfile profile))
                return null;

            string apiUrl = Path.Combine(ApiEndpoint, "private/stats/studente/get");
            var request = new Dictionary<string, object>()
            {
                {"apiKey", ApiKey},
                {"studente_email", LoginManager.CurrentUserProfile.Email},
                {"studente_username", LoginManager.CurrentUser},
                {"token_classe", profile.Classrooms.Select(c => c.Token)},
            };
            // The sku key is added only when a non-empty value is given, which leaves the
            // statistics unfiltered when it is omitted.
            if (string.IsNullOrEmpty(sku) == false)
                request.Add("sku", sku);

            using (var client = new HttpClient()) {
                var requestJson = JsonConvert.SerializeObject(request);
                var response = await client.PostAsync(apiUrl, new StringContent(requestJson, Encoding.UTF8, "application/json"));
                var rawResponse = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode == false)
                    throw new Exception($"HTTP {response.StatusCode}: {rawResponse}");

                (List<MivomexStatEntry>, List<MivomexStatEntry>, List<MivomexStatEntry>)? rslt = null;
                // Parsing runs on the thread pool. The lambda writes the captured rslt, which is
                // read only after the await completes, so the caller gets the three lists or the
                // exception raised while parsing.
                await Task.Run(() => {
                    JObject resultObj = JObject.Parse(rawResponse);

                    List<MivomexStatEntry> statsByBook = resultObj["result"]["studente_groupby_libro_id"].ToObject<List<MivomexStatEntry>>();
                    List<MivomexStatEntry> statsByCompetenceAndLevel = resultObj["result"]["studente_groupby_competenza_id_livello_id"].ToObject<List<MivomexStatEntry>>();
                    List<MivomexStatEntry> statsByCompetenceAndBook = resultObj["result"]["studente_groupby_competenza_id_libro_id"].ToObject<List<MivomexStatEntry>>();

                    rslt = (statsByBook, statsByCompetenceAndLevel, statsByCompetenceAndBook);
                });
                
                return rslt;
            }
        }

        public static async Task DisplayUserStats() {
            // The checks run in order: connectivity, then login, then student role. The first one
            // that fails shows its alert and stops before any request.
            if (DeviceManager.InternetAvailable == false) {
                UIManager.Current.DisplayAlert(LocalizedStrings.GetValue("mivomex-mobile-stats-connecttoview"));
                return;
            }
            if (string.IsNullOrEmpty(LoginManager.CurrentUser)) {
                UIManager.Current.DisplayAlert(LocalizedStrings.GetValue("mivomex-mobile-stats-logintoview"));
                return;
            }
            if (StatisticsEnabled == false) {
                UIManager.Current.DisplayAlert(
                    LocalizedStrings.GetValue("mivomex-enter-code-studentonly"), 
                    LocalizedStrings.GetValue("mivomex-enter-code-studentonly-explanation"));
                return;
            }

            Page page = null;
            // Disposing of the dialog closes it, so every return inside this block, including the
            // error paths, also removes the progress indicator.
            using (UserDialogs.Instance.Progress(new ProgressDialogConfig() {
                AutoShow = true,
                Title = null,
                IsDeterministic = false
            })) {
                await Task.Delay(100);

                var stats = default((List<MivomexStatEntry>, List<MivomexStatEntry>, List<MivomexStatEntry>)?);
                // A thrown exception and a null result show the same generic alert.
                try {
                    stats = await MivomexStatsManager.GetStats();
                }
                catch (Exception) {
                    UIManager.Current.DisplayAlert("An unexpected error occurred");
                    return;
                }
                if (stats == null) {
                    UIManager.Current.DisplayAlert("An unexpected error occurred");
                    return;
                }
                // Only an empty by-book list counts as having no data. A null list makes the
                // comparison false, so the page still opens.
                if (stats.Value.Item1?.Count == 0) {
                    UIManager.Current.DisplayAlert(LocalizedStrings.GetValue("mivomex-mobile-stats-sendtoview"));
                    return;
                }

                // The page is built inside the block but pushed after it, so the progress dialog
                // is closed before the modal navigation starts.
                page = new ShelfNavigationPage(new MivomexUserStatsPage(stats.Value)) {
                    Translucent = false
                };
            }
            if (page == null) return;
            await UIManager.Current.Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Runs when the exercise web view starts. Without a user, for a proof item, or for a
        /// non-student, the script gets an empty object; otherwise it gets the student's identity
        /// and API key.
        /// </summary>
        public static Command<(XReaderPageViewModel Parent, string Webview)> InitObbevoExJsCommand =
            new Command<(XReaderPageViewModel Parent, string Webview)>(args => {
                var item = CatalogManager.GetItem(args.Parent.ItemId, null);
                if (string.IsNullOrEmpty(LoginManager.CurrentUser) || item.IsProof || !StatisticsEnabled) {
                    string script = "window.ObbeVo.initDataFromApp('{ }');";
                    args.Parent.ExecuteJavascript(args.Webview, script);
                    return;
                }

                var data = new Dictionary<string, object>()
                {
                    {"student_email", LoginManager.CurrentUserProfile.Email},
                    {"student_username", LoginManager.CurrentUser},
                    {"apikey", ApiKey},
                };
                // The cast cannot yield null here, because StatisticsEnabled was true above, and
                // that is true only for a MivomexUserProfile.
                var profile = LoginManager.CurrentUserProfile as MivomexUserProfile;
                // The class_tokens key is present only when the student has joined at least one
                // classroom.
                if (profile.Classrooms.Count > 0) {
                    data.Add("class_tokens", profile.Classrooms.Select(c => c.Token).ToList());
                }

                string dataJson = JsonConvert.SerializeObject(data);
                // The JSON text is serialized a second time so it becomes a quoted JavaScript
                // string literal. For example, {"a":1} becomes "{\"a\":1}", so initDataFromApp
                // receives a string, as it does in the empty case above.
                var paramsScript = $"window.ObbeVo.initDataFromApp({JsonConvert.SerializeObject(dataJson)});";
                args.Parent.ExecuteJavascript(args.Webview, paramsScript);
            });
    }
}
