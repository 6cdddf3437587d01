using Acr.UserDialogs;
using ValroVan;
using Sockets.Plugin;
using Sockets.Plugin.Abstractions;
using Syncfusion.Licensing;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
	#region Backends

	/// <summary>
	/// Default implementation of the Publisher backend,
	/// providing the default <see cref="IClassicLoginProvider"/> implementation.
	/// </summary>
	public class PublisherAuthBackend : IClassicLoginProvider
	{
		protected string UserId { get; set; }
		protected string SessionToken { get; set; }

		/// <summary>
		/// Implementing class should return the URL for a developed service
		/// to handle all auth-related actions
		/// </summary>
		/// <value>The endpoint.</value>
		protected string Endpoint { get; set; }

		/// <summary>
		/// Point to URL where user request the password reset
		/// </summary>
		/// <value>URL for user to request password reset.</value>
		protected string ResetPasswordUri { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ValroVan.PublisherAuthBackend"/> class.
		/// </summary>
		public PublisherAuthBackend()
		{
			Endpoint = App.Config.Shelf.Auth.Backend.Url;
			ResetPasswordUri = App.Config.Shelf.Auth.Backend.PasswordResetUrl;
		}

		/// <summary>
		/// Registration / Account creation
		/// </summary>
		/// <returns>The signup.</returns>
		/// <param name="userName">User name.</param>
		/// <param name="password">Password.</param>
		/// <param name="privacyOptional">Allow the user to opt out from the default data sharing option.</param>
		/// <param name="metadata">Metadata for this user, such as registration questionnaire results etc.</param>
		public virtual async Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
		{
			// This backend offers no registration and always reports failure.
			return false;
		}

		/// <summary>
		/// Initiate a new session with username and password.
		/// </summary>
		/// <param name="forceNewSession">Cancel any current sessions and generate a new one for this user</param>
		/// <returns><c>true</c>, if in was successful, <c>false</c> otherwise.</returns>
		public virtual async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
		{
			// Unless forceNewSession is set, an existing session short-circuits without contacting
			// the server. The result then carries no user profile.
			if (!forceNewSession && IsLoggedIn())
			{
				return new LoginResult(LoginResultState.Successful);
			}

			// Path.Combine inserts a "/" between Endpoint and "login" only when Endpoint lacks a
			// trailing separator.
			var path = System.IO.Path.Combine(Endpoint, "login");

			var loginOK = false;
			UserProfile userProfile = null;

			try
			{
				HttpClientHandler clientHandler = new HttpClientHandler();
				clientHandler.AllowAutoRedirect = false;

				using (var client = new System.Net.Http.HttpClient(clientHandler))
				{
					var postContent = new System.Net.Http.FormUrlEncodedContent(new[]
					{
						new KeyValuePair<string, string>("username", userName),
						new KeyValuePair<string, string>("password", password),
						new KeyValuePair<string, string>("app_name", App.Config.Shelf.Id),
						new KeyValuePair<string, string>("app_version", "1"),
						new KeyValuePair<string, string>("device_id", DeviceManager.DeviceId),
						new KeyValuePair<string, string>("plarform", Device.RuntimePlatform == "iOS" ? "ios" : (Device.RuntimePlatform == "Android" ? "android" : (Device.RuntimePlatform == "macOS" ? "mac" : (Device.RuntimePlatform == "UWP" ? "win" : "unknown")))),
					});

					var response = await client.PostAsync(path, postContent);

					// Auto-redirect is disabled on the handler so each 301/302 is followed by hand
					// and the same form body is posted again to the Location target. There is no
					// hop limit, so a redirect loop never ends here. A redirect without a Location
					// header throws and ends as a Failed result.
					while ((int)response.StatusCode == 301 || (int)response.StatusCode == 302)
					{
						var location = response.Headers.GetValues("Location").First();
						response = await client.PostAsync(location, postContent);
					}

					// A 403 is the only status reported as wrong credentials. Any other
					// non-success status throws and is caught below, so the caller sees a generic
					// failure.
					if ((int)response.StatusCode == 403)
					{
						return new LoginResult(LoginResultState.FailedWrongCredentials);
					}
					else if (!response.IsSuccessStatusCode)
					{
						throw new Exception($"HTTP Error {response.StatusCode}");
					}

					var jsonResponse = await response.Content.ReadAsStringAsync();
					// The reply must be a flat JSON object of string values. Nested objects or a
					// malformed body throw and count as a failed login. A "null" body deserializes
					// to null and fails the same way.
					var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonResponse);

					// A success status without a "userId" key leaves loginOK false, so the session
					// is cleared and Failed is returned.
					if (obj.ContainsKey("userId"))
					{
						this.UserId = obj["userId"];
						// The session token is set to the same value as the user id.
						this.SessionToken = obj["userId"];

						userProfile = new UserProfile()
						{
							UserId = this.UserId,
							DisplayName = userName,
							Email = userName,
						};

						loginOK = true;
					}
				}
			}
			catch (Exception)
			{
				loginOK = false;
			}

			if (!loginOK)
			{
				// Any failure, including a network exception, clears UserId and SessionToken. A
				// previously valid session is lost when forceNewSession was set.
				Logout();
				return new LoginResult(LoginResultState.Failed);
			}

			return new LoginResult(LoginResultState.Successful, userProfile);
		}

		/// <summary>
		/// Ends the currently running session.
		/// </summary>
		public virtual void Logout()
		{
			UserId = null;
			SessionToken = null;
		}

		/// <summary>
		/// Determines whether this instance is logged in.
		/// </summary>
		/// <returns><c>true</c> if this instance is logged in; otherwise, <c>false</c>.</returns>
		public virtual bool IsLoggedIn()
		{
			// Login state depends only on UserId. SessionToken is never checked.
			return !String.IsNullOrEmpty(this.UserId);
		}

		/// <summary>
		/// This operation will initiate the forgot password procedure on the server.
		/// </summary>
		/// <param name="email">Email.</param>
		public virtual Task StartForgotPasswordProcedure(string email = null)
		{
			// open the reset url from the config in a modal browser
			return UIManager.Current.PushModalWebBrowser(ResetPasswordUri, false);
		}

		/// <summary>
		/// Sets a new password for the currently logged in user.
		/// </summary>
		/// <param name="oldPassword">Old password, for sanity check in backend.</param>
		/// <param name="newPassword">New password.</param>
		public virtual async Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
		{
			// this backend does not allow editing passwords
			return false;
		}

		#region Authorizations

		/// <summary>
		/// Retrieves a list of <see cref="ProductAuth"/> objects representing all the
		/// acting users currently held authorizations to access content products through the active accounts.
		/// </summary>
		/// <returns>The authorizations.</returns>
		public virtual async Task<List<ProductAuth>> GetAuthorizations()
		{
			// No product authorizations are provided by this backend.
			return new List<ProductAuth>();
		}

		#endregion

		#region "Account Deletion" Compliance for Apple App Review

		/// <summary>
		/// Deletes the account.
		/// </summary>
		/// <returns>The account async.</returns>
		public virtual async Task<(bool Success, string Url)> DeleteAccount()
		{
			// Account deletion is not supported here. Failure is returned with no URL.
			return (false, null);
		}

		#endregion
	}

	/// <summary>
	/// Used in combination with <see cref="UserManager"/> to sub- and unsubscribe via a mailchimp
	/// mailing list
	/// </summary>
	public class MailchimpSubscriber
	{
		/// <summary>
		/// Format of email. Default: html
		/// </summary>
		/// <value>The type of the email.</value>
		public string EmailType { get; set; } = "html";

		public string ServerSubdomain { get; set; }
		public string ListId { get; set; }
		public string ApiKey { get; set; }

		public MailchimpSubscriber()
		{

		}

		/// <param name="emailAddress">New online subscriber's email address</param>
		public async Task<bool> Subscribe(string emailAddress)
		{
			// All three settings are required. Without any one of them, no request is made and the
			// subscription counts as failed.
			if (String.IsNullOrEmpty(this.ServerSubdomain) || String.IsNullOrEmpty(this.ListId) || String.IsNullOrEmpty(this.ApiKey))
			{
				return false;
			}

			using (var client = new System.Net.Http.HttpClient())
			{
				try
				{
					var uri = $"https://{this.ServerSubdomain}.api.mailchimp.com/3.0/lists/{this.ListId}/members?skip_merge_validation=false";

					var json = Newtonsoft.Json.JsonConvert.SerializeObject(
						new Dictionary<string, string>
						{
							{ "email_address", emailAddress },
							{ "email_type", this.EmailType },
							{ "status", "subscribed" }
						}
					);

					var content = new System.Net.Http.StringContent(json);
					content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

					// Mailchimp's basic auth ignores the user name, so only the API key after the
					// colon matters.
					client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes("anystring:" + this.ApiKey)));

					var result = await client.PostAsync(uri, content);
					var response = await result.Content.ReadAsStringAsync();
					// Any non-success status, such as an address already on the list, returns
					// false. The response body is read but not inspected.
					return result.IsSuccessStatusCode;
				}
				catch (Exception ex)
				{
					// Network and serialization errors are reported to analytics and treated as a
					// failed subscription rather than thrown.
					Analytics.Current.TrackError(ex);
					return false;
				}
			}
		}
	}

	#endregion
}
