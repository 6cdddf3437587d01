/*
 * Code-behind for an epub reader's left menu, which switches between a table-of-contents list and
 * a bookmarks list. Tapping an entry in either list moves the bound view model to that location
 * and closes the menu. The selected tab is kept in a static field, so a new menu instance reopens
 * on the last tab chosen. Tab changes are ignored until a view model has been bound. Bookmark
 * context-menu actions are told apart by their localized text.
 */
using System;
using Xamarin.Forms;
using Lanvaria.Utils;

namespace ValroVan
{
	public partial class EpubJsLeftMenuView : ContentView
	{
        enum Tabs
        {
            Toc = 0,
            Bookmarks = 1,
        }

        /// <summary>
        /// Static, so it is shared by every instance; null until the first binding, when it
        /// defaults to Toc.
        /// </summary>
        static Tabs? SelectedTabIndex;
        /// <summary>
        /// False until OnBindingContextChanged sees a view model; until then OnLeftPanelTabChanged
        /// returns early.
        /// </summary>
        bool TabRestored;

        public EpubJsViewerPageViewModel ViewModel => BindingContext as EpubJsViewerPageViewModel;

        public Thickness ContentPadding
        {
            get => LeftPanelContent.Padding;
            set
            {
                // Returns early when the padding is unchanged, so PropertyChanged is not raised.
                if (ContentPadding == value)
                    return;
                LeftPanelContent.Padding = value;
                OnPropertyChanged(nameof(ContentPadding));
            }
        }

        public EpubJsLeftMenuView()
		{
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();

            // The command parameter is cast to int and used as an index into the tab control's
            // children.
            LeftPanelTab.Command = new Command(obj => OnLeftPanelTabChanged(LeftPanelTab, (int)obj));
            IndexView.Effects.Add(new NoInsetsToSafeAreaEffect());
            BookmarksView.Effects.Add(new NoInsetsToSafeAreaEffect());
            IndexView.ItemTapped += TocItemTapped;
            BookmarksView.ItemTapped += BookmarkTapped;
		}


        void TocItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item as EpubJsTocEntry;
            if (item == null)
                return;
            // A TOC entry is turned into a location that carries only its Href.
            ViewModel?.SetCurrentLocation(new EpubJsLocation { Href = item.Href });
            ViewModel?.HideMenu();
        }

        void BookmarkTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item as EpubJsLocation;
            if (item == null)
                return;
            ViewModel?.SetCurrentLocation(item);
            ViewModel?.HideMenu();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (ViewModel == null)
                return;
            UpdateUI(true);
            TabRestored = true;

            SelectedTabIndex ??= Tabs.Toc;
            // On the first binding, the value is null, becomes Toc, and item 0 is selected. Both
            // cases require the tab strip to be visible, which UpdateUI has just ensured.
            switch (SelectedTabIndex)
            {
                case Tabs.Toc when LeftPanelTab.IsVisible:
                    LeftPanelTab.UpdateSelectedItem(0);
                    break;
                case Tabs.Bookmarks when LeftPanelTab.IsVisible:
                    LeftPanelTab.UpdateSelectedItem(1);
                    break;
            }
        }

        protected void OnLeftPanelTabChanged(SegmentedTabControl control, int value)
        {
            if (!TabRestored)
                return;

            // The label is compared by reference. A child that is neither tab leaves target null,
            // hides both lists and keeps the stored tab.
            var label = control.Children[value] as Label;
            View target = null;

            if (label == IndexTab)
            {
                SelectedTabIndex = Tabs.Toc;
                target = IndexView;
            }
            else if (label == BookmarksTab)
            {
                SelectedTabIndex = Tabs.Bookmarks;
                target = BookmarksView;
            }

            foreach (var i in new[] { IndexView, BookmarksView })
            {
                i.IsVisible = i == target;
            }
        }

        public void UpdateUI(bool renditionChanged = false)
        {
            LeftPanelTab.IsVisible = true;
        }

        void MenuItem_Clicked(object sender, EventArgs e)
        {
            var menu = sender as MenuItem;
            if (menu == null)
                return;
            var bookmark = menu.BindingContext as EpubJsLocation;
            if (bookmark == null)
                return;
            // Delete passes false and Edit passes true to SetBookmark; any other text does
            // nothing.
            if (menu.Text == LocalizedStrings.Delete)
            {
                ViewModel?.SetBookmark(bookmark, false);
            }
            else if (menu.Text == LocalizedStrings.Edit)
            {
                ViewModel?.SetBookmark(bookmark, true);
            }
        }
    }
}
