/*
 * Shows the subscription offers. The constructor binds a new view model that carries the title and
 * parent page, and pops the hosting page when that view model raises its closing request. It also
 * adds one full-width button per subscription option, each bound to the view model's start command
 * with that option's value. On iOS, every size change scrolls the view back to the top.
 */
using System;

using Xamarin.Forms;

namespace ValroVan
{
	public partial class ShelfSubscriptionView : ContentView
	{
        private ShelfSubscriptionViewModel ViewModel { get => BindingContext as ShelfSubscriptionViewModel; }

		public ShelfSubscriptionView()
		{
            InitializeComponent();
		}

        public ShelfSubscriptionView(string title, ShelfPage parentPage)
		{
            InitializeComponent();
            
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            ShelfSubscriptionViewModel vm = new ShelfSubscriptionViewModel(parentPage)
            {
                Title = title
            };
            BindingContext = vm;

            vm.ClosingRequest += async (sender, e) =>
            {
                await this.PopParentPageAsync();
            };

            // Add one button per subscription option
            foreach (var option in SubscriptionsManager.SubscriptionOptions)
            {
                Button button = new Button
                {
                    Text = SubscriptionsManager.Current.GetSubscriptionPeriodLocalizedDescription(option.Key),
                    HorizontalOptions = LayoutOptions.Fill
                };
                // ViewModel reads BindingContext, so BindingContext must be assigned before this
                // loop runs or the command would be null.
                button.Command = ViewModel.StartSubscriptionCommand;
                button.CommandParameter = option.Value;
                OptionsLayout.Children.Add(button);
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // The timer returns false, so the scroll runs once, shortly after this size change
                // rather than inside it. Any exception thrown when starting the scroll is
                // swallowed.
                Device.StartTimer(TimeSpan.FromMilliseconds(1), () =>
                {
                    try
                    {
                        MainScrollView?.ScrollToAsync(0, 0, false);
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }

                    return false;
                });
            }
        }
    }
}
