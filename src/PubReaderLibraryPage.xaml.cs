/*
 * Library shelf page that lists the library catalog's items by most recent install date. It
 * narrows the list with a case-insensitive text search and puts items being fetched at the front.
 * The constructor builds a search bar in a hidden strip laid over the page's absolute layout, and
 * the strip is shown only after the content view has loaded. Submitting a search, or a qualifying
 * text change, stores the pattern and reloads the page through GetDynamicPage, which gets its ids
 * from GetDynamicItemsIds. The toolbar holds a title view whose icon shows version details on
 * double-tap, plus an Import button that opens the add page modally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    public class PubReaderLibraryPage : ShelfDynamicPage
    {
        private StackLayout searchCriteriaLayout;
        private View searchCriteriaView;
        private SearchBar searchBar;

        protected override bool OverridePageOnInit
        {
            get
            {
                return false;
            }
        }

        #region Search UI

        private StackLayout SearchCriteriaLayout
        {
            get { return searchCriteriaLayout; }
            set
            {
                if (Equals(searchCriteriaLayout, value))
                    return;
                searchCriteriaLayout = value;
                OnPropertyChanged(nameof(SearchCriteriaLayout));
            }
        }

        /// <summary>
        /// Setting this also raises a change for ContentViewContentTopPadding, because that padding
        /// depends on this view's height.
        /// </summary>
        private View SearchCriteriaView
        {
            get { return searchCriteriaView; }
            set
            {
                if (Equals(searchCriteriaView, value))
                    return;
                searchCriteriaView = value;
                OnPropertyChanged(nameof(ContentViewContentTopPadding));
                OnPropertyChanged(nameof(SearchCriteriaView));
            }
        }

        private SearchBar SearchBar
        {
            get { return searchBar; }
            set
            {
                if (Equals(searchBar, value))
                    return;
                searchBar = value;
                OnPropertyChanged(nameof(SearchBar));
            }
        }

        private string SearchPattern
        {
            get { return searchPattern; }
            // Uses an ordinal comparison, so a change in letter case alone still counts as a new
            // pattern.
            set
            {
                if (String.Equals(searchPattern, value))
                    return;
                searchPattern = value;
                OnPropertyChanged(nameof(SearchPattern));
            }
        }

        #endregion

        /// <summary>
        /// Starts empty so the first load applies no filter.
        /// </summary>
        private string searchPattern = "";

        public override CatalogManager Catalog
        {
            get
            {
                return CatalogManager.LibraryCatalog;
            }
        }

        public PubReaderLibraryPage()
        {
            InitSearchUI();
        }

        public override int ContentViewContentTopPadding
        {
            get
            {
                // On Android the padding is a fixed 60 whatever the search strip's height.
                if (Device.RuntimePlatform == Device.Android)
                    return 60;

                // Elsewhere the strip's rendered height is added to the base padding, so a base of
                // 44 and a strip of 60 gives 104; before the strip exists, only the base is used.
                return base.ContentViewContentTopPadding + ((SearchCriteriaView != null) ? (int)SearchCriteriaView.Height : 0);
            }
        }

        protected override CatalogPage GetDynamicPage()
        {
            var itemsIds = GetDynamicItemsIds();
            var page = new CatalogPage("shelf.library.device") { Title = LocalizedStrings.AppTitle };

            // With at least one id the page gets a single items section; with none it shows a
            // welcome poster whose image path comes from the current theme.
            if (itemsIds.Count > 0)
                page.Sections.Add(new CatalogPageSectionItemsContainer("library.section", itemsIds) { _CssClasses = "library-section library-device-section" });
            else
            {
                page.SetSinglePosterSection(new CatalogPageSectionCenteredImage("library.empty")
                {
                    Image = "file://" + ThemeManager.GetTheme(page.Theme).GetPicture("library.section.empty.picture"),
                    Title = LocalizedStrings.WelcomeToPubReader,
                    Abstract = LocalizedStrings.AddToLibraryExplanation
                });
            }

            return page;
        }

        protected override List<string> GetDynamicItemsIds()
        {
            var allItems = CatalogManager.LibraryCatalog.GetAllItemsFromCatalog(false);
            // Newest installs come first.
            var sortedItems = allItems.OrderByDescending((item) => { return item.InstallDate; }).ToList();

            // search
            if (!String.IsNullOrWhiteSpace(SearchPattern))
            {
                sortedItems = sortedItems.Where((item) =>
                {
                    // A null field yields a null index, and null >= 0 is false, so items missing a
                    // field just skip that test.
                    if (item.Title?.IndexOf(SearchPattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (item.Author?.IndexOf(SearchPattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (item.Publisher?.IndexOf(SearchPattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    if (item.Description?.IndexOf(SearchPattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                    return false;
                }).ToList();
            }

            // Every id being fetched is removed from where it stood and put at index 0, so the
            // last one enumerated ends up first: with [a,b,c] and fetching [c,x] the result is
            // [x,c,a,b]. These ids are added even when the search filtered them out.
            var itemsIds = sortedItems.Select((item) => { return item.Id; }).ToList();
            var fetchingItemsIds = CatalogManager.GetItemsBeingFetched();
            foreach (var itemId in fetchingItemsIds)
            {
                if (itemsIds.Contains(itemId))
                    itemsIds.Remove(itemId);
                itemsIds.Insert(0, itemId);
            }

            return itemsIds;
        }

        protected override void InitToolbarButtons()
        {
            var leftToolbarView = new Grid
            {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                }
            };
            var icon = new Image
            {
                Source = (Device.RuntimePlatform == Device.Android) ? "ic_launcher.png" : "pubreader.png",
                GestureRecognizers = {
                    new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 2,
                        Command = new Command(() => {
                            // The version text has the form "build version (build number - app
                            // version)", with "/64" added to the app version for a 64-bit Android
                            // process.
                            var appVersion = App.Version.Short;
                            var buildVersion = AppInfo.VersionString;
                            var buildNumber = AppInfo.BuildString;
                            if (Device.RuntimePlatform == Device.Android && Environment.Is64BitProcess)
                                appVersion += "/64";
                            UIManager.Current.DisplayAlert(LocalizedStrings.AppTitle, String.Format(LocalizedStrings.VersionX, buildVersion + " (" + buildNumber + " - " + appVersion + ")") + "\n\n" + LocalizedStrings.AppCopyright, null);
                        })
                    }
                }
            };
            var title = new Label
            {
                Text = LocalizedStrings.AppTitle,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#333333"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center
            };

            leftToolbarView.Children.Add(icon, 0, 0);
            leftToolbarView.Children.Add(title, 1, 0);

            NavigationPage.SetTitleView(this, leftToolbarView);

            var add = new ToolbarItem()
            {
                Text = LocalizedStrings.Import,
                Priority = 100,
                Icon = "toolbar_add.png",
                Command = new Command(async () => {
                    // Taps are ignored while the page is loading, and on macOS the button does
                    // nothing.
                    if (IsLoading)
                        return;
                    if (Device.RuntimePlatform != Device.macOS)
                        await Navigation.PushModalAsync(new ShelfNavigationPage(new PubReaderAddPage { Title = LocalizedStrings.Import }));
                }, null)
            };
            AutomationProperties.SetName(add, LocalizedStrings.Import);
            ToolbarItems.Add(add);
        }

        protected async override Task OnContentViewLoaded()
        {
            await base.OnContentViewLoaded();

            // The strip is created with IsVisible false and is revealed here, after the base load
            // finishes.
            SearchCriteriaView.IsVisible = true;
        }

        private void InitSearchUI()
        {
            // Stops a second call from adding a second search strip.
            if (SearchCriteriaView != null)
                return;

            // search bar
            SearchCriteriaLayout = new StackLayout()
                {
                    Margin = 0,
                    Spacing = 0,
                    IsVisible = false,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
            SearchCriteriaLayout.BackgroundColor = Color.White;

            var headerHeight = (Device.Idiom == TargetIdiom.Desktop) ? 28 : 60;
            SearchBar = new SearchBar()
            {
                Placeholder = LocalizedStrings.Search,
                HeightRequest = headerHeight,
                BackgroundColor = Color.Transparent,
                SearchCommand = new Command(() =>
                {
                    UpdateSearchResults();
                }, null),
                Margin = (Device.Idiom == TargetIdiom.Desktop) ? new Thickness(8d) : 0
            };

            if (!string.IsNullOrEmpty(Theme.GetString("navigationbar.font")))
            {
                SearchBar.FontFamily = Theme.GetString("navigationbar.font");
            }
            // On desktop every edit reruns the search. Elsewhere a rerun happens only when
            // non-blank text becomes blank, such as after the cancel button clears it, so that the
            // full list comes back. Other edits wait for the search command.
            SearchBar.TextChanged += (object o, TextChangedEventArgs e) =>
            {
                // on desktop, always do search while editing
                // elsewhere, search while editing only if clearing the search criteria
                if (Device.Idiom == TargetIdiom.Desktop || !String.IsNullOrWhiteSpace(e.OldTextValue) && String.IsNullOrWhiteSpace(e.NewTextValue))
                    UpdateSearchResults();
            };

            if (Theme.GetColorAsString("navigationbar.text.color").Length > 0)
            {
                SearchBar.CancelButtonColor = Theme.GetColor("navigationbar.text.color");
            }

            SearchCriteriaLayout.Children.Add(SearchBar);

            // The strip's height is the sum of each child's requested height plus its vertical
            // margins: 28 + 8 + 8 = 44 on desktop, and 60 elsewhere.
            var searchBottomBound = SearchCriteriaLayout.Children.Sum((v) => { return v.HeightRequest + v.Margin.Top + v.Margin.Bottom; });
            (Content as AbsoluteLayout).Children.Add(SearchCriteriaLayout, new Rectangle(0, ContentTopPadding + UIManager.Current.FormsToolbarHeight, 1, (int)searchBottomBound), AbsoluteLayoutFlags.WidthProportional);

            SearchCriteriaView = SearchCriteriaLayout;
        }

        private void UpdateSearchResults()
        {
            // The pattern must be stored before the page is rebuilt, because GetDynamicItemsIds
            // reads SearchPattern.
            SearchPattern = SearchBar.Text;
            LoadCatalogPage(GetDynamicPage());
        }
    }
}
