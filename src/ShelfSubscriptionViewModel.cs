/*
 * Backs a subscription screen. The constructor reads theme pictures and colors, splits the
 * localized checklist, builds the commands and turns SubscriptionsManager's period-to-SKU map into
 * options with one preselected. Selecting an option marks it, replaces the Options list and raises
 * RevealSubscribeButtonRequest. Subscribing may first require internet and login, then runs the
 * parent page's purchase under a loading dialog; on success it raises ClosingRequest, pops to the
 * root page and shows a confirmation. The parent page is held weakly, so Theme falls back to the
 * default theme once the page is gone or was never given.
 */
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValroVan
{
    public class ShelfSubscriptionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Weak, so the view model does not keep the page alive; stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private WeakReference<ShelfPage> _parentPage;

        public string SubscriptionConditions => LocalizedStrings.SubscriptionConditions;
        /// <summary>
        /// Any platform other than iOS gets the Android wording, here and in paragraph 4.
        /// </summary>
        public string SubscriptionConditionsPar1 => Device.RuntimePlatform == Device.iOS ? LocalizedStrings.SubscriptionConditionsPar1IOS : LocalizedStrings.SubscriptionConditionsPar1Android;
        public string SubscriptionConditionsPar2 => LocalizedStrings.SubscriptionConditionsPar2;
        public string SubscriptionConditionsPar3 => LocalizedStrings.SubscriptionConditionsPar3;
        public string SubscriptionConditionsPar4 => Device.RuntimePlatform == Device.iOS ? LocalizedStrings.SubscriptionConditionsPar4IOS : LocalizedStrings.SubscriptionConditionsPar4Android;
        public string SubscriptionConditionsPar5 => LocalizedStrings.SubscriptionConditionsPar5;

        /// <summary>
        /// Null when no page was given or the page has been collected.
        /// </summary>
        protected ShelfPage ParentPage => _parentPage != null && _parentPage.TryGetTarget(out var shelfPage) ? shelfPage : null;
        protected ThemeManager Theme => ParentPage?.Theme ?? ThemeManager.DefaultTheme;

        public string Title { get; set; }
        /// <summary>
        /// Both flags query SubscriptionsManager on each read and are always opposite to each
        /// other.
        /// </summary>
        public bool ShowPurchaseOptions => !SubscriptionsManager.Current.IsSubscriptionActive();
        public bool ShowManageOptions => SubscriptionsManager.Current.IsSubscriptionActive();
        public List<SubscriptionOption> Options
        {
            get; set;
        }
        public ImageSource HeroImage { get; private set; }
        public ImageSource HeroBackgroundImage { get; private set; }
        public Color HeroBackgroundColor { get; private set; }
        public ImageSource ChecklistImage { get; private set; }
        public int OptionsCornerRadius { get; set; }
        public Color OptionsBorderColor { get; set; }
        public Color OptionsSelectedBorderColor { get; set; }
        public List<string> Checklist { get; private set; }
        /// <summary>
        /// Null when Options is null or when no option is selected.
        /// </summary>
        public string SelectedOptionSku => Options?.FirstOrDefault(opt => opt.IsSelected)?.Sku;

        public Command OnClosingRequestCommand { get; private set; }
        public Command<string> SetSelectedOptionCommand { get; set; }
        public Command<string> StartSubscriptionCommand { get; private set; }
        public Command<string> DisplayBrowserViewCommand { get; private set; }
        public Command ManageSubscriptionCommand { get; private set; }
        public Command RestorePurchasesCommand { get; private set; }

        public event EventHandler ClosingRequest;
        protected void RequestClosing()
        {
            ClosingRequest?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RevealSubscribeButtonRequest;
        protected void RequestToRevealSubscribeButton()
        {
            RevealSubscribeButtonRequest?.Invoke(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public ShelfSubscriptionViewModel() : base()
        {
        }

        /// <summary>
        /// Options, images and commands are only set up here; with the parameterless constructor
        /// they stay null.
        /// </summary>
        public ShelfSubscriptionViewModel(ShelfPage parentPage) : base()
        {
            _parentPage = new WeakReference<ShelfPage>(parentPage);

            // GetPicture is called twice, once to test and once to read; without a themed picture
            // the embedded appIcon.png is used.
            HeroImage = !string.IsNullOrEmpty(Theme.GetPicture("subscription.hero.image")) ? FileManager.ReadLocalImage(Theme.GetPicture("subscription.hero.image")) : ImageSource.FromResource("appIcon.png");
            // Without a themed hero background, the splash background picture is reused.
            HeroBackgroundImage = !string.IsNullOrEmpty(Theme.GetPicture("subscription.hero.background.image")) ? FileManager.ReadLocalImage(Theme.GetPicture("subscription.hero.background.image")) : FileManager.ReadLocalImage(Theme.GetPicture("splash.background.picture"));
            HeroBackgroundColor = Theme.GetColor("subscription.hero.background.color");
            ChecklistImage = FileManager.ReadLocalImage(Theme.GetPicture("subscription.check.picture"));

            OptionsCornerRadius = 8;
            OptionsBorderColor = Theme.GetColor("detail.background.secondary.color");
            OptionsSelectedBorderColor = Theme.GetColor("detail.actionbutton.background.color");

            var SubscriptionScreenChecklist = LocalizedStrings.SubscriptionScreenChecklist;
            if (!string.IsNullOrEmpty(SubscriptionScreenChecklist))
            {
                // For example "- Ad-free - Offline" splits into "", "Ad-free ", "Offline"; the
                // next line trims these and drops blanks, giving ["Ad-free", "Offline"]. Any "- "
                // inside an item also splits it. If the localized text is empty, Checklist stays
                // null.
                Checklist = SubscriptionScreenChecklist.Split("- ").ToList();
                Checklist = Checklist.Select(i => i.Trim()).Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            }

            OnClosingRequestCommand = new Command(() =>
            {
                RequestClosing();
            });

            // The reveal request is raised even when the SKU is empty and the selection is left
            // unchanged.
            SetSelectedOptionCommand = new Command<string>((sku) =>
            {
                SetSelectedOption(sku);
                RequestToRevealSubscribeButton();
            });

            StartSubscriptionCommand = new Command<string>(async (sku) =>
            {
                await StartSubscription(sku);
            });

            DisplayBrowserViewCommand = new Command<string>(async (url) =>
            {
                await UIManager.Current.PushModalWebBrowser(url);
            });

            ManageSubscriptionCommand = new Command(async () =>
            {
                string url;
                // Platforms other than iOS and Android return without opening anything.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        url = "https://apps.apple.com/account/subscriptions";
                        break;
                    case Device.Android:
                        url = "https://play.google.com/store/account/subscriptions";
                        break;
                    default:
                        return;
                }

                await UIManager.Current.LaunchBrowser(url);
            });

            // Returns to the root page and waits 500 ms before asking the parent page to restore
            // purchases.
            RestorePurchasesCommand = new Command(async () =>
            {
                await UIManager.Current.PopToRootPage();
                await Task.Delay(500);
                await ParentPage.RestorePurchases();
            });

            Dictionary<SubscriptionPeriod, string> options = SubscriptionsManager.SubscriptionOptions;
            var initialSelectedOptionSku = SubscriptionsManager.DefaultSubscriptionSku;
            // The default SKU is used only if it is one of the offered SKUs; otherwise the first
            // SKU is used, or null when the map is empty.
            if (string.IsNullOrWhiteSpace(initialSelectedOptionSku) || !options.Values.Contains(initialSelectedOptionSku))
            {
                initialSelectedOptionSku = options.Values.FirstOrDefault();
            }
            Options = new List<SubscriptionOption>();
            // The preselected SKU is marked both selected and suggested. If the same SKU appears
            // under two periods, both entries get these marks.
            foreach (var option in options)
            {
                var subscriptionOption = new SubscriptionOption
                {
                    Period = option.Key,
                    Sku = option.Value,
                    LocalizedPrice = CatalogManager.GetItemLocalizedPrice(null, null, option.Value, PriceTags.Default),
                    IsSelected = option.Value.Equals(initialSelectedOptionSku),
                    IsSuggested = option.Value.Equals(initialSelectedOptionSku)
                };
                Options.Add(subscriptionOption);
            }
        }

        /// <summary>
        /// Returns unchanged for a null Options list or an empty SKU. A SKU that matches no option
        /// clears every selection.
        /// </summary>
        private void SetSelectedOption(string sku)
        {
            if (Options == null || string.IsNullOrEmpty(sku)) return;

            foreach (var option in Options)
            {
                option.IsSelected = option.Sku == sku;
            }
            // Assigning a new list instance gives bindings a changed Options value to pick up
            // after the items' flags were changed in place.
            Options = new List<SubscriptionOption>(Options);
        }

        /// <summary>
        /// The first tuple item means "abort". When offline it shows an alert and returns true. It
        /// returns false when a user is already logged in; otherwise it returns the inverse of the
        /// login page's result. The second item is null on every path here.
        /// </summary>
        protected async Task<(bool, ShelfSubscriptionViewModel)> CheckLoginAndReroute()
        {
            if (!DeviceManager.InternetAvailable)
            {
                UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return (true, null);
            }

            if (!string.IsNullOrEmpty(LoginManager.CurrentUser)) return (false, null);

            var loginSucceeded = await LoginManager.Current.DisplayLoginPageAsync();
            return (!loginSucceeded, null);
        }

        protected async Task StartSubscription(string subscriptionSku)
        {
            // An empty SKU, for example one sent from a generic subscribe button, falls back to
            // the currently selected option.
            if (string.IsNullOrEmpty(subscriptionSku)) subscriptionSku = SelectedOptionSku;

            if (LoginManager.Enabled && LoginManager.LoginRequired.Subscriptions)
            {
                // The login check runs only when login is enabled and required for subscriptions.
                var (mustAbort, viewModelInNewTask) = await CheckLoginAndReroute();
                viewModelInNewTask?.StartSubscription(subscriptionSku);
                if (mustAbort) return;
            }

            // The loading dialog is disposed when the block ends, including the early return when
            // the purchase fails, so it is closed before the success steps run.
            using (var loadingDialog = UIManager.Current.Loading())
            {
                var subscribed = await ParentPage.StartSubscription(subscriptionSku);
                if (!subscribed) return;
            }
            
            // On success the screen is asked to close, navigation returns to the root, and after
            // 500 ms the confirmation alert is shown.
            RequestClosing();
            await UIManager.Current.PopToRootPage();
            await Task.Delay(500);
            UIManager.Current.DisplayAlert(LocalizedStrings.PurchaseCompleted, LocalizedStrings.PurchaseCompletedSubscriptionExplanation, LocalizedStrings.OK);
        }
    }
}
