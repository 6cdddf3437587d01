using System;
using Xamarin.Forms;

namespace ValroVan
{
    public abstract class ShelfLibraryPage : ShelfDynamicPage
	{
        protected ShelfLibraryContainerPage.Views Type;

        public override CatalogManager Catalog { get { return CatalogManager.LibraryCatalog; } }

        protected override CatalogItemSource SearchDefaultSource { get { return CatalogItemSource.Cloud; } }

        public ShelfLibraryPage(ShelfLibraryContainerPage.Views type)
		{
			Type = type;

			// Configure the library page as one of the library types (Device/Cloud/Updates) by adding a segmented control to its toolbar
            if (UIManager.Current.UseFormsToolbar)
            {
                // The segmented control takes the place of the title.
                FormsTitleLabel.IsVisible = false;

                var myTabControl = new SegmentedTabControl { 
                    MinimumHeightRequest = 30,
                    HeightRequest = 30, 
                    VerticalOptions = LayoutOptions.Center,
                    UnselectedSegmentBackgroundColor = Color.White,
                    SelectedSegmentTextColor = Theme.GetColor("navigationbar.text.color"),
                    UnselectedSegmentTextColor = Color.FromHex("#999999"),
                    TintColor = Color.FromHex("#dddddd"),
                };

                // Segment order must follow the numbering of Views, because the selected index is
                // cast to and from that enum.
                myTabControl.Children.Add(new Label { Text = LocalizedStrings.Device });
                myTabControl.Children.Add(new Label { Text = LocalizedStrings.Cloud });
                myTabControl.Children.Add(new Label { Text = LocalizedStrings.Updates });

                myTabControl.Command = new Command(async (obj) => {
                    var newView = (ShelfLibraryContainerPage.Views)obj;
                    // Tapping the segment already shown does nothing.
                    if (newView == Type)
                        return;

                    // Keeps this page's control showing its own view while the chosen view is
                    // presented.
                    myTabControl.SelectedSegment = (int)type;

                    await UIManager.Current.PresentLibraryPage(newView, false);
                });

                myTabControl.SelectedSegment = (int)type;

                var tabFontName = Theme.GetString("navigationbar.font");
                var tabFontSize = Theme.GetInteger("navigationbar.font.size");
                // A font size of 0 falls back to 15.
                if (tabFontSize == 0)
                    tabFontSize = 15;

                foreach (var item in myTabControl.Children)
                {
                    // Every child added above is a Label, so this cast is never null.
                    var label = item as Label;
                    // An empty font name keeps the label's default font.
                    if (tabFontName.Length > 0)
                        label.FontFamily = tabFontName;
                    label.FontSize = tabFontSize;
                }

                FormsToolbar.Children.Add( myTabControl, 1, 0);

            }
        }

        /// <summary>
        /// In a library context, check if this is a proof.  If this is a proof, override the item default action label 
        /// so even though the status may be "Purchased", the item provides the opportunity to read sample
        /// (if the item is in proof install state)
        /// </summary>
        public override string GetItemDefaultActionLabelForPageViewer (CatalogItem.Status status, string itemId, CatalogItem cachedItem = null)
        {
            // A cached item, when given, saves a catalog lookup.
            var item = cachedItem ?? CatalogManager.GetItem(itemId, null);

            // Item not available
            if (item == null) 
                return null;

            // An installed proof shows the sample label even when the status would give another
            // action.
            if (item.ProofInstalled) 
                return LocalizedStrings.ReadSample;

            return base.GetItemDefaultActionLabelForPageViewer (status, itemId, cachedItem);
        }

        /// <summary>
        /// Handle the proof default action when the status is library.  If the item is a proof that is in 'Proof Installed'
        /// state, read the sample.
        /// </summary>
        protected async override void PerformItemDefaultActionForPageViewer (CatalogItem item)
        {
            // Mirrors the label choice, so an installed proof opens as a sample whatever its
            // status.
            if (item.ProofInstalled) 
                base.PerformProofDefaultAction (item);
            else
                base.PerformItemDefaultActionForPageViewer (item);
        }
    }
}
