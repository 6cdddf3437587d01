/*
 * Shows a subscription screen whose view model's close request pops the parent page and whose
 * reveal request scrolls the subscribe button area into view; on iOS, each size allocation resets
 * the scroll to the top.
 */
using System;
using Xamarin.Forms;

namespace ValroVan
{
    public partial class ShelfModernSubscriptionView : ContentView
    {
        private ShelfSubscriptionViewModel ViewModel => BindingContext as ShelfSubscriptionViewModel;

        /// <summary>
        /// Sets no binding context and hooks no view model events, so closing and revealing do
        /// nothing with this constructor.
        /// </summary>
        public ShelfModernSubscriptionView()
        {
            InitializeComponent();
        }

        public ShelfModernSubscriptionView(string title, ShelfPage parentPage)
        {
            InitializeComponent();

            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            ShelfSubscriptionViewModel viewModel = new ShelfSubscriptionViewModel(parentPage) { Title = title };
            this.BindingContext = viewModel;

            viewModel.ClosingRequest += async (sender, e) => await this.PopParentPageAsync();
            viewModel.RevealSubscribeButtonRequest += async (sender, e) =>
            {
                // The 1 ms timer defers the scroll to a later main-thread tick, and returning
                // false makes it fire only once.
                Device.StartTimer(TimeSpan.FromMilliseconds(1), () =>
                {
                    try
                    {
                        MainScrollView?.ScrollToAsync(SubscribeButtonArea, ScrollToPosition.MakeVisible, true);
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                    return false;
                });
            };
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Deferred like the reveal scroll, so it runs once after this layout pass.
                Device.StartTimer(TimeSpan.FromMilliseconds(1), () =>
                {
                    try
                    {
                        // Jumps to the origin without animation.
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
