/*
 * Builds its view model from an item and page, pops the parent page when that view model asks to
 * close, and passes presentation and dismissal on to it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.Obderex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObderexPurchaseView : ContentView, IPresentableDismissableView
    {
        ObderexPurchaseViewModel ViewModel => BindingContext as ObderexPurchaseViewModel;

        public ObderexPurchaseView()
        {
            InitializeComponent();
        }

        public ObderexPurchaseView(CatalogItem item, ShelfPage parentPage)
        {
            InitializeComponent();
            BindingContext = new ObderexPurchaseViewModel(item, parentPage);
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
            // Must follow the BindingContext assignment, since ViewModel reads it and would be
            // null before.
            ViewModel.ClosingRequest += OnClosingRequest;
        }

        private async void OnClosingRequest(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribing before the await means a request raised during the pop is not
                // handled again.
                ViewModel.ClosingRequest -= OnClosingRequest;
                await this.PopParentPageAsync();
            }
            catch (Exception)
            {
            }
        }

        public void Dismissed()
        {
            // ViewModel is null when BindingContext is not a ObderexPurchaseViewModel.
            ViewModel?.OnViewDismissed(this);
        }

        public void Presented()
        {
            ViewModel?.OnViewPresented(this);
        }
    }
}
