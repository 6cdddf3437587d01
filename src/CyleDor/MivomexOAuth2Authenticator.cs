using System;
using Xamarin.Auth;

namespace ValroVan.CyleDor {
	/// <summary>
	/// The school portal's OAuth2 sign-in: its authorize and token addresses, and the reader site
	/// (MivomexLoginManager.OAuthRedirctUrl) as redirect, for the client id and secret given.
	/// </summary>
	public class MivomexOAuth2Authenticator : OAuth2Authenticator {
		public MivomexOAuth2Authenticator(string clientId, string clientSecret)
			: base(clientId, clientSecret, null, new Uri("https://auth.a.schoolportal.example/oauth/authorize"), new Uri("https://ereaders.publisher.example/login-mobile"), new Uri("https://auth.a.schoolportal.example/oauth/access_token")) {
		}
	}
}
