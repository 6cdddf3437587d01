/*
 * Backs a purchase sheet for one catalog item. The constructor wires the commands, reads colours
 * and the logo from the theme, and computes the first display state through OnItemUpdated.
 * OnItemUpdated closes the view by raising ClosingRequest whenever the item's status is neither
 * Purchasable nor OperationInProgressUnstoppable. OnViewPresented and OnViewDismissed are meant to
 * be called in pairs. The first subscribes to catalog notifications that re-run OnItemUpdated for
 * this item, and the second unsubscribes and may mark the saved login for restoring on the next
 * presentation.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValroVan.Obderex
{
    public class ObderexPurchaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ClosingRequest;

        CatalogItem _Item;
        public CatalogItem Item
        {
            get { return _Item; }
            set
            {
                // Object.Equals handles null on either side, so assigning null over null does
                // nothing.
                if (Object.Equals(_Item, value))
                    return;
                _Item = value;
            }
        }
        /// <summary>
        /// Held weakly so this view model does not keep the page alive, and ParentPage yields null
        /// once the page is collected or when the parameterless constructor was used.
        /// </summary>
        WeakReference<ShelfPage> _parentPage;
        protected ShelfPage ParentPage => (_parentPage != null && _parentPage.TryGetTarget(out ShelfPage parentPage)) ? parentPage : null;
        
        /// <summary>
        /// Falls back to ThemeManager.DefaultTheme when there is no parent page.
        /// </summary>
        ThemeManager Theme => ParentPage?.Theme ?? ThemeManager.DefaultTheme;

        public Color AccentColor { get; set; }
        public Color PrimaryBackgroundColor { get; set; }
        public Color SecondaryBackgroundColor { get; set; }
        public ImageSource Logo { get; set; }
        public string PurchaseButtonText { get; set; }
        public bool IsLoggedIn { get; set; }
        public bool IsMember { get; set; }
        public string PurchaseLabel { get; set; }
        public bool IsBusy { get; set; }

        /// <summary>
        /// Set by OnViewDismissed when a user is logged in, and consumed once by OnViewPresented,
        /// which restores the saved login and then clears it.
        /// </summary>
        bool UpdateUserStatusOnPresentation { get; set; }

        public Command CloseViewCommand { get; set; } 
        public Command PurchaseCommand { get; set; } 
        public Command BecomeAMemberCommand { get; set; } 
        public Command LoginCommand { get; set; } 

        public ObderexPurchaseViewModel() { }

        public ObderexPurchaseViewModel(CatalogItem item, ShelfPage parentPage)
        {
            Item = item;
            _parentPage = new WeakReference<ShelfPage>(parentPage);

            CloseViewCommand = new Command(CloseView);
            // For a logged-in user the login is refreshed first, and if membership changed as a
            // result the command stops, leaving the recomputed label and price on screen instead
            // of fetching the item.
            PurchaseCommand = new Command(async () =>
            {
                if (!String.IsNullOrEmpty(LoginManager.CurrentUser))
                {
                    var wasMember = IsMember;
                    using (Acr.UserDialogs.UserDialogs.Instance.Loading())
                    {
                        await LoginManager.Current?.RestoreSavedLogin();
                    }
                    OnItemUpdated(Item.Id);
                    if (wasMember != IsMember)
                        return;
                }

                // A missing parent page yields a completed task, so awaiting it does not throw.
                await (ParentPage?.FetchItem(Item) ?? Task.CompletedTask);

                // we wait a little bit for the item to get fetched.
                await Task.Delay(250);

                // Polls once per second under a loading overlay until the status leaves
                // OperationInProgressUnstoppable.
                using (Acr.UserDialogs.UserDialogs.Instance.Loading())
                    while (CatalogManager.GetItemStatus(Item.Id, Item) == CatalogItem.Status.OperationInProgressUnstoppable)
                        await Task.Delay(1000);
            });

            BecomeAMemberCommand = new Command(async () =>
            {
                await UIManager.Current.PushModalWebBrowser("https://www.club-members.example/join", true);

                // On iOS only, OnViewPresented runs again after the browser modal returns,
                // refreshing the item state.
                if (Device.RuntimePlatform == Device.iOS)
                    OnViewPresented();
            });

            LoginCommand = new Command(async () =>
            {
                // CheckLoginAndReroute shows an alert when offline, or the login page when nobody
                // is logged in.
                var tuple = await CheckLoginAndReroute();
                tuple.newPageModel?.LoginCommand?.Execute(this);
            });

            // Plain auto-properties read once here, so a later theme change is not picked up.
            AccentColor = Theme.GetColor("text.link.color");
            PrimaryBackgroundColor = Theme.GetColor("detail.background.primary.color");
            SecondaryBackgroundColor = Theme.GetColor("detail.background.secondary.color");

            Logo = FileManager.ReadLocalImage(Theme.GetPicture("obderex.logo.picture"));

            // The passed-in item is given as the cache for the first status lookup.
            OnItemUpdated(item.Id, item);
        }

        /// <summary>
        /// Chooses state from the item's status. For example, Purchasable with an empty localized
        /// price shows ComingSoon on the button, and OperationInProgressUnstoppable sets IsBusy and
        /// takes the button text from the default action label.
        /// </summary>
        void OnItemUpdated(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
        {
            CatalogItem.Status status = CatalogManager.GetItemStatus(itemid, cachedItem);
            switch (status)
            {
                case CatalogItem.Status.Purchasable:
                case CatalogItem.Status.OperationInProgressUnstoppable:
                    IsLoggedIn = !String.IsNullOrEmpty(LoginManager.CurrentUser);
                    // Reads as false when there is no current profile.
                    IsMember = LoginManager.CurrentUserProfile?.IsSocioInRegola() ?? false;
                    PurchaseLabel = IsMember ? LocalizedStrings.EvdariaDiscountedPricingForEvdariaMembers : LocalizedStrings.EvdariaToAccessDiscountedPricingBecomeAEvdariaMember;
                    IsBusy = status == CatalogItem.Status.OperationInProgressUnstoppable;
                    if (status == CatalogItem.Status.Purchasable)
                    {
                        // The price lookup is made only in the Purchasable branch.
                        string price = CatalogManager.GetItemLocalizedPrice(itemid, cachedItem); // should work because we're in Item.Status.Purchasable
                        PurchaseButtonText = (String.IsNullOrEmpty(price)) ? LocalizedStrings.ComingSoon : price;
                    }
                    else
                    {
                        PurchaseButtonText = CatalogManager.GetItemDefaultActionLabel(status, itemid, cachedItem);
                    }
                    break;
                default:
                    CloseView();
                    break;
            }
        }

        void CloseView()
        {
            ClosingRequest?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This is async void, so callers cannot await it and the subscriptions below are added
        /// only after any login restore finishes.
        /// </summary>
        public async void OnViewPresented(View view = null)
        {
            if (UpdateUserStatusOnPresentation)
            {
                using (Acr.UserDialogs.UserDialogs.Instance.Loading())
                {
                    await LoginManager.Current?.RestoreSavedLogin();
                }
                UpdateUserStatusOnPresentation = false;
            }
            OnItemUpdated(Item.Id);
            // Both handlers ignore notifications for other items and discard exceptions from the
            // refresh inside the notification callback.
            Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) =>
            {
                if (!(o is string notificationItemId) || String.IsNullOrEmpty(notificationItemId) || notificationItemId != Item.Id)
                    return;
                try
                {
                    OnItemUpdated(Item.Id);
                }
                catch (Exception) { }
            });
            Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) =>
            {
                // Progress notifications carry the operation object, and they are ignored while
                // Item is null.
                if (!(o is CatalogOperationFetchItemBase notificationOperation) || Item == null || notificationOperation.CatalogItemId != Item.Id)
                    return;
                try
                {
                    OnItemUpdated(Item.Id, Item, notificationOperation);
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// The restore flag is set only when a user is logged in at dismissal.
        /// </summary>
        public void OnViewDismissed(View view = null)
        {
            if (!String.IsNullOrEmpty(LoginManager.CurrentUser))
                UpdateUserStatusOnPresentation = true;
            Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);    
        }

        /// <summary>
        /// Returns hold as true when offline or when login fails, and false when a user is already
        /// logged in. This version always returns null for newPageModel. The dismissal here runs
        /// with no current user, so it only unsubscribes, and OnViewPresented afterwards
        /// re-subscribes and recomputes state once the login page closes.
        /// </summary>
        protected async Task<(bool hold, ObderexPurchaseViewModel newPageModel)> CheckLoginAndReroute()
        {
            if (!DeviceManager.InternetAvailable)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection,
                LocalizedStrings.NoInternetConnectionExplanation,
                    LocalizedStrings.OK);
                return (true, null);
            }

            if (!String.IsNullOrEmpty(LoginManager.CurrentUser))
                return (false, null);
            OnViewDismissed();
            var loginSuccessed = await LoginManager.Current.DisplayLoginPageAsync();
            OnViewPresented();
            return (!loginSuccessed, null);
        }
        
    }
}
