/*
 * Backs the account popup, which shows a logo, a loading state and the member profile, and turns
 * button commands into the card entry, logout and account deletion flows. The constructor loads
 * the themed logo, wires the four commands and starts Update, which fetches the profile through
 * the login manager. InsertCardNumber prompts for a card number and then a one-letter code,
 * repeating each prompt until the login manager's validators accept it or the user cancels. It
 * then sends both and refreshes login state and the profile. The view learns it should close
 * through the ClosingRequest event.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using ValroVan;
using ValroVan.Obderex;
using Xamarin.Forms;

namespace ValroVan.Obderex
{
    public class ObderexProfileViewModel : INotifyPropertyChanged
    {
        ThemeManager Theme => ThemeManager.DefaultTheme;

        /// <summary>
        /// Starts true so the view shows loading until the first Update finishes.
        /// </summary>
        bool isBusy = true;
        public bool IsBusy {
            get { return isBusy; }
            set {
                // Each setter returns early on an unchanged value, so bindings get no redundant
                // PropertyChanged notifications.
                if (isBusy == value)
                    return;
                isBusy = value;
                OnPropertyChanged();
            }
        }

        ImageSource logo;
        public ImageSource Logo {
            get { return logo; }
            set {
                if (Equals(logo, value))
                    return;
                logo = value;
                OnPropertyChanged();
            }
        }

        ObderexUserProfile userProfile;
        public ObderexUserProfile UserProfile
        {
            get { return userProfile; }
            set {
                if (Equals(userProfile, value))
                    return;
                userProfile = value;
                OnPropertyChanged();
            }
        }

        Command closeViewCommand;
        public Command CloseViewCommand {
            get { return closeViewCommand; }
            set {
                if (Equals(closeViewCommand, value))
                    return;
                closeViewCommand = value;
                OnPropertyChanged();
            }
        }

        Command insertCardNumberCommand;
        public Command InsertCardNumberCommand {
            get { return insertCardNumberCommand; }
            set {
                if (Equals(insertCardNumberCommand, value))
                    return;
                insertCardNumberCommand = value;
                OnPropertyChanged();
            }
        }

        Command logoutCommand;
        public Command LogoutCommand {
            get { return logoutCommand; }
            set {
                if (Equals(logoutCommand, value))
                    return;
                logoutCommand = value;
                OnPropertyChanged();
            }
        }

        Command deleteMyAccountCommand;
        public Command DeleteMyAccountCommand {
            get { return deleteMyAccountCommand; }
            set {
                if (Equals(deleteMyAccountCommand, value))
                    return;
                deleteMyAccountCommand = value;
                OnPropertyChanged();
            }
        }


        public ObderexProfileViewModel ()
        {
            Logo = FileManager.ReadLocalImage(Theme.GetPicture("obderex.logo.picture"));
            CloseViewCommand = new Command(CloseView);
            // Command takes an Action, so these lambdas start the async methods without awaiting
            // them.
            InsertCardNumberCommand = new Command(() => { InsertCardNumber(); });
            LogoutCommand = new Command(() => { Logout(); });
            DeleteMyAccountCommand = new Command(() => { DeleteMyAccount(); });

            // The constructor does not await this call, so UserProfile arrives later through
            // PropertyChanged.
            Update();
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by CloseView and the closing paths of Logout and DeleteMyAccount; the view has to
        /// subscribe to actually close.
        /// </summary>
        public event System.EventHandler ClosingRequest;


        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void CloseView()
        {
            ClosingRequest?.Invoke(this, System.EventArgs.Empty);
        }

        public void OnViewPresented(View view)
        {
        }

        public void OnViewDismissed(View view)
        {
        }

        /// <summary>
        /// Passing false refreshes without toggling IsBusy, which InsertCardNumber does while its
        /// own loading dialog is up.
        /// </summary>
        public async Task Update(bool setBusy = true)
        {
            if (setBusy)
                IsBusy = true;

            var profile = await LoginManager.Current.AsObderexLoginManager().GetObderexProfile();
            // A null result, meaning no user or a failed fetch, keeps the previously shown profile
            // instead of clearing it.
            UserProfile = profile ?? UserProfile;

            IsBusy = false;
        }


        public async Task InsertCardNumber()
        {
            string cardNumber;
            string cin;

            // Repeats until the number validates, showing an alert after each bad entry;
            // cancelling leaves the whole flow without sending anything.
            while (true) {
                var number = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                    Message = LocalizedStrings.TciInsertYourCardNumber,
                    InputType = InputType.Number
                });

                cardNumber = number.Text;

                if (!number.Ok)
                    return;

                if (ObderexLoginManager.ValidateObderexCardNumber(ref cardNumber))
                    break;

                await UserDialogs.Instance.AlertAsync(
                    LocalizedStrings.TciInsertYourCardNumber,
                    LocalizedStrings.TciInvalidCardData);
            }

            while (true) {
                var number = await UserDialogs.Instance.PromptAsync(new PromptConfig {
                    Message = LocalizedStrings.TciInsertYourCardCin,
                    OnTextChanged = args => {
                        // Upper-cases as the user types; the validator also upper-cases the final
                        // value.
                        args.Value = args.Value.ToUpper();
                    },
                    InputType = InputType.Default
                });

                cin = number.Text;

                if (!number.Ok)
                    return;

                if (ObderexLoginManager.ValidateObderexCardCin(ref cin))
                    break;

                await UserDialogs.Instance.AlertAsync(
                    LocalizedStrings.TciInsertYourCardCin,
                    LocalizedStrings.TciInvalidCardData);
            }

            var rslt = false;
            // The using block disposes the loading dialog on every exit, including the return from
            // the catch.
            using (UserDialogs.Instance.Loading("")) {
                try { rslt = await LoginManager.Current.AsObderexLoginManager().SendUserCardInfo(cardNumber, cin); }
                catch (System.Exception exc) {
                    // For a 409 this message is the localized server text built in
                    // SendUserCardInfo.
                    UIManager.Current.DisplayAlert(LocalizedStrings.Error, exc.Message);
                    return;
                }

                if (rslt) {
                    // On success the login, the restorables list and then the profile are
                    // refreshed in that order, so the IsMember check below sees the server's view
                    // after the new card.
                    await LoginManager.Current.RestoreSavedLogin(true);
                    await CatalogManager.UpdateRestorablesList();
                    await Update(false);
                }
            }

            // Also alerts when the card was accepted but the refreshed profile still reports no
            // membership.
            if (!rslt || !this.UserProfile.IsMember)
                UIManager.Current.DisplayAlert(LocalizedStrings.TciInvalidCardData, LocalizedStrings.TciInvalidCardDataExplanation);
        }

        public async Task Logout()
        {
            // Closes only when the logout page reports true.
            if (await LoginManager.Current.DisplayLogoutPageAsync())
                CloseView();
        }

        public async Task DeleteMyAccount()
        {
            // Closes afterwards only if the user is no longer logged in.
            await (LoginManager.Current as ObderexLoginManager).DeleteAccount();

            if (!LoginManager.Current.IsLoggedIn())
                CloseView();
        }
    }
}
