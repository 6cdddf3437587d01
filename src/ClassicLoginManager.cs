/*
 * Implements username-and-password login on top of a pluggable backend, keeping LoginManager's
 * current user and profile in step with credentials persisted through LoginManager's login-info
 * store. Login and LoginCurrentUser call the backend and, on success, save user, password and an
 * optional JSON profile under three fixed keys, which RestoreSavedLogin reads back. Logout clears
 * state, stored credentials and restorable catalog items and broadcasts LoginStatusChanged. It is
 * also reached after wrong credentials, a failed re-login and account deletion. The Display
 * methods wrap these operations in alerts, popups and confirmations.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Acr.UserDialogs;
using Newtonsoft.Json;

namespace ValroVan
{
    public class ClassicLoginManager : ILoginManager,
                                       IClassicLoginManager
    {
        /// <summary>
        /// While this is null, each server operation returns a neutral result (false, an empty
        /// list, a Failed result, or nothing).
        /// </summary>
        public IClassicLoginProvider Backend { get; set; }

        // ILoginManager

        public virtual bool HasUserProfilePage => LoginManager.CurrentUser?.IndexOf(":") == -1;

        public virtual bool QueriesAuthorizationsFromRemoteCatalog
        {
            get
            {
                // True only for a ShelfBackend instance; any other provider, or none, gives false.
                return (Backend != null && Backend is ShelfBackend);
            }
        }

        public virtual bool IsLoggedIn()
        {
            if (Backend == null)
                return false;
            return Backend.IsLoggedIn();
        }

        public virtual Task<bool> ValidateSignupData(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
        {
            // Always succeeds; no local checks are made here.
            return Task.FromResult<bool>(true);
        }

        public virtual async Task<bool> Signup(string userName, string password, bool privacyOptional, Dictionary<string, string> metadata = null)
        {
            if (Backend == null)
                return false;
            var signupResult = await Backend.Signup(userName, password, privacyOptional, metadata);
            // The custom sign-up action runs only after a successful backend sign-up. It receives
            // user name, password, privacy flag and metadata as one tuple.
            if (signupResult)
                App.CustomActions.UserSignedUp?.Execute((userName, password, privacyOptional, metadata));
            return signupResult;
        }

        public virtual async Task<List<ProductAuth>> GetAuthorizations()
        {
            if (Backend == null)
                return new List<ProductAuth>();
            return await Backend.GetAuthorizations();
        }

        public virtual async Task RestoreSavedLogin(bool forceNewSession = false)
        {
            if (Backend == null)
                return;
            
            // The saved user and profile are put into LoginManager before the backend is
            // contacted, with a profile holding only the user name as display name when none is
            // stored or it cannot be read. Login clears them through Logout only on wrong
            // credentials, so other failures leave the saved user in place.
            var loginInfo = await GetLoginInfo();
            var savedUser = loginInfo.user;
            if (!string.IsNullOrEmpty(savedUser))
            {
                LoginManager.CurrentUser = savedUser;
                LoginManager.CurrentUserProfile = loginInfo.profile ?? new UserProfile() { DisplayName = savedUser };
                await Login(loginInfo.user, loginInfo.password, forceNewSession);
            }
        }

        public virtual async Task<bool> DisplayLoginPageAsync()
        {
            if (!DeviceManager.InternetAvailable)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return false;
            }
            
            var loginPage = new ShelfLoginPage();
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(loginPage);
            // Waits for the popup's completion source; once it has been awaited, reading Result on
            // the next line does not block.
            await loginPage.LoginCompletionSource.Task;
            var loginResult = loginPage.LoginCompletionSource.Task.Result;
            if (loginResult)
            {
                // Only successful logins are tracked. The user tag is added when the profile has a
                // non-empty one.
                var properties = new Dictionary<string, string>() { { "user", LoginManager.CurrentUser } };
                if (!string.IsNullOrEmpty(LoginManager.CurrentUserProfile?.Tag))
                    properties.Add("usertag", LoginManager.CurrentUserProfile?.Tag);
                Analytics.Current.TrackEvent("login", properties);
            }
            return loginResult;
        }

        public virtual async Task<bool> DisplayLogoutPageAsync()
        {
            // Without a remote catalog, no dialog is shown and false is returned.
            if (CatalogManager.RemoteCatalog == null)
                return false;
            
            var answer = await UIManager.Current.ConfirmAsync(LocalizedStrings.AreYouSureToSignOut,
                                                              null,
                                                              LocalizedStrings.Logout,
                                                              LocalizedStrings.Cancel);
            if (answer)
            {
                await Logout();
                // Returns true only when the user confirmed and login is not mandatory. In
                // mandatory mode the navigation stack is popped and the login page shown again,
                // and false is returned.
                if (LoginManager.Mandatory)
                {
                    await UIManager.Current.PopToRootPage();
                    await LoginManager.Current.DisplayLoginPageAsync();
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        public virtual async Task DisplayUserProfilePageAsync()
        {
            if (App.CustomActions.DisplayUserProfilePage != null)
            {
                App.CustomActions.DisplayUserProfilePage.Execute(this);
                return;
            }
            // A null destructive-button title leaves the delete option out when sign-up is
            // disabled.
            var deleteMyAccountTitle = App.Config.Shelf.Auth.Signup.Enabled ? LocalizedStrings.DeleteMyAccount : null;
            var optionSelected = await UIManager.Current.DisplayActionSheetAsync(
                                                             LoginManager.CurrentUser,
                                                             LocalizedStrings.Cancel,
                                                             deleteMyAccountTitle,
                                                             LocalizedStrings.EditPassword,
                                                             LocalizedStrings.Logout);

            // Options are matched by their localized text; a null selection returns without
            // action.
            if (optionSelected == null) { return; }
            else if (optionSelected.Equals(LocalizedStrings.EditPassword))
            {
                await EditUserPassword();
            }
            else if (optionSelected.Equals(LocalizedStrings.Logout))
            {
                await DisplayLogoutPageAsync();
            }
            else if (optionSelected.Equals(LocalizedStrings.DeleteMyAccount))
            {
                await DeleteAccount();
            }
        }

        public virtual async Task EditUserPassword()
        {
            // A current user and connectivity are both required before any prompt is shown.
            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                return;
            
            if (!DeviceManager.InternetAvailable)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return;
            }

            var oldPasswordResult = await UserDialogs.Instance.PromptAsync(LocalizedStrings.EnterOldPassword, LocalizedStrings.EditPassword, LocalizedStrings.OK, LocalizedStrings.Cancel, "", InputType.Password);
            // Cancelling either prompt ends the method without contacting the backend.
            if (!oldPasswordResult.Ok)
                return;
            var newPasswordResult = await UserDialogs.Instance.PromptAsync(LocalizedStrings.EnterNewPassword, LocalizedStrings.EditPassword, LocalizedStrings.OK, LocalizedStrings.Cancel, "", InputType.Password);
            if (!newPasswordResult.Ok)
                return;
            var isPasswordChanged = false;
            using (UIManager.Current.Loading(LocalizedStrings.EditPassword))
            {
                // The loading indicator covers only the backend call and is disposed before any
                // alert appears.
                isPasswordChanged = await (LoginManager.Current as ClassicLoginManager)?.EditPassword(LoginManager.CurrentUser, oldPasswordResult.Text, newPasswordResult.Text);
            }
            if (isPasswordChanged)
            {
                await SetLoginInfo(LoginManager.CurrentUser, newPasswordResult.Text, null);
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PasswordChangedSuccessfully, null, LocalizedStrings.OK);
            }
            else
            {
                var retry = await UIManager.Current.ConfirmAsync(LocalizedStrings.Error,
                                                                 LocalizedStrings.EditPasswordError,
                                                                 LocalizedStrings.Retry,
                                                                 LocalizedStrings.Cancel);
                
                // A retry calls this method again from the start, so both passwords are asked for
                // anew and the checks repeat.
                if (retry) await EditUserPassword();
            }
        }

        public virtual async Task<LoginResult> Login(string userName, string password, bool forceNewSession = false)
        {
            if (Backend == null)
                return new LoginResult(LoginResultState.Failed);

            // On success the user name becomes the current user and the credentials are saved. The
            // profile replaces the current one only when the backend returned one, otherwise the
            // previous profile stays. Wrong credentials log out fully, and any other failure state
            // changes nothing and is just returned.
            var loginResult = await Backend.Login(userName, password, forceNewSession);
            if (loginResult.State == LoginResultState.Successful)
            {
                LoginManager.CurrentUser = userName;
                if (loginResult.Profile != null)
                    LoginManager.CurrentUserProfile = loginResult.Profile;
                await SetLoginInfo(userName, password, loginResult.Profile);
            }
            else if (loginResult.State == LoginResultState.FailedWrongCredentials)
            {
                await Logout();
            }

            return loginResult;
        }


        public virtual async Task<bool> LoginCurrentUser()
        {
            if (Backend == null)
                return false;

            if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                return false;

            // Credentials come from storage, not from CurrentUser, which only has to be non-empty.
            // Any unsuccessful result, including nothing stored, ends in Logout. On success the
            // stored profile is refreshed, but LoginManager.CurrentUserProfile is left as it was.
            var storedLoginInfo = await GetLoginInfo();
            if (!string.IsNullOrEmpty(storedLoginInfo.user))
            {
                var loginResult = await Backend.Login(storedLoginInfo.user, storedLoginInfo.password, false);
                if (loginResult.State == LoginResultState.Successful)
                {
                    await SetLoginInfo(storedLoginInfo.user, storedLoginInfo.password, loginResult.Profile);
                    return true;
                }
            }
            await Logout();
            return false;
        }

        public virtual async Task Logout()
        {
            // Local state is cleared first, then stored credentials, then the backend session. The
            // restorables list is rebuilt after that, and LoginStatusChanged goes out last, with
            // the remote catalog as message object, so listeners see the logged-out state.
            LoginManager.CurrentUser = null;
            LoginManager.CurrentUserProfile = null;
            CatalogManager.RemoteCatalog?.ClearRestorableItems();
            await RemoveLoginInfo();
            Backend?.Logout();
            await CatalogManager.UpdateRestorablesList();
            Notifications.SendMessage(Notifications.Message.LoginStatusChanged, CatalogManager.RemoteCatalog, Notifications.MessageParameters.Empty);
        }

        public virtual async Task StartForgotPasswordProcedure(string email = null)
        {
            if (Backend == null)
                return;
            await Backend.StartForgotPasswordProcedure(email);
        }

        public virtual async Task<bool> EditPassword(string userName, string oldPassword, string newPassword)
        {
            if (Backend == null)
                return false;

            var result = await Backend.EditPassword(userName, oldPassword, newPassword);
            if (result)
            {
                await SetLoginInfo(userName, newPassword, null);
            }
            return result;
        }

        public virtual async Task DeleteAccount()
        {
            var confirm = await UIManager.Current.ConfirmAsync(
                                                  LocalizedStrings.DeleteMyAccountConfirmation,
                                                  LocalizedStrings.DeleteMyAccountExplanation,
                                                  LocalizedStrings.DeleteMyAccount,
                                                  LocalizedStrings.Cancel);
            // Declining ends here, before any backend call.
            if (!confirm)
                return;
            
            (bool result, string redirectURL) deletionResult;
            using (UIManager.Current.Loading(LocalizedStrings.DeleteMyAccount))
            {
                deletionResult = await Backend.DeleteAccount();
            }
            // On failure the user stays logged in and only an error alert is shown.
            if (!deletionResult.result)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.AnUnexpectedErrorOccurred);
                return;
            }
            await Logout();
            if (LoginManager.Mandatory)
            {
                await UIManager.Current.PopToRootPage();
#pragma warning disable CS4014
                // Not awaited, so the method goes on to schedule the result message while the
                // login page is open.
                LoginManager.Current.DisplayLoginPageAsync();
#pragma warning restore CS4014
            }
            // The callback returns false, so it runs once after 1.5 seconds. On the main thread it
            // shows either a plain success alert or, when the backend gave a redirect address, an
            // alert followed by opening that address in the browser.
            Xamarin.Forms.Device.StartTimer(
                                         TimeSpan.FromSeconds(1.5),
                                         () =>
                                         {
                                             Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                                             {
                                                                 if (string.IsNullOrEmpty(deletionResult.redirectURL))
                                                                     UIManager.Current.DisplayAlert(LocalizedStrings.DeleteMyAccountSuccessful);
                                                                 else
                                                                 {
                                                                     await UIManager.Current.DisplayAlertAsync(LocalizedStrings.DeleteMyAccountContinueToWebsite, null, LocalizedStrings.Continue);
                                                                     await UIManager.Current.LaunchBrowser(deletionResult.redirectURL);
                                                                 }
                                                             });
                                             return false;
                                         });
        }

        protected virtual async Task SetLoginInfo(string user, string password, UserProfile profile)
        {
            // User and password are always written, the profile only when non-null. Calls passing
            // null, as the password changes do, keep the previously stored profile.
            await LoginManager.SetLoginInfo(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(Keys.ShelfUser, user),
                                                    new KeyValuePair<string, string>(Keys.ShelfPassword, password)});
            if (profile != null)
                await LoginManager.SetLoginInfo(new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(Keys.ShelfProfile, JsonConvert.SerializeObject(profile))});
        }

        protected virtual async Task<(string user, string password, UserProfile profile)> GetLoginInfo()
        {
            var loginInfo = await LoginManager.GetLoginInfo(new string[] { Keys.ShelfUser, Keys.ShelfPassword, Keys.ShelfProfile });
            UserProfile profile = null;
            // A stored profile that is not valid JSON for UserProfile is ignored, and null is
            // returned in its place.
            if (!string.IsNullOrEmpty(loginInfo[Keys.ShelfProfile]))
            {
                try { profile = JsonConvert.DeserializeObject<UserProfile>(loginInfo[Keys.ShelfProfile]); }
                catch (Exception) { }
            }
            return (loginInfo[Keys.ShelfUser], loginInfo[Keys.ShelfPassword], profile);
        }

        protected async Task RemoveLoginInfo()
        {
            // Removes all three keys that SetLoginInfo writes.
            await LoginManager.RemoveLoginInfo(new[] { Keys.ShelfUser, Keys.ShelfPassword, Keys.ShelfProfile });
        }

        /// <summary>
        /// Storage key names shared by SetLoginInfo, GetLoginInfo and RemoveLoginInfo; renaming
        /// them leaves values saved under the old names unread.
        /// </summary>
        private static class Keys
        {
            public static string ShelfUser => "shelf_user";
            public static string ShelfPassword => "shelf_password";
            public static string ShelfProfile => "shelf_profile";
        }
    }
}
