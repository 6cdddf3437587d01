/*
 * Declares the possible outcomes of a login attempt and a login manager contract. The manager
 * shows login, profile and logout pages, restores a saved session, logs in the current user and
 * fetches product authorizations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public enum LoginResultState
    {
        Successful,
        Failed,
        FailedWrongCredentials,
        Redirect
    }

    public interface ILoginManager
    {
        Task<bool> DisplayLoginPageAsync();
        bool HasUserProfilePage { get; }
        Task DisplayUserProfilePageAsync();
        Task<bool> DisplayLogoutPageAsync();

        Task<List<ProductAuth>> GetAuthorizations();
        Task<bool> LoginCurrentUser();
        bool IsLoggedIn();
        Task RestoreSavedLogin(bool forceNewSession = false);

        bool QueriesAuthorizationsFromRemoteCatalog { get; }
    }
}
