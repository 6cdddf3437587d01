/*
 * Backs a right-side reader panel that holds a search bar and a results list. The view model comes
 * from the binding context: clearing the search text clears its results, and callers focus or
 * unfocus the search bar, with immersive mode restored after unfocusing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lanvaria.Utils;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class XReaderRightMenuView : ContentView
    {
        /// <summary>
        /// Null when the binding context is not an XReaderPageViewModel, so callers use
        /// null-conditional access.
        /// </summary>
        public XReaderPageViewModel ViewModel => BindingContext as XReaderPageViewModel;


        public Thickness ContentPadding
        {
            get => RightPanelContent.Padding;
            set
            {
                // Equal values return early, so bindings see no redundant change.
                if (ContentPadding == value)
                    return;

                RightPanelContent.Padding = value;
                OnPropertyChanged();
            }
        }

        public XReaderRightMenuView()
        {
            FlowDirection = App.CurrentFlowDirection;

            InitializeComponent();
            SearchListView.Effects.Add(new NoInsetsToSafeAreaEffect());
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        void OnSearchBarTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                // Runs only when the text becomes null or empty; other edits do nothing here.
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
            try
            {
                SearchBar.Unfocus();
            }
            catch (Exception)
            {
            }

            // Reached even when Unfocus throws, because that exception is swallowed.
            DeviceManager.SetImmersiveMode(true);
        }
	}
}
