/*
 * Holds process-wide login settings and the current user, and keeps login key-value data in
 * PreferencesManager's secure strings. LoginResult pairs a login outcome state with an optional
 * profile and redirect URL. The store, read and remove methods all use the same secure-string
 * calls and await one key at a time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public struct LoginResult
    {
        public readonly LoginResultState State;
        public readonly UserProfile Profile;
        public readonly string RedirectUrl;

        /// <summary>
        /// Profile and redirect URL default to null, so a result can carry only a state.
        /// </summary>
        public LoginResult(LoginResultState state, UserProfile profile = null, string redirectUrl = null)
        {
            this.State = state;
            this.Profile = profile;
            this.RedirectUrl = redirectUrl;
        }
    }

    public static class LoginManager
    {
        public static ILoginManager Current { get; set; }
        public static bool Mandatory { get; set; }

        public static bool StrictMode { get; set; }

        /// <summary>
        /// Setting Current to null turns login off.
        /// </summary>
        public static bool Enabled => LoginManager.Current != null;

        public static string CurrentUser { get; set; }
        public static UserProfile CurrentUserProfile { get; set; }

        public static class LoginRequired
        {
            public static bool GetLockedItems { get; set; }
            public static bool InAppPurchases { get; set; }
            public static bool Subscriptions { get; set; }
        }

        public static async Task SetLoginInfo(List<KeyValuePair<string, string>> keyValuePairs)
        {
            // A failed write stops the loop, leaving later pairs unwritten.
            foreach (var keyValuePair in keyValuePairs)
                await PreferencesManager.SetSecureString(keyValuePair.Key, keyValuePair.Value);
        }

        public static async Task<Dictionary<string, string>> GetLoginInfo(params string[] keys)
        {
            var dict = new Dictionary<string, string>();

            foreach (var key in keys)
                dict.Add(key, await PreferencesManager.GetSecureString(key));

            return dict;
        }

        public static async Task RemoveLoginInfo(params string[] keys)
        {
            foreach (var key in keys)
                await PreferencesManager.SetSecureString(key, null);
        }
    }
}
