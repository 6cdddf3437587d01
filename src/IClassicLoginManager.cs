/*
 * Contract for user-name and password login and signup, and for starting a forgotten-password
 * procedure with an optional email.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public interface IClassicLoginManager
    {
        Task<LoginResult> Login(string userName, string password, bool forceNewSession = false);
        Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null);
        /// <summary>
        /// Takes the same arguments as Signup, so signup data can be checked without creating an
        /// account.
        /// </summary>
        Task<bool> ValidateSignupData(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null);
        Task StartForgotPasswordProcedure(string email = null);
    }
}
