/*
 * Builds a detail view for one catalog item. The constructor loads the XAML, binds a new view
 * model for the item and parent page, and adds the default theme's basic style sheet. A closing
 * request from the view model pops the parent page, and any exception from that is swallowed. With
 * shelf LMS enabled it tracks an interaction event, and for XPUB payloads it shows a themed
 * statistics section. An optional custom content view from the app's actions is shown when one is
 * supplied, and Presented and Dismissed forward to the view model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class ShelfItemDetailView : ContentView, IPresentableDismissableView
    {
        /// <summary>
        /// Yields null when the binding context is not a ShelfItemDetailViewModel, which is why
        /// Presented and Dismissed use a null-conditional call.
        /// </summary>
        private ShelfItemDetailViewModel ViewModel { get { return (BindingContext as ShelfItemDetailViewModel); } }

        public ShelfItemDetailView (CatalogItem item, ShelfPage parentPage)
        {
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent ();

            // ViewModel reads BindingContext, so this assignment has to come before the
            // ClosingRequest subscription and the other ViewModel reads below.
            BindingContext = new ShelfItemDetailViewModel (item, parentPage);
            Resources.Add (ThemeManager.DefaultTheme.GetBasicStyleSheet ());

            ViewModel.ClosingRequest += async (sender, e) => { try { await UIManagerExtensions.PopParentPageAsync(this); } catch (Exception) { } };

            if (App.Config.Shelf.LMS.Enabled)
            {
                LMS.LmsService.Current.TrackEventWithName("interaction", null);

                // A null item skips the statistics section instead of throwing, and item.Sku is
                // only read inside this branch.
                if (item?.PayloadFormat == "XPUB")
                {
                    var theme = ThemeManager.DefaultTheme;

                    var lmsSectionTitleTextColor = theme.GetColor("detail.section.title.text.color");
                    var lmsSectionTitleFontFamily = theme.GetString("detail.section.title.font.family");
                    var lmsSectionTitleFontSize = theme.GetFloat("detail.section.title.font.size");
                    var lmsSectionTitleFontAttributes = theme.GetFontAttributes("detail.section.title.font.attributes");

                    var lmsSectionFieldTextColor = theme.GetColor("detail.section.field.text.color");
                    var lmsSectionFieldFontFamily = theme.GetString("detail.section.field.font.family");
                    var lmsSectionFieldFontSize = theme.GetFloat("detail.section.field.font.size");
                    var lmsSectionFieldFontAttributes = theme.GetFontAttributes("detail.section.field.font.attributes");

                    List<View> views = new List<View>
                    {
                        new Label { VerticalOptions = LayoutOptions.Start, Text = LocalizedStrings.MyStatistics,
                            TextColor = lmsSectionTitleTextColor, FontFamily = lmsSectionTitleFontFamily, FontSize = lmsSectionTitleFontSize, FontAttributes = lmsSectionTitleFontAttributes }
                    };

                    var assessmentStatsView = new LMS.BookDetailAssessmentsStatsView(item.Sku);
                    views.Add(assessmentStatsView);

                    var stack = new StackLayout { Padding = 0, Spacing = ViewModel.LayoutSpacing };
                    for (int i = 0; i < views.Count; i++)
                        stack.Children.Add(views[i]);

                    assessmentStatsView.Update();

                    LmsStatsContainer.Content = stack;
                    LmsStatsContainer.IsVisible = true;
                    LmsStatsSeparator.IsVisible = true;
                }
            }

            // When the hook is null, Invoke is skipped, customView stays null and the custom
            // container stays hidden.
            var customView = App.CustomActions.GetItemDetailCustomContentView?.Invoke(ViewModel);
            if (customView != null) {
                CustomContentContainer.Content = customView;
                CustomContentContainer.IsVisible = true;
                CustomContentSeparator.IsVisible = true;
            }

            // On macOS the margin becomes 1 after 0.1 s and returns to 0 after another 0.1 s; each
            // callback returns false, so each timer fires once.
            if (Device.RuntimePlatform == "macOS")
                Device.StartTimer (TimeSpan.FromSeconds (0.1), () => {
                    Content.Margin = new Thickness (1);
                    Device.StartTimer (TimeSpan.FromSeconds (0.1), () => { Content.Margin = new Thickness (0); return false; });
                    return false;
                });
        }

        public void Presented() => ViewModel?.OnViewPresented ();

        public void Dismissed() => ViewModel?.OnViewDismissed ();
    }
}
