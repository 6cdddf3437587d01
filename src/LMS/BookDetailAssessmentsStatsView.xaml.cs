/*
 * Shows a signed-in user's assessment statistics for one product, identified by its SKU, as a
 * themed Xamarin.Forms view. The SKU constructor styles the error label and both buttons from the
 * default theme, then starts in the loading state. MoreButton opens the product's web page, and
 * ActionButton runs Update. Update checks connectivity and login, fetches the stats and binds
 * them, or shows a message. SetLoading and DisplayError switch which of the indicator, error
 * label, buttons and stats are shown.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.LMS {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class BookDetailAssessmentsStatsView : ContentView {
        public string Sku {
            get => sku;
            private set {
                // An equal value raises no change notification; string.Equals also treats null to
                // null as equal.
                if (string.Equals (sku, value)) return;
                sku = value;

                OnPropertyChanged (nameof (Sku));
            }
        }

        string sku;

        /// <summary>
        /// Only builds the XAML: Sku stays null, and no theme or button commands are applied.
        /// </summary>
        public BookDetailAssessmentsStatsView () {
            InitializeComponent ();
        }

        public BookDetailAssessmentsStatsView (string sku) {
            InitializeComponent ();

            Sku = sku;

            var theme = ThemeManager.DefaultTheme;

            Resources.Add (ThemeManager.DefaultTheme.GetBasicStyleSheet ());

            var errorColor = theme.GetColor ("detail.section.field.text.color");
            var errorFontFamily = theme.GetString ("detail.section.field.font.family");
            var errorFontSize = theme.GetFloat ("detail.section.field.font.size");
            var errorFontAttributes = theme.GetFontAttributes ("detail.section.field.font.attributes");

            ErrorMessageLabel.TextColor = errorColor;
            ErrorMessageLabel.FontFamily = errorFontFamily;
            ErrorMessageLabel.FontSize = errorFontSize;
            ErrorMessageLabel.FontAttributes = errorFontAttributes;

            MoreButton.Command = new Command (async () => await DisplayAllStats ());
            MoreButton.FontSize = theme.GetFloat ("detail.actionbutton.font.size");
            MoreButton.WidthRequest = theme.GetInteger ("detail.actionbutton.size.w");
            MoreButton.HeightRequest = ThemeManager.DefaultTheme.GetInteger ("detail.actionbutton.size.h");
            MoreButton.CornerRadius = theme.GetInteger ("detail.actionbutton.border.radius");
            MoreButton.BorderWidth = theme.GetInteger ("detail.actionbutton.border.width");

            ActionButton.Command = new Command (async () => await Update ());
            ActionButton.FontSize = theme.GetFloat ("detail.actionbutton.font.size");
            ActionButton.WidthRequest = theme.GetInteger ("detail.actionbutton.size.w");
            ActionButton.HeightRequest = ThemeManager.DefaultTheme.GetInteger ("detail.actionbutton.size.h");
            ActionButton.CornerRadius = theme.GetInteger ("detail.actionbutton.border.radius");
            ActionButton.BorderWidth = theme.GetInteger ("detail.actionbutton.border.width");

            // The buttons and stats stay at opacity 0 until Update succeeds or an error is shown.
            SetLoading (true);
        }

        public async Task DisplayAllStats () {
            // If the catalog lookup returns null, the null-conditional concatenates as an empty
            // id, giving "/product/?isDescriptionVisible=no".
            await ShelfBackend.Current.RedirectToShelfWeb ("/product/" + CatalogManager.GetItem (null, Sku)?.Id + "?isDescriptionVisible=no");
        }

        public async Task Update () {
            // Connectivity is checked before login, and either failure returns before the service
            // is called.
            if (!DeviceManager.InternetAvailable) {
                DisplayError (LocalizedStrings.ConnectToAccessAssessmentsData);
                return;
            }

            if (string.IsNullOrEmpty (LoginManager.CurrentUser)) {
                DisplayError (LocalizedStrings.GetValue (LocalizedStrings.LoginToAccessAssessmentsData));
                return;
            }

            SetLoading (true);

            var psa = await LmsService.Current.GetUserStatsForProduct (Sku);

            // The context is assigned before the null check, so a null result also replaces any
            // earlier stats.
            BindingContext = psa;

            // SetLoading(false) is skipped here, so the stats remain hidden while the buttons come
            // back.
            if (psa == null) {
                DisplayError (LocalizedStrings.NoAssessmentsDataForThisBook);
                return;
            }

            SetLoading (false);
        }

        /// <summary>
        /// Whichever value is passed, this hides the error label and clears the error tint.
        /// </summary>
        void SetLoading (bool value) {
            ErrorMessageLabel.IsVisible = false;
            ActivityIndicator.IsVisible = value;
            ActivityIndicator.IsRunning = value;
            MoreButton.Opacity = value ? 0 : 1;
            ActionButton.Opacity = value ? 0 : 1;
            StatsView.Opacity = value ? 0 : 1;

            BackgroundColor = Color.Transparent;
        }

        void DisplayError (string msg) {
            ErrorMessageLabel.IsVisible = true;
            ErrorMessageLabel.Text = msg;

            ActivityIndicator.IsVisible = false;
            ActivityIndicator.IsRunning = false;
            MoreButton.Opacity = 1;
            ActionButton.Opacity = 1;
            StatsView.Opacity = 0;

            // The translucent grey background marks the error state until SetLoading resets it.
            BackgroundColor = Color.FromHex ("#22bfbfbf");
        }
    }
}
