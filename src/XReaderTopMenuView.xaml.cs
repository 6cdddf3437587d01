/*
 * Drives a reader's top menu from an XReaderPageViewModel taken from the BindingContext. When a
 * non-null model is bound, UpdateUI(true) sets the bookmark icon and shows or hides each menu
 * control from the current rendition's flags. Calling UpdateUI with no argument later refreshes
 * only the bookmark icon. On macOS the Img controls are toggled instead of the Btn controls.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;


using ValroVan;


namespace ValroVan
{
    public partial class XReaderTopMenuView : ContentView
    {
        /// <summary>
        /// Backed by the inner layout's padding; notifies only when the value actually changes.
        /// </summary>
        public Thickness ContentPadding {
            get => MenuTopContentLayout.Padding;
            set
            {
                if (ContentPadding == value)
                {
                    return;
                }
                MenuTopContentLayout.Padding = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Null whenever the BindingContext is not an XReaderPageViewModel.
        /// </summary>
        public XReaderPageViewModel ViewModel {
            get => BindingContext as XReaderPageViewModel;
        }


        public XReaderTopMenuView()
        {
            InitializeComponent();
            // The left margin is the overlay inset but at least 2, so an inset of 0 gives 2 and 44
            // gives 44.
            MenuTopContentLayout.Margin = new Thickness(Math.Max(UIManager.Current.OsOverlaysPadding.Left, 2), 0, 5, 0);
        }


        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // UpdateUI dereferences ViewModel without checks, so it must not run unbound.
            if(ViewModel == null)
            {
                return;
            }

            UpdateUI(true);
        }


        /// <summary>
        /// Both icon sources are set so whichever platform's control is visible shows the bookmark
        /// state.
        /// </summary>
        public void UpdateUI(bool renditionChanged = false)
        {
            //bookmark icon
            var resource = ViewModel.CurrentBookmarks.Contains(ViewModel.CurrentPage) ? "xr_Bookmark_on.png" : "xr_Bookmark.png";
            BookmarkBtn.Source = resource;
            BookmarkImg.Source = resource;

            if (!renditionChanged)
            {
                return;
            }

            //cosmetics
            bool showExit = App.CurrentIdiom != App.Idiom.PubPlayer;
            bool showToc = false;
            bool showAudio = false;
            bool showSearch = false;
            bool showAnnotations = false;
            // Counts distinct language codes: renditions "en" and "en" give one, so the control is
            // hidden. A missing document yields null, and null > 1 is false.
            bool showLanguage = ViewModel?.Document?.Renditions?.GroupBy(test => test.LanguageCode).Select(grp => grp.First()).Count() > 1;
            bool showBookmark = false;

            var rendition = ViewModel?.Document?.Current;
            if (rendition != null)
            {
                showToc = rendition.UIEnablePageSwitcher;
                showAudio = rendition.UIEnableReadaloud || rendition.UIEnableSoundtrack;
                showSearch = rendition.UIEnableSearch;
                showAnnotations = rendition.UIEnableAnnotations;
                // Bookmarks follow the page-switcher flag, like the table of contents.
                showBookmark = rendition.UIEnablePageSwitcher;
            }

            if (Device.RuntimePlatform != "macOS")
            {
                CloseReaderBtn.IsVisible = showExit;
                TocBtn.IsVisible = showToc;
                AudioBtn.IsVisible = showAudio;
                SearchBtn.IsVisible = showSearch;
                AnnotationsBtn.IsVisible = showAnnotations;
                LocalizationBtn.IsVisible = showLanguage;
                BookmarkBtn.IsVisible = showBookmark;
            } else
            {
                CloseReaderImg.IsVisible = showExit;
                TocImg.IsVisible = showToc;
                AudioImg.IsVisible = showAudio;
                SearchImg.IsVisible = showSearch;
                AnnotationsImg.IsVisible = showAnnotations;
                LocalizationImg.IsVisible = showLanguage;
                BookmarkImg.IsVisible = showBookmark;
            }
        }
    }
}
