/*
 * Signs a user in through an OAuth browser flow, keeps the resulting session, and uses it to list
 * and redeem product licenses. DisplayLoginPageAsync runs the browser flow and hands the refresh
 * token to Login. Login exchanges it for a new token pair, fetches the profile, stores everything
 * through LoginManager and mirrors the user into ShelfCmsBackend. The static AccessToken and
 * RefreshToken are shared by every instance and back IsLoggedIn. GetAuthorizations and
 * RedeemCouponCode send AccessToken as a bearer token; on a 401 they clear it and call themselves
 * again, so IsLoggedIn fails and LoginCurrentUser refreshes the pair before the retry.
 */
namespace ValroVan.CyleDor {
	using System.Net.Http;
	using Acr.UserDialogs;
	using Newtonsoft.Json.Linq;
	using PCLCrypto;
	using Plugin.CurrentActivity;
	using Rg.Plugins.Popup.Extensions;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using Xamarin.Auth;
	using Xamarin.Auth.Presenters;
	using Xamarin.Essentials;
	using Xamarin.Forms;

	public class MivomexLoginManager : ILoginManager, ICouponsManager {
		public bool HasUserProfilePage => false;
		public bool QueriesAuthorizationsFromRemoteCatalog => false;

		/// <summary>
		/// Storage keys for the persisted session. SetLoginInfo writes all eight, and Logout and
		/// RestoreSavedLogin pass all eight to LoginManager.
		/// </summary>
		private static class Keys {
			public static string Uid => "mivomex_uid";
			public static string AccessToken => "mivomex_access_token";
			public static string RefreshToken => "mivomex_refresh_token";
			public static string Email => "mivomex_email";
			public static string Role => "mivomex_role";
			public static string Classrooms => "mivomex_classrooms";
			public static string FirstName => "mivomex_firstname";
			public static string LastName => "mivomex_lastname";
		}

		private static string OAuthClientId {
			get {
				return "YOUR_OAUTH_CLIENT_ID";
			}
		}

		private static string OAuthClientSecret {
			get {
				return "YOUR_OAUTH_CLIENT_SECRET";
			}
		}

		public static string OAuthRedirctUrl {
			get {
				return "https://ereaders.publisher.example/login-mobile";
			}
		}

		/// <summary>
		/// Static, so the tokens set by one instance's Login are seen by every instance. Clearing
		/// AccessToken alone is enough to make IsLoggedIn false.
		/// </summary>
		private static string AccessToken { get; set; }
		private static string RefreshToken { get; set; }

		public MivomexLoginManager() {
		}

		public Task<bool> DisplayLoginPageAsync() => DisplayLoginPageAsync(true);

		/// <summary>
		/// Returns false when offline, on cancel, after opening the sign-up page, or when
		/// waitForCompletion is false. In the last case the login can still finish later inside the
		/// Completed handler.
		/// </summary>
		public async Task<bool> DisplayLoginPageAsync(bool waitForCompletion = true) {
			if (!DeviceManager.InternetAvailable) {
				await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}

			var action = await UIManager.Current.NavigationPage.DisplayActionSheet(LocalizedStrings.GetValue("mivomex-mobile-login-explanation"), LocalizedStrings.Cancel, null, LocalizedStrings.GetValue("mivomex-mobile-login-loginlabel"), LocalizedStrings.GetValue("mivomex-mobile-login-signuplabel"));
			// A null or empty action means the sheet was dismissed without a choice, so it is
			// handled the same as Cancel.
			if (string.IsNullOrEmpty(action) || action.Equals(LocalizedStrings.Cancel)) {
				return false;
			} else if (action.Equals(LocalizedStrings.GetValue("mivomex-mobile-login-signuplabel"))) {
				// Sign-up only opens a web page. The user still has to choose login afterwards, so
				// the method reports false here.
				await UIManager.Current.PushModalWebBrowser("https://www.publisher.example/it/registrazione/", true);
				return false;
			}

			// This is completed by the Completed handler on every path that handler takes, which
			// lets the awaiting caller below resume with the login result.
			var LoginCompletionSource = new TaskCompletionSource<bool>();
			var auth = new MivomexOAuth2Authenticator(OAuthClientId, OAuthClientSecret);

			auth.Completed += async (o, e) => {
				if (!e.IsAuthenticated) {
					LoginCompletionSource.SetResult(false);
					return;
				}

				// Only on Android, the handler pauses 500 ms before it reads the account and
				// continues.
				if (Device.RuntimePlatform == "Android") {
					await Task.Delay(500);
				}

				var accessToken = e.Account.Properties["access_token"];
				var refreshToken = e.Account.Properties["refresh_token"];

				if (!DeviceManager.InternetAvailable) {
					await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
					LoginCompletionSource.SetResult(false);
					return;
				}

				bool loginRslt;
				using (UserDialogs.Instance.Progress(new ProgressDialogConfig() { Title = "", IsDeterministic = false, AutoShow = true })) {
					// Login receives only the refresh token and obtains its own access token. The
					// login-status message is sent only when Login succeeds.
					loginRslt = await Login(refreshToken);
					if (loginRslt) {
						await CatalogManager.UpdateRestorablesList();

						Notifications.SendMessage(Notifications.Message.LoginStatusChanged, this, Notifications.MessageParameters.Empty);
					}
					// The result is set while the progress dialog is still open, and the dialog
					// closes when the using block ends.
					LoginCompletionSource.SetResult(loginRslt);
				}
			};

			var presenter = new OAuthLoginPresenter();
			presenter.Login(auth);
			if (waitForCompletion) {
				await LoginCompletionSource.Task;
				return LoginCompletionSource.Task.Result;
			}

			return false;
		}

		/// <summary>
		/// Runs three steps in order: token refresh, profile fetch, then session setup. A failure
		/// in either of the first two shows an alert, calls Logout and returns false. Once the
		/// profile is read, later failures no longer return false.
		/// </summary>
		private async Task<bool> Login(string refreshToken) {
			if (!DeviceManager.InternetAvailable)
				return false;

			string accessToken;
			using (var client = new HttpClient()) {
				try {
					var requestContent = new List<KeyValuePair<string, string>>();
					// A refresh_token grant posted as a form. The response carries a new pair,
					// which replaces the refreshToken parameter from here on.
					requestContent.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
					requestContent.Add(new KeyValuePair<string, string>("refresh_token", refreshToken));
					requestContent.Add(new KeyValuePair<string, string>("client_id", OAuthClientId));
					requestContent.Add(new KeyValuePair<string, string>("client_secret", OAuthClientSecret));
					var content = new FormUrlEncodedContent(requestContent);
					var response = await client.PostAsync("https://auth.a.schoolportal.example/oauth/access_token", content);
					var responseString = await response.Content.ReadAsStringAsync();
					if (!response.IsSuccessStatusCode) {
						await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.Error, $"Refresh OAuth token HTTP Error {response.StatusCode}", LocalizedStrings.OK);
						await Logout();
						return false;
					}

					var JSONResponse = JObject.Parse(responseString);
					accessToken = JSONResponse["access_token"].Value<string>();
					refreshToken = JSONResponse["refresh_token"].Value<string>();
				} catch (Exception ex) {
					await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.Error, ex.Message, LocalizedStrings.OK);
					await Logout();
					return false;
				}
			}
			using (var client = new HttpClient()) {
				string uid, email, firstName, lastName, role, userData;
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
				try {
					var response = await client.GetAsync("https://identity.a.schoolportal.example/v1/me");

					// The non-success check comes before parsing, so an error body is never read
					// as a profile.
					if (!response.IsSuccessStatusCode) {
						await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.Error, $"HTTP Error {response.StatusCode}", LocalizedStrings.OK);
						await Logout();
						return false;
					}

					var responseString = await response.Content.ReadAsStringAsync();
					var JSONResponse = JObject.Parse(responseString);
					userData = responseString;

					uid = JSONResponse["id"].Value<string>();
					role = JSONResponse["role"].Value<string>();
					// Only the first address in the "emails" array is used. An empty array gives
					// null, which triggers the FormatException below.
					email = JSONResponse["emails"].ToObject<List<string>>().FirstOrDefault();
					firstName = JSONResponse["firstname"].Value<string>();
					lastName = JSONResponse["lastname"].Value<string>();
					if (String.IsNullOrEmpty(email)) {
						// This is thrown inside the try so that the catch shows its localized
						// message and logs out, exactly as for a network error.
						throw new FormatException(LocalizedStrings.GetValue("mivomex-mobile-login-activate-account"));
					}
				} catch (Exception ex) {
					await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.Error, ex.Message, LocalizedStrings.OK);
					await Logout();
					return false;
				}

				LoginManager.CurrentUser = uid;
				LoginManager.CurrentUserProfile = new MivomexUserProfile { Email = email, DisplayName = email, FirstName = firstName, LastName = lastName, MivomexRoleCode = role, AccessToken = accessToken, RefreshToken = refreshToken };

				AccessToken = accessToken;
				RefreshToken = refreshToken;

				var profile = LoginManager.CurrentUserProfile as MivomexUserProfile;
				// Classroom loading is best effort. If it fails, profile.Classrooms keeps whatever
				// value the profile was created with, and SetLoginInfo stores an empty list when
				// that value is null.
				try {
					// loads classrooms for the current user
					var classrooms = await MivomexStatsManager.GetClassrooms();

					profile.Classrooms = classrooms;
				} catch (Exception) {
					// swallow :(
				}

				await SetLoginInfo(uid, accessToken, refreshToken, email, role, profile.Classrooms, firstName, lastName);
				await ShelfCmsBackend.Current.SubmitExternalUser("schoolportal.example", uid, email, userData);
				// The backend password is derived from the uid: the hex string of the MD5 hash of
				// its ASCII bytes. The same uid therefore always yields the same password across
				// logins.
				var password = StringUtils.ToHexString(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(uid)));
				var loginResult = await ShelfCmsBackend.Current.Login(uid, password, true);

				// Submit user's stats only first time he's logged in
				if (loginResult.State == LoginResultState.FailedWrongCredentials) {
					await MivomexStatsManager.AddCurrentUser();
				}
			}
			return true;
		}

		/// <summary>
		/// Clears the in-memory session before the stored one. The remote catalog is logged out
		/// only when it implements IClassicLoginProvider, but its restorable items are cleared
		/// whenever it exists.
		/// </summary>
		private async Task Logout() {
			LoginManager.CurrentUser = null;
			LoginManager.CurrentUserProfile = null;
			AccessToken = null;
			RefreshToken = null;
			if (CatalogManager.RemoteCatalog != null) {
				(CatalogManager.RemoteCatalog as IClassicLoginProvider)?.Logout();
				CatalogManager.RemoteCatalog.ClearRestorableItems();
			}

			await LoginManager.RemoveLoginInfo(new string[] { Keys.Uid, Keys.AccessToken, Keys.RefreshToken, Keys.Email, Keys.Role, Keys.Classrooms, Keys.FirstName, Keys.LastName });
			await CatalogManager.UpdateRestorablesList();

			Notifications.SendMessage(Notifications.Message.LoginStatusChanged, this, Notifications.MessageParameters.Empty);
		}

		/// <summary>
		/// Stores every value as a string. Classrooms are saved as JSON, and a null list is saved
		/// as an empty JSON array so that RestoreSavedLogin can always parse it.
		/// </summary>
		public async Task SetLoginInfo(string uid, string accessToken, string refreshToken, string email, string role, List<MivomexClassroom> classrooms, string firstName, string lastName) {
			var values = new List<KeyValuePair<string, string>>();
			values.Add(new KeyValuePair<string, string>(Keys.Uid, uid));
			values.Add(new KeyValuePair<string, string>(Keys.AccessToken, accessToken));
			values.Add(new KeyValuePair<string, string>(Keys.RefreshToken, refreshToken));
			values.Add(new KeyValuePair<string, string>(Keys.Email, email));
			values.Add(new KeyValuePair<string, string>(Keys.Role, role));
			values.Add(new KeyValuePair<string, string>(Keys.Classrooms, Newtonsoft.Json.JsonConvert.SerializeObject(classrooms ?? new List<MivomexClassroom>())));
			values.Add(new KeyValuePair<string, string>(Keys.FirstName, firstName));
			values.Add(new KeyValuePair<string, string>(Keys.LastName, lastName));
			await LoginManager.SetLoginInfo(values);
		}

		/// <summary>
		/// Returns silently, with nothing restored, if the uid or either token is empty. Otherwise
		/// it rebuilds the profile from storage and then calls Login, which refreshes the tokens;
		/// if that fails, Login logs out itself.
		/// </summary>
		public async Task RestoreSavedLogin(bool forceNewSession = false) {
			var values = await LoginManager.GetLoginInfo(new string[] { Keys.Uid, Keys.AccessToken, Keys.RefreshToken, Keys.Email, Keys.Role, Keys.Classrooms, Keys.FirstName, Keys.LastName });

			if (String.IsNullOrEmpty(values[Keys.Uid]) || String.IsNullOrEmpty(values[Keys.AccessToken]) || String.IsNullOrEmpty(values[Keys.RefreshToken]))
				return;

			LoginManager.CurrentUser = values[Keys.Uid];
			// A missing first-name or last-name key becomes "" instead of null.
			LoginManager.CurrentUserProfile = new MivomexUserProfile { Email = values[Keys.Email], DisplayName = values[Keys.Email], FirstName = (values.ContainsKey(Keys.FirstName) ? values[Keys.FirstName] : ""),
				LastName = (values.ContainsKey(Keys.LastName) ? values[Keys.LastName] : ""), MivomexRoleCode = values[Keys.Role], Classrooms = new List<MivomexClassroom>(), AccessToken = values[Keys.AccessToken], RefreshToken = values[Keys.RefreshToken] };
			// If deserialization fails, the empty list set in the initializer above stays in
			// place.
			try {
				(LoginManager.CurrentUserProfile as MivomexUserProfile).Classrooms = String.IsNullOrEmpty(values[Keys.Classrooms]) ? new List<MivomexClassroom>() : Newtonsoft.Json.JsonConvert.DeserializeObject<List<MivomexClassroom>>(values[Keys.Classrooms]);
			} catch (Exception) {
				// swallow :(
			}

			AccessToken = values[Keys.AccessToken];
			RefreshToken = values[Keys.RefreshToken];

			await Login(RefreshToken);
		}

		/// <summary>
		/// Both the backend session and the token pair must be present. A backend session with an
		/// empty token still counts as logged out.
		/// </summary>
		public bool IsLoggedIn() {
			if (!ShelfCmsBackend.Current.IsLoggedIn())
				return false;

			return !String.IsNullOrEmpty(AccessToken) && !String.IsNullOrEmpty(RefreshToken);
		}

		/// <summary>
		/// Uses the stored refresh token to get a new token pair. It is called whenever IsLoggedIn
		/// is false, including the retry after a 401.
		/// </summary>
		public async Task<bool> LoginCurrentUser() {
			var loginRslt = await Login(MivomexLoginManager.RefreshToken);
			if (!loginRslt)
				await Logout();
			return loginRslt;
		}

		/// <summary>
		/// Returns an empty list when there is no current user, when offline, when re-login fails,
		/// or on any request or parse error. The list is assigned only after every activation has
		/// been read, so a partial result is never returned.
		/// </summary>
		public async Task<List<ProductAuth>> GetAuthorizations() {
			var authorizations = new List<ProductAuth>();
			if (String.IsNullOrEmpty(LoginManager.CurrentUser))
				return authorizations;

			if (!DeviceManager.InternetAvailable)
				return authorizations;

			// Restorable items are cleared before the login check, so they are already empty when
			// one of the early returns below is taken.
			CatalogManager.RemoteCatalog.ClearRestorableItems();

			if (!IsLoggedIn()) {
				if (!await LoginCurrentUser())
					return authorizations;
			}

			using (var client = new HttpClient()) {
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + MivomexLoginManager.AccessToken);
				try {
					var response = await client.GetAsync("https://license.a.schoolportal.example/v1/activation?limit=9999");
					var responseString = await response.Content.ReadAsStringAsync();
					// Not authorized, redeem again the current access code to refresh token
					if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
						// Clearing the token makes IsLoggedIn false in the recursive call, which
						// forces LoginCurrentUser to fetch a new pair before the request is
						// repeated.
						MivomexLoginManager.AccessToken = null;
						return await GetAuthorizations();
					} else if (!response.IsSuccessStatusCode) {
						throw new Exception(String.Format("[ERROR] Getting activations from HTTP {0}", response.StatusCode));
					}

					// Only ACTIVE activations are used. From each one, the SKUs come from the
					// service with id "2", read under that license's ISBN key. For example, two
					// activations listing SKUs [a, b] and [b, c] give three ProductAuth entries:
					// a, b and c.
					var activations = JToken.Parse(responseString).ToList();
					// ignore duplicates, since a classroom can have a license that is also the teacher's private license!
					var uniqueSkus = new HashSet<string>();
					foreach (var x in activations.Where(x => x["status"].ToString() == "ACTIVE")) {
						// A malformed activation is skipped on its own, so the others still
						// contribute their SKUs.
						try {
							var license = x["license"];
							var isbn = license["isbn"].ToString();

							var service = license["services"].FirstOrDefault(s => s["id"].ToString().Equals("2"));
							if (service == null)
								continue;

							var codes = service["data"][isbn].ToObject<List<string>>();
							codes?.ForEach(sku => uniqueSkus.Add(sku));
						} catch (Exception) {
							// Ignore
						}
					}
					authorizations = uniqueSkus.Select(sku => new ProductAuth(sku)).ToList();
				} catch (Exception) {
					// swallow :/
				}
			}
			return authorizations;
		}

		public async Task DisplayUserProfilePageAsync() {
			// not supported
		}

		/// <summary>
		/// Logout runs only after the confirmation alert and after the popup view's completion
		/// source reports true. When login is mandatory, the login page is shown again and the
		/// method returns false.
		/// </summary>
		public async Task<bool> DisplayLogoutPageAsync() {
			if (!DeviceManager.InternetAvailable) {
				await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}

			if (!await UIManager.Current.NavigationPage.DisplayAlert(LocalizedStrings.AreYouSureToSignOut, null, LocalizedStrings.Logout, LocalizedStrings.Cancel)) {
				return false;
			}

			var view = new CyleDor.MivomexLogoutView();
			await UIManager.Current.PushPopup(view, "Logout", true, true, false);

			await view.LogoutCompletionSource.Task;
			if (view.LogoutCompletionSource.Task.Result) {
				await Logout();
				if (LoginManager.Mandatory) {
					await LoginManager.Current.DisplayLoginPageAsync();
					return false;
				}
				return true;
			}

			return false;

		}

		public bool GetRedeemCouponRequiresLogin() => true;

		public bool GetRedeemCouponRequiresCustomUI() => false;

		/// <summary>
		/// Redeeming takes two calls: a search that maps the code to a license id, then an
		/// activation POST. Either call answering 401 clears the token and restarts the whole
		/// method, search included.
		/// </summary>
		public async Task<List<string>> RedeemCouponCode(string couponCode) {
			var skus = new List<string>();
			if (String.IsNullOrEmpty(LoginManager.CurrentUser))
				return skus;

			if (!IsLoggedIn()) {
				if (!await LoginCurrentUser())
					return skus;
			}

			string licenseId = null;
			using (var client = new HttpClient()) {
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + MivomexLoginManager.AccessToken);
				try {
					var response = await client.GetAsync($"https://search.a.schoolportal.example/v1/doc/live?q={couponCode}");
					var responseString = await response.Content.ReadAsStringAsync();

					// Not authorized, redeem again the current access code to refresh token
					if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
						MivomexLoginManager.AccessToken = null;
						return await RedeemCouponCode(couponCode);
					} else if (!response.IsSuccessStatusCode) {
						return skus;
					}

					// The first entry of the "licenses" array is used. An empty array makes First
					// throw, which the catch turns into an empty result.
					licenseId = JToken.Parse(responseString)["licenses"].ToList().First().ToString();
				} catch (Exception) {
					return skus;
				}
			}

			using (var client = new HttpClient()) {
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + MivomexLoginManager.AccessToken);
				var packageName = AppInfo.PackageName;
				string appIdSuffix = "";
				try {
					// The application id ends with whatever follows the prefix, with its first
					// character replaced by "-". For example, a package named
					// "com.publisherx.ereaders.demo" leaves ".demo", which becomes "-demo". A
					// package name equal to the prefix leaves "", and a shorter or null name
					// throws, which also leaves "".
					appIdSuffix = packageName.Substring("com.publisherx.ereaders".Length);
					appIdSuffix = appIdSuffix.Length > 0 ? "-" + appIdSuffix.Substring(1) : appIdSuffix;

				} catch (Exception) {
				}

				try {
					var requestContent = new List<KeyValuePair<string, string>>();
					requestContent.Add(new KeyValuePair<string, string>("user_id", LoginManager.CurrentUser));
					requestContent.Add(new KeyValuePair<string, string>("mode", "ACTIVATION"));
					requestContent.Add(new KeyValuePair<string, string>("code", couponCode));
					requestContent.Add(new KeyValuePair<string, string>("license_id", licenseId));
					requestContent.Add(new KeyValuePair<string, string>("application_id", "ereaders-" + Device.RuntimePlatform.ToLowerInvariant() + "-" + CatalogManager.RemoteCatalog.CurrentLocalization + appIdSuffix));
					requestContent.Add(new KeyValuePair<string, string>("contact_mail", LoginManager.CurrentUserProfile.Email));

					var content = new FormUrlEncodedContent(requestContent);
					var response = await client.PostAsync("https://license.a.schoolportal.example/v1/activation", content);
					var responseString = await response.Content.ReadAsStringAsync();
					// Not authorized, redeem again the current access code to refresh token
					if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
						MivomexLoginManager.AccessToken = null;
						return await RedeemCouponCode(couponCode);
					} else if (!response.IsSuccessStatusCode) {
						throw new Exception($"[ERROR] /activation HTTP {response.StatusCode}");
					}

					var activation = JToken.Parse(responseString);
					// Any status other than ACTIVE, or a license without service "2", returns an
					// empty list. Otherwise the list is replaced by the SKUs under the license's
					// ISBN.
					if (activation["status"].ToString() != "ACTIVE") {
						return skus;
					}
					var license = activation["license"];
					var isbn = license["isbn"].ToString();
					var service = license["services"].FirstOrDefault(s => s["id"].ToString().Equals("2"));
					if (service == null) {
						return skus;
					}
					var newSkus = service["data"][isbn].ToObject<List<string>>();
					skus = newSkus;
				} catch (Exception) {
					return skus;
				}

			}

			return skus;
		}
	}
}
