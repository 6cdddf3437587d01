/*
 * Shows a Xamarin.Forms panel of purchase and unlock choices for a catalog item. The two-argument
 * constructor builds the view model, hides option groups it reports unavailable, and binds it
 * last; the model's closing request pops the parent page. Presented and Dismissed forward to
 * whichever view model is bound.
 */
using System;
using Xamarin.Forms;
using Lanvaria.Utils;

namespace ValroVan
{
	public partial class ShelfUnlockView : global::Xamarin.Forms.ContentView, IPresentableDismissableView
	{
		private ShelfUnlockViewModel ViewModel => this.BindingContext as ShelfUnlockViewModel;

		public ShelfUnlockView()
		{
			this.InitializeComponent();
			// No closing handler or option visibility is set up on this path.
			this.BindingContext = new ShelfUnlockViewModel();
		}
		
		public ShelfUnlockView(CatalogItem itemToUnlock, ShelfPage parentPage)
		{
            this.FlowDirection = App.CurrentFlowDirection;
            this.InitializeComponent();
            this.Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			var viewModel = new ShelfUnlockViewModel(itemToUnlock, parentPage);
			viewModel.ClosingRequest += async (sender, e) => {
				try{
					// The handler is async void, so exceptions are swallowed here rather than
					// escaping the event.
					await this.PopParentPageAsync();
				}
				catch(Exception)
				{
					// nothing to do here
				}
			};
			
			// Each group shows if any of its options exist; coupon-only shows unlock options and
			// hides purchase.
			this.PurchaseOptionsLayout.IsVisible = viewModel.IsSampleAvailable || viewModel.IsPurchaseAvailable || viewModel.IsSubscriptionAvailable;
			this.UnlockOptionsLayout.IsVisible = viewModel.IsUnlockWithQuestionsAvailable || viewModel.IsCouponAvailable;
			
			SampleBtn.Effects.Add(new NoAnimationsButtonEffect());

            if (Device.RuntimePlatform == "iOS" && Device.Idiom == TargetIdiom.Tablet)
            {
                // Returning false makes the 0.1-second timer fire once, resetting the scroll to
                // the top.
                Device.StartTimer(TimeSpan.FromSeconds(.1), () =>
                {
                    MainScrollView.ScrollToAsync(0,0,false);
                    return false;
                });
            }

            this.BindingContext = viewModel;
		}
		
		public void Dismissed()
		{
			// Does nothing if the binding context is not a ShelfUnlockViewModel.
			this.ViewModel?.OnViewDismissed(this);
		}
		
		public void Presented()
		{
			this.ViewModel?.OnViewPresented(this);
		}
	}
}
