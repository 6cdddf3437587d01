/*
 * Shows an unlock screen for a catalog item. The two-argument constructor creates the view model,
 * adds a style sheet, and pops the parent page when the view model raises ClosingRequest.
 * Presented and Dismissed pass the view's lifecycle on to the view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.Obderex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObderexUnlockView : ContentView, IPresentableDismissableView
    {
        /// <summary>
        /// Null when the binding context is not a ObderexUnlockViewModel, hence the
        /// null-conditional calls below.
        /// </summary>
        ObderexUnlockViewModel ViewModel => BindingContext as ObderexUnlockViewModel;


        /// <summary>
        /// Leaves BindingContext unset, so ViewModel stays null and Presented and Dismissed do
        /// nothing until a binding context is assigned.
        /// </summary>
        public ObderexUnlockView ()
        {
            InitializeComponent ();
        }

        public ObderexUnlockView (CatalogItem item, ShelfPage parentPage)
        {
            InitializeComponent();

            BindingContext = new ObderexUnlockViewModel(item, parentPage);
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            ViewModel.ClosingRequest += async (sender, e) =>
            {
                try
                {
                    // Any exception from popping the parent page is caught here, so it does not
                    // leave the async event handler.
                    await this.PopParentPageAsync();

                }
                catch (Exception)
                {

                }
            };
        }

        public void Dismissed()
        {
            ViewModel?.OnViewDismissed(this);
        }

        public void Presented()
        {
            ViewModel ?.OnViewPresented(this);
        }
    }
}
