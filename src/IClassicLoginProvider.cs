/*
 * Contract for a login provider covering signup, login, logout and session state, password changes
 * and resets, product authorizations, and account deletion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public interface IClassicLoginProvider
    {
        Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null);
        Task<LoginResult> Login(string userName, string password, bool forceNewSession = false);
        void Logout();
        bool IsLoggedIn();
        Task StartForgotPasswordProcedure(string email = null);
        /// <summary>
        /// Takes both the old and the new password along with the user name.
        /// </summary>
        Task<bool> EditPassword(string userName, string oldPassword, string newPassword);
        /// <summary>
        /// Returns the same ProductAuth list type as the coupons manager's GetAuthorizations.
        /// </summary>
        Task<List<ProductAuth>> GetAuthorizations();
        /// <summary>
        /// Url, when set, is the page where the deletion continues.
        /// </summary>
        Task<(bool Success, string Url)> DeleteAccount();
    }
}
