/*
 * Provides the left side panel of a reader page, which switches between an index view, a pages
 * view and a bookmarks view. When the binding context becomes an XReaderPageViewModel, UpdateUI
 * picks one of two segmented tab controls based on the size of the table of contents, and the
 * remembered tab is then selected again. Tab taps go through OnLeftPanelTabChanged, which records
 * the choice in a static field and shows only the matching view.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lanvaria.Utils;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class XReaderLeftMenuView : ContentView
    {
        /// <summary>
        /// Blocks tab handling until the binding context has been processed once. It is set after
        /// UpdateUI and is never reset here.
        /// </summary>
        private bool TabRestored;

        private enum Tabs
        {
            Index,
            Pages,
            Bookmarks
        }
        /// <summary>
        /// Static, so the last chosen tab carries over to new instances of this view. It stays null
        /// until a tab is chosen or a default is applied.
        /// </summary>
        private static Tabs? SelectedTab;

        public XReaderPageViewModel ViewModel => BindingContext as XReaderPageViewModel;

        public Thickness ContentPadding
        {
            get { return LeftPanelContent.Padding; }
            set
            {
                // Skips the assignment and the change notification when the padding is unchanged.
                if (ContentPadding == value)
                    return;

                this.LeftPanelContent.Padding = value;
                OnPropertyChanged();
            }
        }

        public XReaderLeftMenuView()
        {
            FlowDirection = App.CurrentFlowDirection;
            InitializeComponent();

            // The command parameter is cast to int and used as the index of the tapped child in
            // the control.
            LeftPanelTab.Command = new Command(obj =>
            {
                OnLeftPanelTabChanged(LeftPanelTab, (int)obj);
            });

            LeftPanelTabNoIndex.Command = new Command(obj =>
            {
               
                OnLeftPanelTabChanged(LeftPanelTabNoIndex, (int)obj);
            });

            IndexView.Effects.Add(new NoInsetsToSafeAreaEffect());
            PagesView.Effects.Add(new NoInsetsToSafeAreaEffect());
            BookmarksView.Effects.Add(new NoInsetsToSafeAreaEffect());
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (ViewModel is null)
                return;

            UpdateUI(true);
            TabRestored = true;

            // Defaults to Index when the full tab control is visible, otherwise to Pages. UpdateUI
            // must run first so that visibility reflects the current document.
            SelectedTab = SelectedTab ?? (LeftPanelTab.IsVisible ? Tabs.Index : Tabs.Pages);

            if (SelectedTab.HasValue)
            {
                // Positions differ per control: the full control uses 0, 1 and 2, while the
                // no-index control uses 0 for both Index and Pages and 1 for Bookmarks.
                switch (SelectedTab.Value)
                {
                    case Tabs.Index:
                        if (LeftPanelTab.IsVisible)
                            LeftPanelTab.UpdateSelectedItem(0);
                        if (LeftPanelTabNoIndex.IsVisible)
                            LeftPanelTabNoIndex.UpdateSelectedItem(0);
                        break;
                    case Tabs.Pages:
                        if (LeftPanelTab.IsVisible)
                            LeftPanelTab.UpdateSelectedItem(1);
                        if (LeftPanelTabNoIndex.IsVisible)
                            LeftPanelTabNoIndex.UpdateSelectedItem(0);
                        break;
                    case Tabs.Bookmarks:
                        if (LeftPanelTab.IsVisible)
                            LeftPanelTab.UpdateSelectedItem(2);
                        if (LeftPanelTabNoIndex.IsVisible)
                            LeftPanelTabNoIndex.UpdateSelectedItem(1);
                        break;
                }
            }
        }

        protected void OnLeftPanelTabChanged(SegmentedTabControl control, int value)
        {
            if (!TabRestored)
                return;

            // A child that matches no known label leaves view null, so the loop below hides all
            // three views.
            var childLabel = control.Children[value] as Label;
            View view = null;
            if(childLabel == IndexTab)
            {
                SelectedTab = Tabs.Index;
                view = IndexView;
            }
            else if(childLabel == PagesTab || childLabel == PagesTab2)
            {
                SelectedTab = Tabs.Pages;
                view = PagesView;
            }
            else if(childLabel == BookmarksTab || childLabel == BookmarksTab2)
            {
                SelectedTab = Tabs.Bookmarks;
                view = BookmarksView;
            }

            foreach (var tab in new View[] {IndexView, PagesView, BookmarksView })
            {
                tab.IsVisible = tab == view;
            }
        }

        public void UpdateUI(bool renditionChanged = false)
        {
            // Calls without the flag return immediately. Only a rendition change does any work.
            if (!renditionChanged)
                return;

            if (ViewModel?.Document?.Current == null)
                return;

            // A table of contents with zero or one entry gets the control without an index tab.
            // For example, a count of 1 shows LeftPanelTabNoIndex, and a count of 2 shows
            // LeftPanelTab.
            if(ViewModel.Document.Current.Toc.Count <= 1)
            {
                LeftPanelTabNoIndex.IsVisible = true;
                LeftPanelTab.IsVisible = false;
            } else
            {
                LeftPanelTabNoIndex.IsVisible = false;
                LeftPanelTab.IsVisible = true;
            }

        }
    }
}
