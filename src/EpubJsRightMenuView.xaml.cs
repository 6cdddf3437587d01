/*
 * A Xamarin.Forms view for a right-side menu in an EPUB reader, holding a search bar and a list of
 * search results. Tapping a result moves the bound view model to that result's CFI location and
 * then hides the menu. Clearing the search text asks the view model to clear on-page results.
 * Search results are read from JSON objects with "cfi" and "excerpt" keys.
 */
using System;

using Acr.UserDialogs;

using Newtonsoft.Json;
using Syncfusion.SfPdfViewer.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

using Lanvaria.Utils;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EpubJsRightMenuView : ContentView
    {
        /// <summary>
        /// This is null when BindingContext is any other type, so every call through it below is
        /// null-conditional.
        /// </summary>
        public EpubJsViewerPageViewModel ViewModel => BindingContext as EpubJsViewerPageViewModel;

        public Thickness ContentPadding
        {
            get
            {
                return RightPanelContent.Padding;
            }
            set
            {
                // An unchanged value returns early, so no redundant property-change notification
                // is raised.
                if (ContentPadding == value)
                {
                    return;
                }

                RightPanelContent.Padding = value;
                OnPropertyChanged(nameof(ContentPadding));
            }
        }

        public EpubJsRightMenuView()
        {
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();
            SearchListView.Effects.Add(new NoInsetsToSafeAreaEffect());
            // The handler is attached after InitializeComponent because SearchListView is only
            // assigned by that call.
            SearchListView.ItemTapped += SearchResultTapped;
        }

        private void SearchResultTapped(object sender, ItemTappedEventArgs e)
        {
            EpubJsSearchResult item = e.Item as EpubJsSearchResult;
            // Taps on items that are not search results are ignored.
            if (item == null)
            {
                return;
            }
            
            // The new location carries only the CFI, and the menu is hidden after navigating.
            ViewModel?.SetCurrentLocation(new EpubJsLocation { Cfi = item.Cfi });
            ViewModel?.HideMenu();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        void OnSearchBarTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only null or empty text triggers clearing; non-empty text does nothing in this
            // handler.
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                ViewModel?.ClearSearchResultsOnPageCommand?.Execute(this);
            }
        }

        public void UpdateUI(bool renditionChanged = false)
        {

        }

        public void ShowKeyboard()
        {
            SearchBar.Focus();
        }

        public void HideKeyboard()
        {
            // Any exception from Unfocus is swallowed, and the finally block still turns immersive
            // mode on.
            try
            {
                SearchBar.Unfocus();
            }
            catch (Exception)
            {
            }
            finally
            {
                DeviceManager.SetImmersiveMode(true);
            }
        }
    }

    public class EpubJsSearchResult
    {
        [JsonProperty("cfi")]
        public string Cfi { get; set; }

        [JsonProperty("excerpt")]
        public string Excerpt { get; set; }

        /// <summary>
        /// Text-based display of a result shows its excerpt.
        /// </summary>
        public override string ToString()
        {
            return Excerpt;
        }
    }
}
