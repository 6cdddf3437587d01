/*
 * Shows a subscription view whose page-based constructor binds a new view model to the parent
 * page, adds the default theme's basic style sheet, and pops the parent page when the view model
 * requests closing.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ValroVan.Obderex;

namespace ValroVan.Obderex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObderexSubscriptionView : ContentView, IPresentableDismissableView
    {
        private ObderexSubscriptionViewModel ViewModel => BindingContext as ObderexSubscriptionViewModel;

        public ObderexSubscriptionView()
        {
            InitializeComponent();
        }

        public ObderexSubscriptionView (ShelfPage parentPage)
        {
            InitializeComponent();

            BindingContext = new ObderexSubscriptionViewModel(parentPage);
            
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            // ViewModel is non-null here only because BindingContext was set just above.
            ViewModel.ClosingRequest += async (sender, e) =>
            {
                // Any exception from popping is caught and discarded, so the handler never
                // rethrows.
                try
                {
                    await this.PopParentPageAsync();
                }
                catch (Exception)
                {}
            };
        }

        public void Dismissed()
        {
        }

        public void Presented()
        {
        }
    }
}
