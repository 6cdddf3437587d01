// Stand-in for Xamarin.Auth: no sign-in service here; the login page shows its address and the sign-in ends unauthenticated.
using System;
using System.Collections.Generic;
using StandIn;

namespace Xamarin.Auth
{
    public class Account
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        public bool IsAuthenticated => Account != null;

        public Account Account { get; }
    }

    public class OAuth2Authenticator
    {
        public OAuth2Authenticator(string clientId, string clientSecret, string scope, Uri authorizeUrl, Uri redirectUrl, Uri accessTokenUrl)
        {
            AuthorizeUrl = authorizeUrl;
        }

        public Uri AuthorizeUrl { get; }

        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        internal void OnCancelled()
        {
            Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
        }
    }
}

namespace Xamarin.Auth.Presenters
{
    public class OAuthLoginPresenter
    {
        /// <summary>Shows the sign-in page; nobody signs in here, so it ends as cancelled.</summary>
        public void Login(OAuth2Authenticator authenticator)
        {
            Host.Print("[web] " + authenticator.AuthorizeUrl);
            authenticator.OnCancelled();
        }
    }
}
