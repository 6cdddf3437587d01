/*
 * Logs users in against a configured HTTP auth backend and fetches the products they are
 * authorized for. Login posts form credentials and, on an "OK" response, stores UserId and
 * SessionToken and registers the session with ShelfCmsBackend; any failure clears them through
 * Logout. GetAuthorizations sends those stored values as query parameters, so it returns entries
 * only after a successful Login. Password and account operations are forwarded to ShelfCmsBackend.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroVan
{
	public class ShelfWebAuthBackend : IClassicLoginProvider
	{
		public string UserId { get; protected set; }
		public string SessionToken { get; protected set; }
		protected string BaseUrl { get; set; }

		public ShelfWebAuthBackend()
		{
			BaseUrl = ShelfInstanceManager.GetConfigValue ("shelf.auth.backend.url");
		}

		/// <summary>
		/// In this class it does nothing and returns false; being virtual lets a subclass supply
		/// signup.
		/// </summary>
		public virtual async Task<bool> Signup (string userName, string password, bool privacy3rdConsent, Dictionary<string, string> metadata = null) {
			return false;
		}

		public virtual async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
		{
			// An existing session is reused unless forced; logged in means only that UserId is
			// non-empty.
			if(!forceNewSession && IsLoggedIn()) {
				return new LoginResult(LoginResultState.Successful);
			}

			string sessionsUrl = Path.Combine(BaseUrl, "login/");
			var loginOK = false;
			UserProfile userProfile = null;
			try {
				// Redirects are not followed, so a 3xx reply counts as not successful and ends as
				// a failed login.
				using (var client = new System.Net.Http.HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
				{
					var content = new FormUrlEncodedContent(new[] {
						new KeyValuePair<string, string>("username", userName),
						new KeyValuePair<string, string>("password", password),
						new KeyValuePair<string, string>("platform", ShelfCmsBackend.Current.apiPlatformCode),
						new KeyValuePair<string, string>("device_id", ShelfCmsBackend.Current.apiDeviceId)
					});

					var response = await client.PostAsync(sessionsUrl, content);
					var responseString = await response.Content.ReadAsStringAsync();
					// Only 403 is reported as wrong credentials; any other error status throws and
					// becomes a plain Failed through the catch.
					if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
					{
						return new LoginResult(LoginResultState.FailedWrongCredentials);
					} else if(!response.IsSuccessStatusCode) {
						// No matter the error, really
						throw new Exception(string.Format("HTTP Error {0}", response.StatusCode));
					}

					JObject res = JObject.Parse(responseString);
					if(res["status"].Value<string>() == "OK") {
						var result = res["result"];
						UserId = result["userid"].Value<string>();
						SessionToken = result["session_token"].Value<string>();
						// Keeps the text after the first colon, and only when it contains "@":
						// "a:b" gives "" and "a:b@c" gives "b@c".
						var email = userName.IndexOf(":") >= 0 ? userName.Substring(userName.IndexOf(":")+1) : userName;
						if (email.IndexOf("@") < 0) {
							email = "";
						}
						userProfile = new UserProfile{
							UserId = UserId,
							Tag = result["tag"].Value<string>(),
							DisplayName = email,
							Email = email
						};
						ShelfCmsBackend.Current.SetCurrentSession(userName, SessionToken);
						loginOK = true;
					}
				}
			} catch (Exception) {
				loginOK = false;
			}

			// Reached on a non-"OK" status, a parse error or a network error; Logout also ends the
			// CMS session.
			if(!loginOK) {
				Logout();
				return new LoginResult(LoginResultState.Failed);
			}
			return new LoginResult(LoginResultState.Successful, userProfile);
		}

		public virtual void Logout()
		{
			UserId = null;
			SessionToken = null;
			ShelfCmsBackend.Current.Logout();
		}

		public virtual bool IsLoggedIn()
		{
			return !string.IsNullOrEmpty(UserId);
		}

		/*
		* Password management
		*/

		public virtual Task StartForgotPasswordProcedure(string email=null)
		{
			return ShelfCmsBackend.Current.StartForgotPasswordProcedure(email);
		}

		public virtual Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
		{
			return ShelfCmsBackend.Current.EditPassword(userName, oldPassword, newPassword);
		}

		public virtual Task<(bool Success, string Url)> DeleteAccount()
		{
			return ShelfCmsBackend.Current.DeleteAccount();
		}

		/// <summary>
		/// Returns an empty list when not logged in or when the request or parsing fails; otherwise
		/// each returned SKU string becomes a ProductAuth.
		/// </summary>
		public virtual async Task<List<ProductAuth>> GetAuthorizations() {
			var skus = new List<string>();
			if(!IsLoggedIn()) {
				return new List<ProductAuth>();
			}
			string sessionsUrl = Path.Combine(BaseUrl, "authorizations/");
			try {
				using (var client = new System.Net.Http.HttpClient())
				{
					// The collection's ToString URL-encodes its pairs, giving
					// "token=…&username=…&userid=…" for the URL below.
					var queryString = System.Web.HttpUtility.ParseQueryString(string.Empty);
					queryString.Add("token", SessionToken);
					queryString.Add("username", LoginManager.CurrentUser);
					queryString.Add("userid", UserId);
					var response = await client.GetAsync(string.Format("{0}?{1}", sessionsUrl, queryString));
					var responseString = await response.Content.ReadAsStringAsync();
					if(!response.IsSuccessStatusCode) {
						// No matter the error, really
						throw new Exception(string.Format("getAuthorizations HTTP Error {0}", response.StatusCode));
					}
					skus = JsonConvert.DeserializeObject<List<string>>(responseString);
				}
			} catch (Exception) {
			}
			return skus.Select(sku => new ProductAuth(sku)).ToList();
		}
	}
}
