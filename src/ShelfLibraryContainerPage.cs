/*
 * Hosts the device, cloud and updates library pages as tabs and keeps them in sync with a Views
 * value. The constructor styles the tab bar from the default theme, adds the pages and selects the
 * requested view. SwitchTo picks a page by the view's numeric value, and CurrentView maps the
 * selected page back to a view. Tab changes after the first, and each time the container appears,
 * make the selected page refresh itself.
 */
namespace ValroVan
{
    using System.Collections.Generic;
    using Xamarin.Forms;
    using FLPlatform = Xamarin.Forms.PlatformConfiguration.Android;
    using PlatformSpecific_TabbedPage = Xamarin.Forms.PlatformConfiguration.AndroidSpecific.TabbedPage;

    /// <summary>
    /// Shelf library container page.
    /// </summary>
    public class ShelfLibraryContainerPage : TabbedPage
    {
        /// <summary>
        /// Gets the theme.
        /// </summary>
        protected ThemeManager Theme => ThemeManager.DefaultTheme;
        /// <summary>
        /// Gets the current view.
        /// </summary>
        public Views CurrentView
        {
            get
            {
                // Matched by page type; any page not listed here reports Device.
                if (CurrentPage is ShelfLibraryDevicePage)
                {
                    return Views.Device;
                }
                else if (CurrentPage is ShelfLibraryCloudPage)
                {
                    return Views.Cloud;
                }
                else if (CurrentPage is ShelfLibraryUpdatesPage)
                {
                    return Views.Updates;
                }
                else
                {
                    return Views.Device;
                }
            }
        }
        /// <summary>
        /// The views pages.
        /// </summary>
        protected List<Page> ViewsPages = new List<Page>
        {
            new ShelfLibraryDevicePage(),
            new ShelfLibraryCloudPage(),
            new ShelfLibraryUpdatesPage(true)
        };
        /// <summary>
        /// Flag indicating if it is the first refresh.
        /// </summary>
        private bool isFirstOnCurrentPageChanged = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShelfLibraryContainerPage"/> class.
        /// </summary>
        /// <param name="view">The view to show.</param>
        /// <param name="ContentViewContentTopPadding">Content topbar top padding.</param>
        public ShelfLibraryContainerPage(Views view, int ContentViewContentTopPadding)
        {
            // On Android the tabs go to the bottom, and the theme color is applied only when the
            // theme defines a non-empty navigation bar background; other platforms get a white
            // bar.
            if (Device.RuntimePlatform == Device.Android)
            {
                PlatformSpecific_TabbedPage.SetToolbarPlacement(On<FLPlatform>(), Xamarin.Forms.PlatformConfiguration.AndroidSpecific.ToolbarPlacement.Bottom);

                if (Theme.GetColorAsString("navigationbar.background.color").Length > 0)
                {
                    BarBackgroundColor = Theme.GetColor("navigationbar.background.color");
                }
            }
            else
            {
                BarBackgroundColor = Xamarin.Forms.Color.White;
            }

            // On macOS the tab strip is hidden.
            Xamarin.Forms.PlatformConfiguration.macOSSpecific.TabbedPage.HideTabs(On<Xamarin.Forms.PlatformConfiguration.macOS>());

            if (UIManager.Current.UseFormsToolbar)
            {
                // With the forms toolbar in use, the outer navigation bar is hidden.
                NavigationPage.SetHasNavigationBar(this, false);
            }

            // Tab colors change only when the theme defines a navigation bar text color:
            // unselected tabs use black at 50% opacity.
            if (Theme.GetColorAsString("navigationbar.text.color").Length > 0)
            {
                UnselectedTabColor = Xamarin.Forms.Color.FromRgba(0.0, 0.0, 0.0, 0.5);
                SelectedTabColor = Theme.GetColor("navigationbar.text.color");
            }

            Title = LocalizedStrings.Library;

            // The loop casts each entry to ShelfPage, so every page in ViewsPages must be one or
            // the constructor throws.
            foreach (ShelfPage page in ViewsPages)
            {
                Children.Add(page);
            }

            SwitchTo(view);
        }

        /// <summary>
        /// Switchs to the specified view.
        /// </summary>
        /// <param name="view">The view.</param>
        public void SwitchTo(Views view)
        {
            // Example: Views.Cloud has value 1, so it selects ViewsPages[1], the cloud page.
            CurrentPage = ViewsPages[(int)view];
        }

        #region XF Method Overrides

        /// <inheritdoc/>
        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            // The first change comes during construction and is ignored; later tab switches
            // refresh the newly selected page without forcing a full reload.
            if (isFirstOnCurrentPageChanged)
            {
                isFirstOnCurrentPageChanged = false;
            }
            else
            {
                if (CurrentPage is ShelfPage)
                {
                    (CurrentPage as ShelfPage).RefreshPage(false);
                }
            }
        }

        /// <inheritdoc/>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The shown child pages turn off AutoLoadPageOnAppearing, so this call loads the
            // selected tab's content each time the container appears.
            if (CurrentPage is ShelfPage)
            {
                (CurrentPage as ShelfPage).RefreshPage(false);
            }
        }

        #endregion

        /// <summary>
        /// Available views.
        /// </summary>
        public enum Views
        {
            /// <summary>
            /// Values 0 to 2 serve as indexes into ViewsPages.
            /// </summary>
            Device,
            Cloud,
            Updates
        }
    }
}
