/*
 * Creates its own profile view model, pops the parent page when the view model requests closing,
 * sizes a card to the layout, and relays presented and dismissed events to the view model.
 */
using ValroVan.Obderex;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.Obderex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ObderexProfileView : ContentView
	{
		ObderexProfileViewModel ViewModel => BindingContext as ObderexProfileViewModel;


		public ObderexProfileView()
		{
			InitializeComponent();
			BindingContext = new ObderexProfileViewModel();
			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			ViewModel.ClosingRequest += async (sender, e) => {
				try
				{
					// Any exception from popping is swallowed, so a failed close leaves the page
					// open without notice.
					await this.PopParentPageAsync();
				}
				catch (Exception) { }
			};
		}
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			var maxFormSize = (MainLayout.WidthRequest - MainLayout.Padding.Left - MainLayout.Padding.Right);
			width = width - MainLayout.Padding.Left - MainLayout.Padding.Right;

			CardView.WidthRequest = Math.Min(maxFormSize, width);
			// Height keeps a 0.623 ratio to width, e.g. a width of 300 gives 186.9, rounded to
			// 187.
			CardView.HeightRequest = Math.Round(CardView.WidthRequest * 0.623);
		}

		public void Dismissed()
		{
			ViewModel?.OnViewDismissed(this);
		}

		public void Presented()
		{
			ViewModel?.OnViewPresented(this);
		}
	}
}
