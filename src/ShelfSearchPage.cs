/*
 * Provides a catalog search page that filters items from one of three sources, all, device or
 * cloud, by a free-text pattern and by per-key metadata pickers. The constructor builds the search
 * panel, and panel events (submitting or clearing the search bar, changing a picker, tapping a
 * source label) all go through UpdateSearchResults. That method copies the bar text into
 * SearchPattern and reloads the page from GetDynamicPage. GetDynamicPage calls GetDynamicItemsIds
 * to build the result list. CurrentSource, SearchPattern and the picker selections are the shared
 * state those steps read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValroVan
{
	public class ShelfSearchPage : ShelfDynamicPage
	{
		StackLayout SearchCriteriaLayout
		{
			get => searchCriteriaLayout;
			set
			{
				if (Equals(searchCriteriaLayout, value))
					return;
				searchCriteriaLayout = value;
				OnPropertyChanged("SearchCriteriaLayout");
			}
		}

		/// <summary>
		/// Besides its own change, the setter raises a change for ContentViewContentTopPadding,
		/// because that padding includes this view's height.
		/// </summary>
		View SearchCriteriaView
		{
			get => searchCriteriaView;
			set
			{
				if (Equals(searchCriteriaView, value))
					return;
				searchCriteriaView = value;
				OnPropertyChanged("ContentViewContentTopPadding");
				OnPropertyChanged("SearchCriteriaView");
			}
		}

		SearchBar SearchBar
		{
			get => searchBar;
			set
			{
				if (Equals(searchBar, value))
					return;
				searchBar = value;
				OnPropertyChanged("SearchBar");
			}
		}

		string SearchPattern
		{
			get => searchText;
			set
			{
				if (string.Equals(searchText, value))
					return;
				searchText = value;
				OnPropertyChanged("SearchPattern");
			}
		}

		CatalogItemSource CurrentSource
		{
			get => currentSearchSource;
			set
			{
				if (currentSearchSource == value)
					return;
				currentSearchSource = value;
				OnPropertyChanged("CurrentSource");
			}
		}

		/// <summary>
		/// Adds the search panel's laid-out height to the base padding, or nothing before the panel
		/// exists.
		/// </summary>
		public override int ContentViewContentTopPadding => base.ContentViewContentTopPadding + ((SearchCriteriaView != null) ? (int)SearchCriteriaView.Height : 0);

		/// <summary>
		/// Picker order follows the metadata keys returned by the remote catalog; MetaPickersDict
		/// maps each key name to its picker, and a later key with the same name replaces the
		/// earlier entry.
		/// </summary>
		readonly List<Picker> MetaPickers = new List<Picker>();
		readonly Dictionary<string, Picker> MetaPickersDict = new Dictionary<string, Picker>();
		string searchText = "";
		StackLayout searchCriteriaLayout;
		View searchCriteriaView;
		SearchBar searchBar;
		/// <summary>
		/// Holds one underline bar per source label; SetSearchSource shows only the bar of the
		/// chosen source.
		/// </summary>
		readonly Dictionary<CatalogItemSource, BoxView> SearchSourceBoxViews = new Dictionary<CatalogItemSource, BoxView>();
		CatalogItemSource currentSearchSource;

		public ShelfSearchPage(CatalogItemSource initialSource = CatalogItemSource.All)
		{
			NavigationPage.SetBackButtonTitle(this, LocalizedStrings.Back);

			SetLoading(false);

			// The loader widget stays off until the first content load completes.
			UseLoaderWidget = false;

			InitSearchUI();
			// Must run after InitSearchUI so the underline bars it toggles already exist.
			SetSearchSource(initialSource);
		}

		protected override CatalogPage GetDynamicPage()
		{
			// With a blank pattern and no picker selection, an empty page titled Search is
			// returned instead of listing the whole source.
			if (string.IsNullOrWhiteSpace(SearchPattern))
			{
				var foundFilterValue = false;
				foreach (var p in MetaPickers)
				{
					if (p.SelectedItem != null)
					{
						foundFilterValue = true;
						break;
					}
				}
				if (!foundFilterValue)
					return GetSearchResultsOnboardingPage();
			}

			// A picker set to the "*" value counts as a selection here but adds no filter, so an
			// empty pattern with such a picker lists every item of the current source.
			var itemsIds = GetDynamicItemsIds();

			var page = new CatalogPage("shelf.search")
			{
				Title = LocalizedStrings.Search
			};

			if (itemsIds.Count() > 0)
			{
				page.Sections.Add(new CatalogPageSectionItemsContainer("library.section", itemsIds)
				{
					_CssClasses = "library-section library-searchresult-section"
				});
			}
			else
			{
				page.SetSinglePosterSection(new CatalogPageSectionCenteredImage("library.empty")
				{
					Image = "file://" + ThemeManager.GetTheme(page.Theme).GetPicture("library.section.search.picture"),
					Title = LocalizedStrings.SearchNoResults,
					Abstract = LocalizedStrings.SearchNoResultsExplanation
				});
			}

			return page;
		}

		protected override List<string> GetDynamicItemsIds()
		{
			IEnumerable<CatalogItem> query;
			var metadata = new Dictionary<string, string>();

			switch (CurrentSource)
			{
				case CatalogItemSource.All:
					// A missing remote catalog yields an empty sequence rather than failing.
					query = CatalogManager.RemoteCatalog?.GetAllItemsFromCatalog(true) ?? Enumerable.Empty<CatalogItem>();
					break;
				case CatalogItemSource.Device:
					query = CatalogManager.LibraryCatalog.GetAllItemsFromCatalog(false);
					break;
				case CatalogItemSource.Cloud:
					// Ids that no longer resolve to an item are dropped.
					query = CatalogManager.GetRestorableItemsIds().Select(id => CatalogManager.GetItem(id)).Where(item => (item != null)).ToList();
					break;
				default:
					return new List<string>();
			}

			if (!string.IsNullOrWhiteSpace(SearchPattern))
			{
				metadata.Add("pattern", SearchPattern);

				// An item matches if the pattern appears, ignoring case under the current culture,
				// in its title, author, publisher or description, or as a tag; null fields just
				// fail their test.
				query = query.Where(item =>
					(item.Title?.IndexOf(SearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
					(item.Author?.IndexOf(SearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
					(item.Publisher?.IndexOf(SearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
					(item.Description?.IndexOf(SearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0) ||
					(item.HasTag(SearchPattern, false))
					);
			}

			// Each active picker narrows the query further, so picker filters combine with each
			// other and with the pattern as AND.
			foreach (var p in MetaPickers)
			{
				if ((p.SelectedItem != null) && (((CatalogItemMetadataValue)p.SelectedItem).Value != "*"))
				{
					var selectedMetaValue = (CatalogItemMetadataValue)p.SelectedItem;
					if ((selectedMetaValue != null) && (!string.IsNullOrWhiteSpace(selectedMetaValue.KeyName) && !string.IsNullOrWhiteSpace(selectedMetaValue.Value)))
					{
						// The analytics key replaces hyphens with underscores, so a key name
						// "reading-level" is sent as "filter_reading_level".
						metadata.Add("filter_" + selectedMetaValue.KeyName.Replace("-", "_"), selectedMetaValue.Value);
					}

					// selectedMetaValue is declared inside the loop, so each filter lambda keeps
					// its own picker value even though the query only runs at the final ToList.
					query = query.Where(item =>
					{
						return item.CustomMetadata.Any((m) => m.Equals(selectedMetaValue));
					});
				}
			}

			Analytics.Current.TrackEvent("search", metadata);

			// The filters are evaluated at this point.
			return query.Select(item => item.Id).ToList();
		}

		protected override void OnAppearing()
		{
			// Unless the panel already starts visible (iOS or the Forms toolbar), it slides in
			// after a 0.1 s delay. It starts one panel height above its place, moves down over 250
			// ms, and then the search bar takes focus.
			if (IsNew)
			{
				if (!SearchCriteriaView.IsVisible)
				{
					Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
					{
						SearchCriteriaView.TranslationY = -SearchCriteriaView.Height;
						SearchCriteriaView.IsVisible = true;
						SearchCriteriaView.TranslateTo(0, 0, 250, Easing.CubicOut);
						SearchBar.Focus();
						// Returning false keeps the timer from firing again.
						return false;
					});
				}
				else
				{
					SearchBar.Focus();
				}
			}

			base.OnAppearing();
		}

		protected override async Task OnContentViewLoaded()
		{
			await base.OnContentViewLoaded();

			// Turns the loader widget back on after the first load, so later reloads show it.
			UseLoaderWidget = true;
		}

		protected override void InitToolbarButtons() { }

		protected override ShelfPageContentView GetNewPageViewer()
		{
			var pageViewer = base.GetNewPageViewer();

			pageViewer.OnSetHeaderVisibility += (o, value) =>
			{
				if (!value)
					SearchBar.Unfocus();

				// Hiding moves the panel up by its height plus 64 so it clears the top; showing
				// puts it back at 0. With the Forms toolbar the move is immediate, otherwise
				// animated over 250 ms.
				var v = value ? 0 : -SearchCriteriaView.Height - 64;

				if (UIManager.Current.UseFormsToolbar)
				{
					SearchCriteriaView.TranslationY = v;
				}
				else
				{
					SearchCriteriaView.TranslateTo(0, v, 250, Easing.CubicOut);
				}
			};

			return pageViewer;
		}

		void InitSearchUI()
		{
			// SearchCriteriaView is assigned only at the end of this method, so a second call
			// builds nothing.
			if (SearchCriteriaView != null)
				return;

			SearchCriteriaLayout = new StackLayout
			{
				Spacing = 0,
				IsVisible = (Device.RuntimePlatform == Device.iOS || UIManager.Current.UseFormsToolbar),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(0, UIManager.Current.FormsToolbarHeight, 0, 0)
			};
			if (Theme.GetColorAsString("detail.background.primary.color").Length > 0)
			{
				var color = Theme.GetColor("detail.background.primary.color");
				// The theme background is drawn at 95 % of its alpha.
				color = color.MultiplyAlpha(0.95);
				SearchCriteriaLayout.BackgroundColor = color;
			}

			// Search
			SearchBar = new SearchBar()
			{
				Placeholder = LocalizedStrings.Search,
				HeightRequest = ((Device.RuntimePlatform == Device.iOS) ? 60 : 40),
				BackgroundColor = Color.Transparent,
				SearchCommand = new Command(() => { UpdateSearchResults(); }),
				Margin = (Device.RuntimePlatform == Device.iOS) ? 0 : new Thickness(8, 8, 8, 2)
			};
			if (!string.IsNullOrEmpty(Theme.GetString("navigationbar.font")))
			{
				SearchBar.FontFamily = Theme.GetString("navigationbar.font");
			}

			// On macOS every text change refreshes results; elsewhere typing waits for the search
			// command, and only clearing the bar refreshes at once.
			if (Device.RuntimePlatform == Device.macOS)
			{
				SearchBar.TextChanged += (o, e) =>
				{
					UpdateSearchResults();
				};
			}
			else
			{
				SearchBar.TextChanged += (o, e) =>
				{
					// WORKAROUND FOR FORMS BUG
					if (!string.IsNullOrWhiteSpace(e.OldTextValue) && string.IsNullOrWhiteSpace(e.NewTextValue))
					{
						UpdateSearchResults();
					}
				};
			}

			if (Theme.GetColorAsString("navigationbar.text.color").Length > 0)
			{
				SearchBar.CancelButtonColor = Theme.GetColor("navigationbar.text.color");
			}

			SearchCriteriaLayout.Children.Add(SearchBar);

			// Without a remote catalog the panel holds only the search bar and the divider.
			if (CatalogManager.RemoteCatalog != null)
			{
				List<CatalogItemMetadataKey> searchKeys = CatalogManager.RemoteCatalog.GetItemMetadataKeys().Where(k => k.IncludeInSearch).ToList();
				if (searchKeys.Count > 0)
				{
					// Filters
					StackLayout sl = new StackLayout()
					{
						HeightRequest = ((Device.RuntimePlatform == Device.Android) ? 50 : 30),
						HorizontalOptions = LayoutOptions.Fill,
						BackgroundColor = Color.Transparent,
						Spacing = 8,
						Margin = new Thickness(8, 0),
						Orientation = StackOrientation.Horizontal
					};
					SearchCriteriaLayout.Children.Add(sl);
					foreach (CatalogItemMetadataKey k in searchKeys)
					{
						if (k.IncludeInSearch)
						{
							var p = new Picker()
							{
								Title = k.LocalizedName,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								VerticalOptions = LayoutOptions.Fill,
								FontSize = 14
							};
							p.ItemsSource = k.Values;
							sl.Children.Add(p);

							MetaPickers.Add(p);
							MetaPickersDict[k.Name] = p;
							// The custom action receives this picker with the whole key-to-picker
							// map before results refresh.
							p.SelectedIndexChanged += (o, e) =>
							{
								if (App.CustomActions.SearchPickersItemSelectedCommand != null)
									App.CustomActions.SearchPickersItemSelectedCommand.Execute((p, MetaPickersDict));
								UpdateSearchResults();
							};
						}
					}
				}

				// Row 0 holds the three source labels and row 1 the 4-unit underline bars; each
				// label's tap sets its source and refreshes results.
				var g = new Grid
				{
					Margin = new Thickness(8, 0),
					WidthRequest = 400,
					HorizontalOptions = LayoutOptions.Center,
					HeightRequest = 50,
					VerticalOptions = LayoutOptions.Start,
					ColumnSpacing = 2,
					RowSpacing = 4,
					ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Star }
				},
					RowDefinitions =
				{
					new RowDefinition { Height = 42 },
					new RowDefinition { Height = 4 }
				}
				};
				var fn = Theme.GetString("navigationbar.font");
				double fontSizeFilter = 13;
				g.Children.Add(new Label()
				{
					Text = LocalizedStrings.Everywhere,
					LineBreakMode = LineBreakMode.TailTruncation,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					FontFamily = fn,
					FontSize = fontSizeFilter,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.End,
					GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => { SetSearchSource(CatalogItemSource.All); UpdateSearchResults(); }) } }
				}, 0, 0);

				g.Children.Add(new Label()
				{
					Text = LocalizedStrings.Device,
					LineBreakMode = LineBreakMode.TailTruncation,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					FontFamily = fn,
					FontSize = fontSizeFilter,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.End,
					GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => { SetSearchSource(CatalogItemSource.Device); UpdateSearchResults(); }) } }
				}, 1, 0);

				g.Children.Add(new Label()
				{
					Text = LocalizedStrings.Cloud,
					LineBreakMode = LineBreakMode.TailTruncation,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					FontFamily = fn,
					FontSize = fontSizeFilter,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.End,
					GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => { SetSearchSource(CatalogItemSource.Cloud); UpdateSearchResults(); }) } }
				}, 2, 0);

				// Bars use the navigation bar text color from the theme, or a fixed fallback color
				// when the theme has none.
				g.Children.Add(SearchSourceBoxViews[CatalogItemSource.All] = new BoxView() { BackgroundColor = (Theme.GetColorAsString("navigationbar.text.color").Length > 0) ? Theme.GetColor("navigationbar.text.color") : Color.FromHex("2076C2"), HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }, 0, 1);
				g.Children.Add(SearchSourceBoxViews[CatalogItemSource.Device] = new BoxView() { BackgroundColor = (Theme.GetColorAsString("navigationbar.text.color").Length > 0) ? Theme.GetColor("navigationbar.text.color") : Color.FromHex("2076C2"), HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }, 1, 1);
				g.Children.Add(SearchSourceBoxViews[CatalogItemSource.Cloud] = new BoxView() { BackgroundColor = (Theme.GetColorAsString("navigationbar.text.color").Length > 0) ? Theme.GetColor("navigationbar.text.color") : Color.FromHex("2076C2"), HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill }, 2, 1);

				SearchCriteriaLayout.Children.Add(g);
			}

			SearchCriteriaLayout.Children.Add(new BoxView
			{
				BackgroundColor = Color.FromRgba(.5, .5, .5, .5),
				HeightRequest = .5
			});

			// The page's Content must be an AbsoluteLayout for the panel to be added.
			var lo = Content as AbsoluteLayout;

			// Panel height is the sum of each child's height request and vertical margins plus the
			// layout's own vertical margins. On Android the children give 50 (40 plus margins 8
			// and 2) + 50 + 50 + 0.5 = 150.5. Only this sum is truncated, to 150, before the
			// toolbar margin is added.
			var h = (int)SearchCriteriaLayout.Children.Sum(v => v.HeightRequest + v.Margin.Top + v.Margin.Bottom) + (SearchCriteriaLayout.Margin.Top + SearchCriteriaLayout.Margin.Bottom);
			// Width is proportional (1 means full width); y and height are absolute, placing the
			// panel under the top padding.
			lo.Children.Add(SearchCriteriaLayout, new Rectangle(0, ContentTopPadding, 1, h), AbsoluteLayoutFlags.WidthProportional);

			SearchCriteriaView = SearchCriteriaLayout;

			if (MetaPickers.Count > 0)
			{
				// After all pickers exist, the custom action gets one call with the first picker
				// so it can set up the initial picker state.
				if (App.CustomActions.SearchPickersItemSelectedCommand != null)
					App.CustomActions.SearchPickersItemSelectedCommand.Execute((MetaPickers[0], MetaPickersDict));
			}
		}

		/// <summary>
		/// With no remote catalog InitSearchUI builds no bars, so this only sets CurrentSource.
		/// </summary>
		void SetSearchSource(CatalogItemSource newSource)
		{
			foreach (var src in SearchSourceBoxViews.Keys)
			{
				SearchSourceBoxViews[src].IsVisible = (src == newSource);
			}

			CurrentSource = newSource;
		}

		CatalogPage GetSearchResultsOnboardingPage()
		{
			var page = new CatalogPage("shelf.search")
			{
				Title = LocalizedStrings.Search
			};

			return page;
		}

		void UpdateSearchResults()
		{
			// Reads the bar text each time, so every trigger searches for the current text.
			SearchPattern = SearchBar.Text;

			LoadCatalogPage(GetDynamicPage());
		}
	}
}
