/*
 * Client for the shelf authentication backend, covering signup, login, logout, password reset,
 * authorization lookup, one-time passwords and account deletion. All of these are HTTP calls
 * relative to BaseUrl. One shared instance lives in Current and is created by Init, which can also
 * install a subclass instance. Login stores UserId and SessionToken, which later calls send as
 * query parameters or a bearer header, and it also pushes the session into ShelfCmsBackend; Logout
 * clears both. Signup reports failures by throwing, while the other requests made in this class
 * catch exceptions and return an empty or negative result or show an alert.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Xml.XPath;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroVan
{
	public class ShelfBackend : IClassicLoginProvider
	{
        public static ShelfBackend Current { get; private set; }

		public string UserId { get; protected set; }
		public string SessionToken { get; protected set; }
		public string BaseUrl { get; protected set; }

		#region Init

		/// <summary>
		/// Passing an instance always replaces Current. Without one, a default ShelfBackend is
		/// created only if none exists yet, so repeated Init() calls keep the first instance.
		/// </summary>
		public static void Init(ShelfBackend instance = null)
		{
			if (instance != null)
			{
				Current = instance;
				return;
			}

            if (Current == null)
				Current = new ShelfBackend();
		}

		protected ShelfBackend()
		{
			// Reads the backend root from app config once; every endpoint path is combined onto
			// it.
			BaseUrl = App.Config.Shelf.Auth.Backend.Url;
		}

		#endregion

		#region User account

		/// <summary>
		/// Override point for the HttpClient used by most requests. Login builds its own client, so
		/// overriding this does not affect login.
		/// </summary>
		protected virtual HttpClient GetHttpClient()
		{
			return new HttpClient();
		}

		/// <summary>
		/// Posts the signup form. Returns true on success and false on 403. A 409 throws with the
		/// response body looked up as a localized string key, and any other status throws with the
		/// status code.
		/// </summary>
		public virtual async Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
		{
			var url = System.IO.Path.Combine(BaseUrl, "signup/");

			using (var client = GetHttpClient())
			{
                var content = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("username", userName),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("platform", ShelfCmsBackend.Current.apiPlatformCode),
                    new KeyValuePair<string, string>("device_id", ShelfCmsBackend.Current.apiDeviceId),
                    new KeyValuePair<string, string>("privacy", "true"),
                    new KeyValuePair<string, string>("privacyOptional", privacyOptional ? "true" : "false"),
                    new KeyValuePair<string, string>("currentLanguage", App.CurrentLocalization)
                };
                // Metadata is sent whole as one JSON string. Its name and surname entries are also
                // sent as separate form fields when present.
                if (metadata != null && metadata.Count > 0)
                {
                    content.Add(new KeyValuePair<string, string>("metadata", JsonConvert.SerializeObject(metadata)));
                    if (metadata.ContainsKey("name"))
                    {
                        var name = metadata["name"];
                        content.Add(new KeyValuePair<string, string>("name", name));
                    }
                    if (metadata.ContainsKey("surname"))
                    {
                        var surname = metadata["surname"];
                        content.Add(new KeyValuePair<string, string>("surname", surname));
                    }
                }
                var formContent = new FormUrlEncodedContent(content);

                HttpResponseMessage response = await client.PostAsync(url, formContent);
				var result = await response.Content.ReadAsStringAsync();
				if (response.IsSuccessStatusCode)
					return true;

				if (response.StatusCode == HttpStatusCode.Forbidden)
					return false;

				if (response.StatusCode == HttpStatusCode.Conflict)
				{
					throw new Exception(LocalizedStrings.GetValue(result));
				}

				throw new Exception($"HTTP Error {response.StatusCode}");
			}
		}

		/// <summary>
		/// If a user is already logged in and forceNewSession is false, returns success with no
		/// profile and makes no network call.
		/// </summary>
		public virtual async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
		{
			// check if user already logged in
			if (!forceNewSession && IsLoggedIn())
			{
				return new LoginResult(LoginResultState.Successful, null);
			}

			var url = System.IO.Path.Combine(BaseUrl, "login/");

			var loginOK = false;

			UserProfile userProfile = null;
			try
			{
				// Redirects are turned off so that a 303 See Other response reaches the code below
				// and can be reported as a Redirect result.
				var handler = new HttpClientHandler()
				{
					AllowAutoRedirect = false // important
				};
				using (var client = new HttpClient(handler))
				{
					var formContent = new FormUrlEncodedContent(new[]
					{
						new KeyValuePair<string, string>("username", userName),
						new KeyValuePair<string, string>("password", password),
						new KeyValuePair<string, string>("platform", ShelfCmsBackend.Current.apiPlatformCode),
						new KeyValuePair<string, string>("device_id", ShelfCmsBackend.Current.apiDeviceId),
					});

					HttpResponseMessage response = await client.PostAsync(url, formContent);
					var result = await response.Content.ReadAsStringAsync();
					// A 403 returns right away without calling Logout, so any existing UserId and
					// SessionToken stay as they were.
					if (response.StatusCode == HttpStatusCode.Forbidden)
						return new LoginResult(LoginResultState.FailedWrongCredentials, null); // username, password not ok

					// A 303 whose body has status REDIRECT returns its url. Any other 303 falls
					// through to the success check, fails it, and ends as Failed.
					if (response.StatusCode == HttpStatusCode.SeeOther)
					{
						try
						{
							var obj = JObject.Parse(result);
							if (obj["status"].Value<string>() == "REDIRECT")
							{
								return new LoginResult(LoginResultState.Redirect, null, obj["url"].Value<string>());
							}
						}
						catch (Exception)
						{
						}
					}

					if (!response.IsSuccessStatusCode)
						throw new Exception($"HTTP Error {response.StatusCode}");

					var json = JObject.Parse(result);
					// Any status other than OK leaves loginOK false, which leads to Logout and a
					// Failed result.
					if (json["status"].Value<string>() == "OK") // username, password OK, try to parse result
					{
						var jsonAuth = json["result"].ToObject<Dictionary<string, string>>();
						this.UserId = jsonAuth["userid"];
						this.SessionToken = jsonAuth["session_token"];

						// take mail from user name (if it contains a ':' then use part after)
						var mail = userName.IndexOf(":") >= 0 ? userName.Substring(userName.IndexOf(":")+1) : userName;
						if (mail.IndexOf("@") < 0) mail = ""; // not a valid mail, clear it

						// Tag falls back to an empty string and DisplayName to the derived email
						// when the backend leaves them out.
						userProfile = new UserProfile()
						{
							UserId = this.UserId,
							Tag = jsonAuth.ContainsKey("tag") ? jsonAuth["tag"] : "",
							Email = mail,
							DisplayName = jsonAuth.ContainsKey("displayName") ? jsonAuth["displayName"] : mail,
						};

						try
						{
							// Metadata is parsed from the JSON string under metadata when present;
							// otherwise the whole auth dictionary is used. A parse failure leaves
							// Metadata unset but does not fail the login.
							userProfile.Metadata = (jsonAuth.ContainsKey("metadata") && jsonAuth["metadata"] != null) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonAuth["metadata"]) : jsonAuth;
						}
						catch (Exception)
						{
						}

                        // set session token in cms backend to be able to sync user database
                        ShelfCmsBackend.Current.SetCurrentSession(userName, SessionToken, 0);
						loginOK = true;
					}
				}
			}
			catch (Exception e)
			{
				loginOK = false;
			}

			// Every failure path after the request, including exceptions, clears local and CMS
			// session state before returning Failed.
			if (! loginOK)
			{
				Logout();
				return new LoginResult(LoginResultState.Failed, null);
			}

			return new LoginResult(LoginResultState.Successful, userProfile);
		}

		public virtual void Logout()
		{
			UserId = null;
			SessionToken = null;

            // clear session token in cmsbackend
            ShelfCmsBackend.Current.Logout();
        }

		/// <summary>
		/// Logged-in state depends only on UserId; SessionToken is not checked.
		/// </summary>
		public virtual bool IsLoggedIn()
		{
			return !string.IsNullOrEmpty(UserId);
		}

        /// <summary>
        /// When offline, it only shows an alert. Otherwise the user confirms or edits the email in
        /// a prompt, and cancelling or leaving it empty ends the procedure with no message. The
        /// reset request is posted while a loading indicator shows. The result is shown as an
        /// alert: success, 403 as an unknown user, and any other status or exception as an
        /// unexpected error.
        /// </summary>
        public virtual async Task StartForgotPasswordProcedure(string email = null)
        {
            if (!DeviceManager.InternetAvailable)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return;
            }

            var promptResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
            {
                Title = LocalizedStrings.LoginWinForgotPasswordLabel,
                Message = LocalizedStrings.LoginWinEmailPlaceholder,
                Text = email,
                OkText = LocalizedStrings.OK,
                CancelText = LocalizedStrings.Cancel,
                InputType = InputType.Email
            });
            // if we click cancel or do not enter mail: do nothing
            if (!promptResult.Ok)
                return;
            string mail = promptResult.Text;
            if (string.IsNullOrEmpty(mail))
                return;

            // FORGOT PASSWORD GATE CALL
            var url = System.IO.Path.Combine(BaseUrl, "reset-password/");
            try
            {
                using (UIManager.Current.Loading())
                {
                    using (var client = GetHttpClient())
                    {
                        var formContent = new FormUrlEncodedContent(new[]
                        {
                                new KeyValuePair<string, string>("username", mail),
                                new KeyValuePair<string, string>("language", App.CurrentLocalization)
                            });

                        HttpResponseMessage response = await client.PostAsync(url, formContent);
                        var result = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.ForgotPasswordSuccessfulMessage);
                        }
                        else if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.ForgotPasswordUnknownUserMessage);
                        }
                        else
                        {
                            UIManager.Current.DisplayAlert(LocalizedStrings.AnUnexpectedErrorOccurred, $"HTTP Error {response.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception c)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.AnUnexpectedErrorOccurred);
            }
        }

        /// <summary>
        /// Change user's password
        /// </summary>
        /// <param name="oldPassword"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public virtual Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
        {
            // Handled entirely by ShelfCmsBackend; nothing is added here.
            return ShelfCmsBackend.Current.EditPassword(userName, oldPassword, newPassword);
        }

		#endregion

		#region Authorizations

		/// <summary>
		/// Returns an empty list when not logged in, or when the request or parsing fails, because
		/// auths is only replaced after a successful parse.
		/// </summary>
		public virtual async Task<List<ProductAuth>> GetAuthorizations()
		{
			List<ProductAuth> auths = new List<ProductAuth>();

			if (!IsLoggedIn())
				return auths;

			// ResetAndExpire mode uses the verbose endpoint, which returns product objects. The
			// other mode returns plain SKU strings, which are parsed further down.
			var url = App.Config.Shelf.Auth.LockedItems.Mode == ShelfAuthLockedItemsMode.ResetAndExpire
				? System.IO.Path.Combine(BaseUrl, "authorizations/verbose/")
				: System.IO.Path.Combine(BaseUrl, "authorizations/");

			try
			{
				using (var client = GetHttpClient())
				{
					var args = HttpUtility.ParseQueryString(string.Empty);
					args.Add("token", SessionToken);
					args.Add("username", LoginManager.CurrentUser);
					args.Add("userid", UserId);
					HttpResponseMessage response = await client.GetAsync($"{url}?{args}");
					var result = await response.Content.ReadAsStringAsync();
					if (!response.IsSuccessStatusCode)
						throw new Exception($"getAuthorizations HTTP Error {response.StatusCode}");

					if (App.Config.Shelf.Auth.LockedItems.Mode == ShelfAuthLockedItemsMode.ResetAndExpire)
					{
						var json =JObject.Parse(result);

						// The verbose response may nest products under result.products or put them
						// at the top level; both forms are accepted.
						if (json.ContainsKey("result")) // new CMS/SSO format
						{
							auths = (json["result"]["products"]).ToObject<List<ProductAuth>>();
						}
						else // old format
						{
							auths = (json["products"]).ToObject<List<ProductAuth>>();
						}
					}
					else
					{
						// In simple mode the response is a bare array of SKUs, each turned into an
						// auth with no expiration.
						var json = JsonConvert.DeserializeObject<List<string>>(result);
						auths = json.Select(sku => new ProductAuth(sku)).ToList();
					}
				}
			}
			catch (Exception e)
			{
			}

			return auths;
		}

		/// <summary>
		/// Requires LoginManager.CurrentUser rather than IsLoggedIn, and sends the session token as
		/// a bearer header. Returns null on a non-success status, a missing otp key or any
		/// exception.
		/// </summary>
		public virtual async Task<string> GetOtp()
		{
			try
			{
				if (string.IsNullOrEmpty(LoginManager.CurrentUser))
					return null;

				var url = System.IO.Path.Combine(BaseUrl, "otp/");
				using (var client = GetHttpClient())
				{
					NameValueCollection args = HttpUtility.ParseQueryString(string.Empty);
					args.Add("username", LoginManager.CurrentUser);
					args.Add("userid", this.UserId);
					client.DefaultRequestHeaders.Add("Authorization", "Bearer " + this.SessionToken);
					var response = await client.GetAsync($"{url}?{args}");
					var result = await response.Content.ReadAsStringAsync();
					if (response.IsSuccessStatusCode)
					{
						var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
						return json["otp"];
					}
					return null;
				}
			}
			catch (Exception e)
			{
				return null;
			}
		}

		/// <summary>
		/// Shows the login page when no user is set, and returns if there is still none. It then
		/// fetches an OTP together with the frontend URL and shows an error alert if either is
		/// missing. Otherwise it opens frontendUrl/land/otp in a modal browser, with username, otp
		/// and the target path as query parameters.
		/// </summary>
		public async Task RedirectToShelfWeb(string path)
		{
            // if not logged in, display login page and retry
            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                await LoginManager.Current.DisplayLoginPageAsync();
		
			// still not logged in
            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                return;

            string otp = null;
			string frontendUrl = null;
			try
			{
				if (string.IsNullOrEmpty(LoginManager.CurrentUser))
					return;

				var url = System.IO.Path.Combine(BaseUrl, "otp/");
				using (var client = GetHttpClient())
				{
                    NameValueCollection args = HttpUtility.ParseQueryString(string.Empty);
                    args.Add("username", LoginManager.CurrentUser);
					args.Add("userid", this.UserId);
					client.DefaultRequestHeaders.Add("Authorization", "Bearer " + this.SessionToken);
					var response = await client.GetAsync($"{url}?{args}");
					var result = await response.Content.ReadAsStringAsync();
					if (response.IsSuccessStatusCode)
					{
						var json = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
						otp = json["otp"];
						frontendUrl = json["frontend_url"];
					}
				}
			}
			catch (Exception e)
			{
			}

			if (string.IsNullOrEmpty(otp) || string.IsNullOrEmpty(frontendUrl)) {
                UIManager.Current.DisplayAlert(LocalizedStrings.Error, "An unexpected error occurred, please check your Internet connection and try again.");
                return;
            }

            NameValueCollection pars = HttpUtility.ParseQueryString(string.Empty);
            pars.Add("username", LoginManager.CurrentUser);
			pars.Add("otp", otp);
			pars.Add("redirect", path);

			await UIManager.Current.PushModalWebBrowser(System.IO.Path.Combine(frontendUrl, "land/otp") + $"?{pars}");
        }

		/// <summary>
		/// Sends DELETE to user/ with username and token, plus userid when the current profile has
		/// one. Success needs both a 2xx status and status OK. When result is redirect, the url
		/// from the response is returned with true. Any failure returns (false, null).
		/// </summary>
		public virtual async Task<(bool Success, string Url)> DeleteAccount()
		{
			if (!IsLoggedIn())
				return (false, null);

			try
			{
				using (var client = GetHttpClient())
				{
					var args = HttpUtility.ParseQueryString(string.Empty);
					args.Add("username", LoginManager.CurrentUser);
					if (!string.IsNullOrEmpty(LoginManager.CurrentUserProfile?.UserId))
					{
						args.Add("userid", LoginManager.CurrentUserProfile?.UserId);
					}
					args.Add("token", SessionToken);

					var response = await client.DeleteAsync($"{System.IO.Path.Combine(BaseUrl, "user/")}?{args}");
					var result = await response.Content.ReadAsStringAsync();
					if (!response.IsSuccessStatusCode)
						throw new Exception($"deleteUser HTTP Error {response.StatusCode}");

					var json = JObject.Parse(result);
					if (json["status"].Value<string>() != "OK")
						throw new Exception($"deleteUser Error");

					if (json["result"].Value<string>() == "redirect")
					{
						return (true, json["url"].Value<string>());
					}
					return (true, null);
				}
			}
			catch (Exception e)
			{
			}

			return (false, null);
		}

		#endregion
	}
}
