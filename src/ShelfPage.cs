/*
 * Hosts one catalog page inside a page-viewer content view and layers it in an absolute layout
 * with an optional Forms-drawn toolbar, a tap-to-dismiss overlay, a side menu that slides in, and
 * a loading overlay. Init builds that layout and wires the menu and viewer events. OnAppearing
 * either refreshes the bound page or, when no page is bound, runs ReloadCatalogAndRootPage, which
 * retries the catalog load until a root page exists and then calls LoadCatalogPage.
 * LoadCatalogPage starts the viewer's load; OnContentViewLoaded ends the loading state when the
 * viewer reports its window loaded. Menu state is PageMenu.IsVisible plus two flags read by the
 * animation helpers, and item actions go through CatalogManager, UIManager and the store, login
 * and subscription managers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Services;
using Lanvaria.Utils;

namespace ValroVan
{
	// A container for the ShelfPageContentView
	// Also manages the menu
	public class ShelfPage : ContentPage
	{
		#region Bound properties

		/// <summary>
		/// Catalog page this shelf shows. Setting it also raises a change for Theme, because Theme
		/// is derived from the bound page's theme name.
		/// </summary>
		private CatalogPage _BoundPage = null;
		public CatalogPage BoundPage
		{
			get { return _BoundPage; }
			protected set
			{
				if (Equals(_BoundPage, value))
					return;
				
				_BoundPage = value;
				OnPropertyChanged("Theme");
				OnPropertyChanged("BoundPage");
			}	
		}
		
		/// <summary>
		/// Set from BoundPage only in OnContentViewLoaded, so it lags BoundPage while a newly bound
		/// page's content is still loading.
		/// </summary>
		private CatalogPage _LoadedPage = null;
		protected CatalogPage LoadedPage
		{
			get { return _LoadedPage; }
			private set
			{
				if (Equals(_LoadedPage, value))
					return;
				
				_LoadedPage = value;
				OnPropertyChanged("LoadedPage");
			}	
		}

		/// <summary>
		/// Source of pages for this shelf. GetRefreshedBoundPage, ReloadCatalogAndRootPage and
		/// page-link handling all read through it, so an override redirects all of them together.
		/// </summary>
		public virtual CatalogManager Catalog
		{
			get
			{
				return CatalogManager.RemoteCatalog;
			}
		}

		/// <summary>
		/// The default source used by the search engine.
		/// </summary>
		/// <value>The type of the source.</value>
		protected virtual CatalogItemSource SearchDefaultSource
		{
			get
			{
				return CatalogItemSource.All;
			}
		}

		/// <summary>
		/// Falls back to the default theme while no page is bound, as during the startup splash
		/// before ReloadCatalogAndRootPage binds the root page.
		/// </summary>
		public ThemeManager Theme
		{
			get
			{
				return BoundPage == null ? ThemeManager.DefaultTheme : ThemeManager.GetTheme(BoundPage.Theme);
			}
		}

		#endregion
		
		#region Lifecycle
		
		/// <summary>
		/// Created in InitToolbarButtons. It is placed in ToolbarItems only by
		/// UpdateToolbarButtons, and only while updatable items exist.
		/// </summary>
		protected ToolbarItem UpdatesAvailableToolbarItem = null;
		
		private bool _IsActive = false;
		public bool IsActive
		{
			get { return _IsActive; }
			private set
			{
				if (_IsActive == value)
					return;
				
				_IsActive = value;
				OnPropertyChanged("IsActive");
			}	
		}

		/// <summary>
		/// Starts true and is cleared at the end of the first OnAppearing.
		/// </summary>
		private bool _IsNew = true;
		public bool IsNew
		{
			get { return _IsNew; }
			private set
			{
				if (_IsNew == value)
					return;
				
				_IsNew = value;
				OnPropertyChanged("IsNew");
			}	
		}

		public NavigationPage NavigationPage
		{
			get
			{
				if (UIManager.Current == null)
					return null;
				return UIManager.Current.NavigationPage;
			}
		}
		
		/// <summary>
		/// One-shot flag. OnAppearing clears it after using it, and SetRefreshOnAppearing sets it
		/// again so that the next appearance reloads the page.
		/// </summary>
		private bool _AutoLoadPageOnAppearing = true;
		protected bool AutoLoadPageOnAppearing
		{
			get { return _AutoLoadPageOnAppearing; }
			set
			{
				if (_AutoLoadPageOnAppearing == value)
					return;
				
				_AutoLoadPageOnAppearing = value;
				OnPropertyChanged("AutoLoadPageOnAppearing");
			}	
		}

		#endregion

		#region Initialization

		/// <summary>
		/// The flow direction is set before Init so that the views Init creates inherit the current
		/// direction.
		/// </summary>
		public ShelfPage(CatalogPage page = null)
		{
			FlowDirection = App.CurrentFlowDirection;
			Init(page);
		}

		/// <summary>
		/// Steps are ordered: the page and theme come first because the toolbar colors and fonts
		/// read Theme. The Forms toolbar views exist before UpdateToolbarButtons mirrors toolbar
		/// items into them. The menu and viewer exist before they are placed in the layout.
		/// </summary>
		protected virtual void Init(CatalogPage page)
		{
			BoundPage = page;
			if (page != null)
				Title = page.Title;
			ApplyTheme();

			// Read even when the Forms toolbar is off, because it also becomes the top padding of
			// PageViewerContainer further down.
			double formsToolbarHeight = UIManager.Current.FormsToolbarHeight;

			if (UIManager.Current.UseFormsToolbar)
			{
				// The page draws its own toolbar row, so the native navigation bar is hidden for
				// it.
				NavigationPage.SetHasNavigationBar(this, false);

				// Two equal star columns around an auto column keep the title centered, whatever
				// the widths of the back button and the action icons.
				FormsToolbar = new Grid()
				{
					ColumnDefinitions =
					{
						new ColumnDefinition() { Width = GridLength.Star },
						new ColumnDefinition() { Width = GridLength.Auto },
						new ColumnDefinition() { Width = GridLength.Star }
					},
					ColumnSpacing = 0,
					Padding = new Thickness(UIManager.Current.OsOverlaysPadding.Left + 10, 0, 10, 0),
					BackgroundColor = Theme.GetColor("navigationbar.background.color")
				};

				FormsBackButton = new Image()
				{
					Source = "toolbar_back.png",
					GestureRecognizers =
					{
						new TapGestureRecognizer()
						{
							Command = new Command(async () =>
							{
								await Navigation.PopAsync();
							})
						}
					},
					HorizontalOptions = LayoutOptions.Start,
					BackgroundColor = Color.Transparent
				};
				FormsToolbar.Children.Add(FormsBackButton, 0, 0);

				FormsTitleLabel = new Label()
				{
					Text = Title,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					TextColor = Theme.GetColor("navigationbar.text.color")
				};
				// An empty font name keeps the platform font.
				if (Theme.GetString("navigationbar.font").Length > 0)
					FormsTitleLabel.FontFamily = Theme.GetString("navigationbar.font");
				int titleFontSize = Theme.GetInteger("navigationbar.font.size");
				// A missing or zero size in the theme falls back to 17.
				if (titleFontSize == 0)
					titleFontSize = 17;
				FormsTitleLabel.FontSize = titleFontSize;
				FormsToolbar.Children.Add(FormsTitleLabel, 1, 0);

				// Holds the icons copied from ToolbarItems. UpdateFormsToolbar clears and refills
				// it.
				FormsToolbarItems = new StackLayout()
				{
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.End,
					HeightRequest = formsToolbarHeight
				};
				FormsToolbar.Children.Add(FormsToolbarItems, 2, 0);
			}

			// Must run after the Forms toolbar views are built, because UpdateToolbarButtons ends
			// in UpdateFormsToolbar, which writes to the back button, title label and item stack.
			InitToolbarButtons();
			UpdateToolbarButtons();

			// Overlay between the viewer and the menu. UpdateDismisserViewVisibility fades it in
			// while the menu is open.
			DismisserView = new BoxView()
			{
				BackgroundColor = Color.FromRgba(0, 0, 0, 60),
				IsVisible = false
			};
			// A tap, a desktop click and a right swipe on the overlay each close the menu with
			// animation.
			DismisserView.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command(async () =>
				{
					await SetPageMenuVisible(false, true);
				})
			});
			DismisserView.GestureRecognizers.Add(new ClickGestureRecognizer()
			{
				Command = new Command(async () =>
				{
					await SetPageMenuVisible(false, true);
				})
			});
			DismisserView.Effects.Add(new SwipeRecognizerEffect()
			{
				SwipeRightCommand = new Command(async () =>
				{
					await SetPageMenuVisible(false, true);
				})
			});

			// The menu is 280 wide and starts hidden. LayoutInterface later translates it off the
			// right edge or onto the screen.
			PageMenu = new ShelfMenuView(this) { WidthRequest = 280, IsVisible = false };

			// Waits before hiding the menu so the tap registers. The profile page opens only when
			// a user is signed in and a login manager exists.
			PageMenu.TappedButtonAccount += async (object sender, EventArgs e) => {
				await Task.Delay(defaultHideMenuDelay);
				await SetPageMenuVisible(false, true);
				if (!string.IsNullOrEmpty(LoginManager.CurrentUser) && LoginManager.Current != null)
					await LoginManager.Current.DisplayUserProfilePageAsync();
			};

			PageMenu.TappedButtonLogin += async (object sender, EventArgs e) => {
				await Task.Delay(defaultHideMenuDelay);
				await SetPageMenuVisible(false, true);
				await LoginManager.Current?.DisplayLoginPageAsync();
			};

			PageMenu.TappedButtonLogout += async (object sender, EventArgs e) => {
				// Passing the delay to SetPageMenuVisible records the pending hide in the Was/Will
				// flags before the wait. The account and login handlers instead wait before
				// calling it.
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				await LoginManager.Current?.DisplayLogoutPageAsync();
			};

			// The short pause after the menu closes comes before popping back to the root page.
			PageMenu.TappedButtonHome += async (object sender, EventArgs e) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				await Task.Delay(10);
				await UIManager.Current.PopToRootPage(true);
			};

			// If the library walkthrough has not been shown yet, the menu closes first and the
			// walkthrough runs. Otherwise the menu stays open while the library page is pushed,
			// and the menu is hidden only afterwards.
			PageMenu.TappedButtonLibrary += async (object sender, EventArgs e) => {
				if (WalkthroughsManager.Library != null && !WalkthroughsManager.Current.GetWalkthroughAlreadyDisplayed(WalkthroughsManager.Library))
				{
					await SetPageMenuVisible(false, true, defaultHideMenuDelay);
					await WalkthroughsManager.Current.DisplayWalkthroughAsync(WalkthroughsManager.Library, true);
				}
				else
				{
					await Task.Delay(defaultHideMenuDelay);
					// Keeps the coming disappearance, caused by pushing the library page, from
					// hiding the menu in OnUIViewWillDisappear.
					_dontHideMenuOnceOnDisappear = true;
				}
				await UIManager.Current.PresentLibraryDevicePage(true);
				await SetPageMenuVisible(false, true);
			};

			// Tracks the old and new codes before App.CurrentLocalization is overwritten. It then
			// updates the flow direction and broadcasts LocalizationChanged, which OnAppearing's
			// subscription turns into a toolbar update and a page refresh.
			PageMenu.TappedButtonLocalization += async (object sender, string newLocalizationCode) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				Analytics.Current.TrackEvent("change_language", new Dictionary<string, string>() { { "languageCode", newLocalizationCode }, { "previous_languageCode", App.CurrentLocalization } });
				App.CurrentLocalization = newLocalizationCode;
				FlowDirection = App.CurrentFlowDirection;
				// Re-applies the menu bounds that Init set, after the flow direction has changed.
				AbsoluteLayout.SetLayoutBounds(PageMenu, new Rectangle(1, 0, PageMenu.WidthRequest, 1));
				Notifications.SendMessage(Notifications.Message.LocalizationChanged, null, Notifications.MessageParameters.Empty);
			};

			// Purges the web cache and swaps in a fresh page viewer before the catalog and root
			// page reload. The new viewer starts at opacity 0 until its load event fades it in.
			PageMenu.TappedButtonSync += async (object sender, EventArgs e) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				await Task.Delay(10);
				App.PurgeWebCache();
				PageViewer = GetNewPageViewer();
				PageViewerContainer.Content = PageViewer;
				PageViewer.Presented();
				await UIManager.Current.ReloadCatalogAndRootPage(true);
			};

			PageMenu.TappedButtonLink += async (object sender, string url) => {
				await OpenExternalLink(url);
			};

			// Neither About nor Settings hides the menu here, because ShowModal closes it.
			PageMenu.TappedButtonAbout += async (object sender, EventArgs e) => {
				await Task.Delay(10);
				await ShowModal(new ShelfAboutView(this), LocalizedStrings.About);
			};

			PageMenu.TappedButtonSettings += async (object sender, EventArgs e) => {
				await Task.Delay(10);
				await ShowModal(new ShelfSettingsView(this), LocalizedStrings.Settings, true);
			};

			PageMenu.TappedButtonRedeemCouponCode += async (object sender, EventArgs e) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				await RedeemCouponCode(true);
			};

			PageMenu.TappedButtonRestorePurchases += async (object sender, EventArgs e) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				await RestorePurchases();
			};

			// With a custom action on phones, the menu stays open while the action presents its
			// screen; it is then hidden without animation after 500 ms. On other idioms the hide
			// animation starts and the action runs. Without a custom action, ManageSubscription is
			// used.
			PageMenu.TappedButtonManageSubscription += async (object sender, EventArgs e) => {
				if (App.CustomActions.ManageSubscriptions != null)
				{
					if (Device.Idiom == TargetIdiom.Phone)
					{
						await Task.Delay(10);
						_dontHideMenuOnceOnDisappear = true;
						App.CustomActions.ManageSubscriptions.Execute((LocalizedStrings.ManageSubscription, this));
						await Task.Delay(500);
						await SetPageMenuVisible(false);
					}
					else
					{
						SetPageMenuVisible(false, true, defaultHideMenuDelay);
						App.CustomActions.ManageSubscriptions.Execute((LocalizedStrings.ManageSubscription, this));
					}
				}
				else
				{
					await Task.Delay(10);
					await ManageSubscription();
				}
			};

			// The share link and text start from defaults. On iOS and Android they are replaced by
			// the catalog metadata key for that store, and the default link is kept when the
			// catalog or the key is missing.
			PageMenu.TappedButtonShare += async (object sender, EventArgs e) => {
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
				string shareLink = "https://www.app-publisher.example";
				string shareText = LocalizedStrings.AppTitle;
				var metadataKeys = CatalogManager.RemoteCatalog?.GetItemMetadataKeys();
				if (Device.RuntimePlatform == Device.iOS)
				{
					shareLink = metadataKeys?.FirstOrDefault(k => k.Name.Equals("sharelink-appstore"))?.LocalizedName ?? shareLink;
					shareText = string.Format(LocalizedStrings.ShareAppTextAppStore, LocalizedStrings.AppTitle);
				}
				else if (Device.RuntimePlatform == Device.Android)
				{
					shareLink = metadataKeys?.FirstOrDefault(k => k.Name.Equals("sharelink-googleplay"))?.LocalizedName ?? shareLink;
					shareText = string.Format(LocalizedStrings.ShareAppTextGooglePlay, LocalizedStrings.AppTitle);
				}
				await Share.RequestAsync(new ShareTextRequest() { Uri = shareLink, Text = shareText });
			};

			// Created after the menu and before the layout, which places it inside
			// PageViewerContainer.
			PageViewer = GetNewPageViewer();

			// Topmost layer. It is input-transparent, so it takes no touches itself while it shows
			// the loader.
			LoaderView = new ContentView()
			{
				Content = new ShelfLoaderView(this),
				InputTransparent = true
			};

			// Children added later draw above earlier ones. From bottom to top the order is
			// viewer, toolbar, dismisser, menu, loader, so the open menu covers the toolbar and
			// the loader covers everything.
			var layout = new AbsoluteLayout();
			PageViewerContainer = new ContentView()
			{
				Padding = new Thickness(0, formsToolbarHeight, 0, 0),
				Content = PageViewer
			};
			layout.Children.Add(PageViewerContainer);
			if (UIManager.Current.UseFormsToolbar)
			{
				layout.Children.Add(FormsToolbar);
				// Full width (proportional 1) at the top, with an absolute height of
				// formsToolbarHeight.
				AbsoluteLayout.SetLayoutBounds(FormsToolbar, new Rectangle(0, 0, 1, formsToolbarHeight));
				AbsoluteLayout.SetLayoutFlags(FormsToolbar, AbsoluteLayoutFlags.WidthProportional);
			}
			layout.Children.Add(DismisserView);
			layout.Children.Add(PageMenu);
			layout.Children.Add(LoaderView);

			AbsoluteLayout.SetLayoutBounds(PageViewerContainer, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(PageViewerContainer, AbsoluteLayoutFlags.All);
			// Proportional X of 1 anchors the menu at the right edge, with an absolute width of
			// 280 and full proportional height. LayoutInterface then shifts it by its width to
			// hide it.
			AbsoluteLayout.SetLayoutBounds(PageMenu, new Rectangle(1, 0, PageMenu.WidthRequest, 1));
			AbsoluteLayout.SetLayoutFlags(PageMenu, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.HeightProportional);
			AbsoluteLayout.SetLayoutBounds(DismisserView, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(DismisserView, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(LoaderView, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(LoaderView, AbsoluteLayoutFlags.All);

			Content = layout;

			// With no page bound, the native bar stays hidden during the splash.
			if (BoundPage == null)
				SetNavigationBarVisible(false);
			// On a first Init this returns at once, because _IsLoading starts true.
			SetLoading(true);
		}

		#endregion

		#region Page viewer

		/// <summary>
		/// Swapping this container's Content is how a rebuilt viewer replaces the current one.
		/// </summary>
		private ContentView PageViewerContainer;

		private ShelfPageContentView _PageViewer = null;
		public ShelfPageContentView PageViewer
		{
			get { return _PageViewer; }
			protected set
			{
				if (Equals(_PageViewer, value))
					return;
				
				_PageViewer = value;
				OnPropertyChanged("PageViewer");
			}	
		}
		
		/// <summary>
		/// Each viewer starts at opacity 0, and OnContentViewLoaded fades it to 1. Its events are
		/// wired to this page's handlers, so a rebuilt viewer behaves like the first one.
		/// </summary>
		protected virtual ShelfPageContentView GetNewPageViewer()
		{
			var newPageViewer = new ShelfPageContentView(this)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Opacity = 0
			};
			
			// The viewer's window-load event is what ends the loading state started by
			// LoadCatalogPage.
			newPageViewer.OnWindowLoad += async (sender, e) => {
				await OnContentViewLoaded();
			};
			
			newPageViewer.OnRedeemCouponCode += async (object sender, EventArgs e) => {
				await RedeemCouponCode(true);
			};
			
			newPageViewer.OnStartSubscription += async (object sender, string e) => {
				await StartSubscription(e);
			};
			newPageViewer.OnDisplayAboutScreen += async (object sender, EventArgs e) => {
				await ShowModal(new ShelfAboutView(this), LocalizedStrings.About);
			};
			newPageViewer.OnPageLinkClicked += OnPageLinkClicked;
			newPageViewer.OnDetailLinkClicked += OnDetailLinkClicked;
			newPageViewer.OnActionLinkClicked += OnActionLinkClicked;
			newPageViewer.OnOpenItemActionsMenu += OnOpenItemActionsMenu;

			AbsoluteLayout.SetLayoutBounds(newPageViewer, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(newPageViewer, AbsoluteLayoutFlags.SizeProportional);

			return newPageViewer;
		}
		
		/// <summary>
		/// Applies the theme app-wide, then to the navigation bar and the page background. The
		/// custom ApplyPageTheme action runs last, after all the built-in theming.
		/// </summary>
		public void ApplyTheme()
		{
			App.SetTheme(Theme);
			if (NavigationPage != null)
			{
				if (Device.RuntimePlatform != Device.iOS)
				{
					// Empty color strings in the theme leave the current bar colors unchanged.
					if (Theme.GetColorAsString("navigationbar.text.color").Length > 0)
						NavigationPage.BarTextColor = Theme.GetColor("navigationbar.text.color");
					if (Theme.GetColorAsString("navigationbar.background.color").Length > 0)
						NavigationPage.BarBackgroundColor = Theme.GetColor("navigationbar.background.color");
				}

				if (App.CurrentIdiom == App.Idiom.Shelf)
				{
					if (BoundPage != null)
					{
						// The title logo is set only for the catalog's root page in the Shelf
						// idiom, and only when the image file loads.
						if (Catalog?.GetRootPage()?.Id == BoundPage?.Id)
						{
							// The logo is set only when the theme names a picture and the file
							// reads into an image.
							string navBarLogoPath = Theme.GetPicture("navigationbar.logo.home.picture");
							if (!string.IsNullOrWhiteSpace(navBarLogoPath))
							{
                                var logoImage = FileManager.ReadLocalImage(navBarLogoPath);
                                if (logoImage != null)
                                {
                                    // An auto column holds the 35-high logo and a star column
                                    // takes the remaining width, so the logo sits at the left of
                                    // the title area.
                                    NavigationPage.SetTitleView(this, new Grid() { ColumnDefinitions = { new ColumnDefinition() { Width = GridLength.Auto }, new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) } }, Margin = new Thickness(2, 0, 20, 0), Padding = 0, ColumnSpacing = 0, RowSpacing = 0, Children = { new Image() { Source = logoImage, Margin = 0, VerticalOptions = LayoutOptions.Center, HeightRequest = 35 } } });
                                }
							}
						}
					}
				}

			}
			
			// A page with no bound page and a themed splash color shows the splash color on both
			// the page and the navigation page.
			if (BoundPage == null && !string.IsNullOrEmpty(Theme.GetColorAsString("splash.background.color.start")))
			{
				if (NavigationPage != null)
					NavigationPage.BackgroundColor = Theme.GetColor("splash.background.color.start");
				this.BackgroundColor = Theme.GetColor("splash.background.color.start");
			}
			else
			{
				// In the Shelf idiom, the home background color applies only to the catalog's root
				// page; other pages use background.color.
				if (App.CurrentIdiom == App.Idiom.Shelf && !string.IsNullOrEmpty(Theme.GetColorAsString("home.background.color")))
				{
					// This branch is reached with a null BoundPage only when the splash color
					// is empty; a null BoundPage uses the regular background color.
					if (BoundPage != null && CatalogManager.RemoteCatalog?.GetRootPage()?.Id == BoundPage.Id)
					{
						this.BackgroundColor = Theme.GetColor("home.background.color");
					}
					else
					{
						this.BackgroundColor = Theme.GetColor("background.color");
					}
				}
				else
				{
					this.BackgroundColor = Theme.GetColor("background.color");
				}

				if (NavigationPage != null)
					NavigationPage.BackgroundColor = Theme.GetColor("background.color");

				if (string.IsNullOrEmpty(Theme.GetPicture("background.picture")))
				{
					BackgroundImage = null;
				}
				else
				{
					// Android takes a resource name derived from the path. For example,
					// "/android_asset/img/bg.png" becomes "img/bg.png", then "img_bg.png", then
					// "img_bg_png", and finally "img_bg_png.xml".
					if (Device.RuntimePlatform == Device.Android)
						BackgroundImage = Theme.GetPicture("background.picture").Replace("/android_asset/", "").Replace("/", "_").Replace(".", "_") + ".xml";
					else
						BackgroundImage = Theme.GetPicture("background.picture");
				}
			}
			if (App.CustomActions.ApplyPageTheme != null)
				App.CustomActions.ApplyPageTheme.Execute(Theme);
		}
		
		/// <summary>
		/// Priorities order the icons in the Forms toolbar: updates at 0, search at 90, menu at
		/// 100. Every command ignores taps while IsLoading is true, so the menu cannot open over
		/// the loader.
		/// </summary>
		protected virtual void InitToolbarButtons()
		{
			var menuButton = new ToolbarItem()
			{
				IconImageSource = Device.RuntimePlatform == Device.Android ? "ic_menu_black_24dp.png" : FileManager.GetImagePath("toolbar_menu.png"),
				Priority = 100,
				Command = new Command(async () =>
				{
					if (IsLoading)
						return;
					await SetPageMenuVisible(!PageMenu.IsVisible, true);
				})
			};
			AutomationProperties.SetName(menuButton, "Menu");
			this.ToolbarItems.Add(menuButton);

			// Search is added only when the config enables it, and it opens with
			// SearchDefaultSource.
			if (App.Config.Shelf.Search.Enabled)
			{
				var searchButton = new ToolbarItem()
				{
					IconImageSource = FileManager.GetImagePath("toolbar_find.png"),
					Priority = 90,
					Command = new Command(async () =>
					{
						if (IsLoading)
							return;
						var page = new ShelfSearchPage(SearchDefaultSource);
						await UIManager.Current.PushPage(page);
					})
				};
				AutomationProperties.SetName(searchButton, LocalizedStrings.Search);
				this.ToolbarItems.Add(searchButton);
			}

			UpdatesAvailableToolbarItem = new ToolbarItem()
			{
				IconImageSource = FileManager.GetImagePath("tabbar_library_updates.png"),
				Priority = 0,
				Command = new Command(async () =>
				{
					if (IsLoading)
						return;
					await UIManager.Current.PresentLibraryUpdatesPage();
				})
			};
			AutomationProperties.SetName(UpdatesAvailableToolbarItem, LocalizedStrings.Updates);
		}

		/// <summary>
		/// Requires a bound page. Only recent-items sections are re-rendered; each one is replaced
		/// in place through a script call with the section id as selector.
		/// </summary>
		public void UpdatePageSections()
		{
			foreach (var sectionGeneric in BoundPage.Sections)
			{
				if (sectionGeneric is CatalogPageSectionRecentItemsContainer)
				{
					var section = sectionGeneric as CatalogPageSectionRecentItemsContainer;
					var pageViewer = this.PageViewer;
					var sectionRendered = pageViewer.RenderSection(section);
					// Double quotes are escaped and newlines removed so the markup fits in a
					// double-quoted script string. For example, `<div class="a">` plus a newline
					// becomes `<div class=\"a\">`.
					string js = "ValroVan.updateSection(\"#" + section.Id + "\",\"" + sectionRendered.Replace("\"", "\\\"").Replace("\n", "") + "\");";
					pageViewer.ExecuteJavaScript(js);
				}
			}
		}

		/// <summary>
		/// The updates count is computed only when both the remote and the library catalog exist;
		/// otherwise it stays 0 and the item is removed. The label picks the singular form for 1
		/// and the plural form otherwise; for example, 3 updates uses UpdatesAvalableLabelN
		/// formatted with 3.
		/// </summary>
		protected virtual void UpdateToolbarButtons()
		{
			if (UpdatesAvailableToolbarItem != null)
			{
				int updatesCount = 0;
				if (CatalogManager.RemoteCatalog != null && CatalogManager.LibraryCatalog != null)
				{
					updatesCount = CatalogManager.GetUpdatableItemsIds().Count;
				}

				// The Contains checks keep the item from being added twice or removed when absent.
				if (updatesCount > 0 && !this.ToolbarItems.Contains(UpdatesAvailableToolbarItem))
					this.ToolbarItems.Add(UpdatesAvailableToolbarItem);
				else if (updatesCount == 0 && this.ToolbarItems.Contains(UpdatesAvailableToolbarItem))
					this.ToolbarItems.Remove(UpdatesAvailableToolbarItem);

				if (updatesCount > 0)
				{
					UpdatesAvailableToolbarItem.Text = string.Format(updatesCount == 1 ? LocalizedStrings.UpdatesAvalableLabel1 : LocalizedStrings.UpdatesAvalableLabelN, updatesCount);
					AutomationProperties.SetName(UpdatesAvailableToolbarItem, UpdatesAvailableToolbarItem.Text);
				}
			}

			UpdateFormsToolbar();
		}

		/// <summary>
		/// Mirrors the native toolbar state into the Forms toolbar. It returns at once when the
		/// Forms toolbar is not in use, since its views do not exist then.
		/// </summary>
		protected void UpdateFormsToolbar()
		{
			if (!UIManager.Current.UseFormsToolbar)
				return;

			// The back button is hidden only when this page is the bottom of the navigation stack.
			FormsBackButton.IsVisible = Navigation.NavigationStack.Count == 0 || Navigation.NavigationStack[0] != this;

			FormsTitleLabel.Text = this.Title;

			this.FormsToolbarItems.Children.Clear();
			// Icons are rebuilt in ascending priority, left to right: updates, search, menu. Each
			// icon reuses its toolbar item's command, so the IsLoading guards still apply.
			foreach (var toolbarItem in new List<ToolbarItem>(this.ToolbarItems).OrderBy(i => i.Priority))
			{
				FormsToolbarItems.Children.Add(new Image()
				{
					Source = toolbarItem.IconImageSource,
					VerticalOptions = LayoutOptions.FillAndExpand,
					WidthRequest = 35,
					GestureRecognizers =
					{
						new TapGestureRecognizer()
						{
							Command = toolbarItem.Command
						}
					}
				});
			}
		}
		#endregion
		
		#region Page menu
		
		/// <summary>
		/// Milliseconds to wait before menu-closing actions animate.
		/// </summary>
		private const int defaultHideMenuDelay = 100;

		private ShelfMenuView PageMenu;
		/// <summary>
		/// Was/Will are set by SetPageMenuVisible and read by LayoutInterface and
		/// UpdateDismisserViewVisibility during the same transition.
		/// </summary>
		private bool WasPageMenuVisible = false;
		private bool WillPageMenuVisible = false;
		private BoxView DismisserView;
		
		/// <summary>
		/// Places the viewer and menu for the target menu state. With the 280 width: open puts the
		/// viewer at -280 and the menu at 0; closed puts the viewer at 0 and the menu at 280, off
		/// the right edge. Right-to-left negates both, so the open viewer moves to +280. Animated
		/// moves take 250 ms; otherwise 0.
		/// </summary>
		protected async Task LayoutInterface(bool animated)
		{
			var EndPageViewerX = WillPageMenuVisible ? -(int)PageMenu.WidthRequest : 0;
			var EndPageMenuX = WillPageMenuVisible ? 0 : (int)PageMenu.WidthRequest;

			if (App.CurrentFlowDirection == FlowDirection.RightToLeft)
			{
				EndPageViewerX = -EndPageViewerX;
				EndPageMenuX = -EndPageMenuX;
			}
			
			var animationSpeed = Convert.ToUInt32(animated ? 250 : 0);
			var animationEasing = Easing.CubicOut;
			await Task.WhenAll(new List<Task<bool>>
			{
				PageViewer.TranslateTo(EndPageViewerX, 0, animationSpeed, animationEasing),
				PageMenu.TranslateTo(EndPageMenuX, 0, animationSpeed, animationEasing)
			});
		}

		/// <summary>
		/// Does nothing when the menu is already in the requested state. When showing, the menu is
		/// prepared and made visible before the animation so it slides in. When hiding, it stays
		/// visible until the slide ends. The optional delay runs after the flags are set and before
		/// the animation.
		/// </summary>
		public async Task SetPageMenuVisible(bool value, bool animated = false, int delay = 0)
		{
			if (value == PageMenu.IsVisible)
				return;
			
			WasPageMenuVisible = PageMenu.IsVisible;
			WillPageMenuVisible = value;

			// Prepare elements
			if (value) {
				PageMenu.WillShow ();
				PageMenu.Update();
				PageMenu.IsVisible = true;
			}
			
			// Animate the views
			if (delay > 0)
				await Task.Delay(delay);
			// The slide and the overlay fade run together. The overlay's 500 ms fade outlasts the
			// 250 ms slide.
			await Task.WhenAll(new List<Task> {
				LayoutInterface (animated),
				UpdateDismisserViewVisibility (animated)
			});
			
			// Finalize ending state
			PageMenu.IsVisible = value;
			WasPageMenuVisible = PageMenu.IsVisible;
		}
		
		/// <summary>
		/// On iPhone the menu stays in place while the popup is pushed; the flag stops the
		/// disappearance from hiding it, and it is hidden without animation afterwards. Elsewhere
		/// an open menu slides closed while the popup is pushed.
		/// </summary>
		public async Task ShowModal(ContentView view, string title, bool alwaysUseTitlebar = false)
		{
			var tasks = new List<Task>();
			bool isIPhone = (Device.Idiom == TargetIdiom.Phone && Device.OS == TargetPlatform.iOS);
			if (PageMenu.IsVisible && !isIPhone)
				tasks.Add(SetPageMenuVisible(false, true));
			else if(isIPhone)
				_dontHideMenuOnceOnDisappear = true;
			tasks.Add(UIManager.Current.PushPopup(view, title, alwaysUseTitlebar: alwaysUseTitlebar));
			await Task.WhenAll(tasks);
			if (PageMenu.IsVisible & isIPhone)
				await SetPageMenuVisible(false);
		}

		/// <summary>
		/// When animated, the overlay is made visible and fades from the start opacity to the end
		/// opacity, for example 0 to 1 when the menu opens or 1 to 0 when it closes. It stays
		/// visible only if the end opacity is above 0.
		/// </summary>
		protected async Task UpdateDismisserViewVisibility(bool animated)
		{
			var StartDismisserOpacity = WasPageMenuVisible ? 1 : 0;
			var EndDismisserOpacity = WillPageMenuVisible ? 1 : 0;

			if (animated)
			{
				DismisserView.Opacity = StartDismisserOpacity;
				DismisserView.IsVisible = true;
				await DismisserView.FadeTo(EndDismisserOpacity, 500, Easing.CubicOut);
			}
			else
			{
				DismisserView.Opacity = EndDismisserOpacity;
			}

			DismisserView.IsVisible = EndDismisserOpacity > 0;
		}
		
		#endregion

		#region Navigation bar

		public event EventHandler<bool> ShowNativeToolbarEvent;
		public event EventHandler<bool> HideNativeToolbarEvent;

		/// <summary>
		/// With the Forms toolbar the native bar is always hidden and no event is raised. Otherwise
		/// the bar is set and the matching show or hide event receives the animate flag.
		/// </summary>
		protected void SetNavigationBarVisible(bool value, bool animate = false)
		{
			if (UIManager.Current.UseFormsToolbar)
			{
				NavigationPage.SetHasNavigationBar(this, false);
				return;
			}
			
			NavigationPage.SetHasNavigationBar(this, value);

			if (ShowNativeToolbarEvent != null && value)
				ShowNativeToolbarEvent(this, animate);
			else if (HideNativeToolbarEvent != null && !value)
				HideNativeToolbarEvent(this, animate);
		}
		
		#endregion
		
		#region Page loading
		
		/// <summary>
		/// True between LoadCatalogPage and OnContentViewLoaded. The one-second timer in
		/// LoadCatalogPage reads it to decide whether to show the loader.
		/// </summary>
		private bool _loadingContentForPage = false;

		/// <summary>
		/// Optionally swaps in a new viewer, then reloads the bound page from the catalog by id. If
		/// nothing is bound or the catalog no longer has the page, LoadCatalogPage returns without
		/// change.
		/// </summary>
		public void RefreshPage(bool rebuildPageViewer = false)
		{
			if (rebuildPageViewer)
			{
				PageViewer = GetNewPageViewer();
				PageViewerContainer.Content = PageViewer;
				PageViewer.Presented();
			}
			LoadCatalogPage(GetRefreshedBoundPage());
		}
		
		/// <summary>
		/// Startup sequence. It first retries until a remote catalog loads and has a root page. It
		/// then runs the maintenance and app-update checks, price caching, LMS resources, extras,
		/// startup completion, login restore, subscription status and the restorables list, and
		/// only then loads the page, the onboarding walkthrough and any mandatory login.
		/// </summary>
		public async Task ReloadCatalogAndRootPage()
		{
			if (App.Config.Shelf.InAppPurchases.Enabled)
				await NativeStoreManager.InitStore(false);
			
			PageViewer.Opacity = 0;
			
			SetLoading(true);
			SetNavigationBarVisible(false);
			
			bool startupCompleted = false;
			string lastStartupError = "";
			CatalogPage rootCatalogPage = null;
			
			// Each pass resets its result and error. The loop ends only on a root page or a
			// non-remote catalog; each failure shows an alert whose only button is Retry.
			while (!startupCompleted)
			{
				SetLoading(true);
				
				rootCatalogPage = null;
				lastStartupError = "";
				
				if (Catalog.IsRemote)
				{
					if (await Task.Run(() => Catalog.Load()))
					{
						// Keeps the app's language if the catalog offers it; otherwise it uses the
						// first in the catalog's priority list. For example, with "fr" current and
						// only "en" and "de" offered in that order, the app switches to "en".
						if(Catalog.GetAvailableLocalizations().Where(loc => loc.Code == App.CurrentLocalization).Count() >= 1)
							Catalog.CurrentLocalization = App.CurrentLocalization;
						else
							App.CurrentLocalization = Catalog.LocalizationsPriority.ElementAt(0);

						UpdateToolbarButtons();
						
						rootCatalogPage = Catalog.GetRootPage();
						if (rootCatalogPage == null)
						{
							lastStartupError = "Cannot find root catalog page";
						}
					}
					else
					{
						lastStartupError = Catalog.LoadErrorMessage;
					}
				}
				else
				{
					// A non-remote catalog leaves rootCatalogPage null, and the page is later
					// taken from the bound page instead.
					break;
				}
				
				if (rootCatalogPage != null)
					break;
				
				// The loader is hidden so the alert is visible.
				SetLoading(false);
				
				var title = LocalizedStrings.Error;
				var message = lastStartupError;
				// An error of the form "Title\n\nBody" becomes the alert title "Title" with the
				// message "Body". Any parts after the second are dropped.
				if (lastStartupError.Contains("\n\n"))
				{
					var parts = Regex.Split(lastStartupError, "\n\n");
					title = parts[0];
					message = parts[1];
				}

				await UIManager.Current.DisplayAlertAsync(title, message, LocalizedStrings.Retry);
			}

			string maintenanceMessage;
			// During maintenance, after the alert, the whole sequence starts again and this call
			// returns without loading a page.
			if (App.CurrentIdiom == App.Idiom.Shelf && CatalogManager.RemoteCatalog != null && CatalogManager.RemoteCatalog.CheckForMaintenance(out maintenanceMessage))
			{
				await DisplayAlert(null, maintenanceMessage, LocalizedStrings.OK);
				ReloadCatalogAndRootPage();
				return;
			}

			if (App.CurrentIdiom == App.Idiom.Shelf && CatalogManager.RemoteCatalog != null)
			{
				var updateInfo = await CatalogManager.RemoteCatalog.CheckForAppUpdate();
				if (updateInfo.AvailableVersion && !string.IsNullOrEmpty(updateInfo.AvailableVersionURL))
				{
					// A mandatory update restarts the sequence, opens the update link and returns,
					// so this call loads no page. An optional update only asks, then continues
					// startup.
					if (updateInfo.AvailableVersionMandatory)
					{
						await DisplayAlert(LocalizedStrings.AppMandatoryUpdateAvailable, string.Format(LocalizedStrings.AppMandatoryUpdateAvailableExplanation, LocalizedStrings.AppTitle), LocalizedStrings.Update);
						ReloadCatalogAndRootPage();
						await UIManager.Current.LaunchBrowser(updateInfo.AvailableVersionURL);
						return;
					}
					else if (await UIManager.Current.ConfirmAsync(LocalizedStrings.AppUpdateAvailable, string.Format(LocalizedStrings.AppUpdateAvailableExplanation, LocalizedStrings.AppTitle), LocalizedStrings.Update, LocalizedStrings.NotNow))
					{
						await UIManager.Current.LaunchBrowser(updateInfo.AvailableVersionURL);
					}
				}
			}

			Task cacheLocalizedPricesTask = null;
			// Prices are cached only for a catalog loaded from the network on a device that can
			// make payments. The caching runs in the background and is awaited further down,
			// before the page loads.
			if (Catalog.IsRemote && Catalog is RemoteCatalogManager && ((RemoteCatalogManager)Catalog).IsLoadedFromNetwork && NativeStoreManager.Current != null && (await NativeStoreManager.Current.CanMakePayments()))
			{
				cacheLocalizedPricesTask = Task.Run(async () => {
					await CatalogManager.CacheLocalizedPrices();
				});
			}

			// Loops until the LMS resources fetch without an exception. Each failure shows its
			// message with a Retry button.
			if (App.Config.Shelf.LMS.Enabled)
			{
				if (CatalogManager.RemoteCatalog?.IsLoadedFromNetwork == true)
				{
					// Retry until server params are OK
					while (true)
					{
						try
						{
							await ValroVan.LMS.LmsService.Current.FetchRemoteResources();
						}
						catch (Exception e)
						{
							await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.Retry);
							continue;
						}

						break;
					}
				}
			}
			
			// Load extras
			if (App.CurrentIdiom == App.Idiom.Shelf && App.CustomActions.LoadExtrasCommand != null)
			{
				while (true)
				{
					try
					{
						await App.CustomActions.LoadExtrasCommand.ExecuteAsync(this);
					}
					catch (Exception e)
					{
						await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.Retry);
						continue;
					}

					break;
				}
			}
			
			if (!App.StartupCompleted)
			{
				await App.OnStartupCompleted();
			}

			if (LoginManager.Enabled)
			{
				// Errors from restoring a saved login are swallowed so startup continues signed
				// out.
				try
				{
					await LoginManager.Current?.RestoreSavedLogin(false);
				}
				catch (Exception)
				{
				}
			}
			
			if (SubscriptionsManager.Enabled)
			{
				await SubscriptionsManager.Current.UpdateSubscriptionStatus();
			}

			await CatalogManager.UpdateRestorablesList();

			if (cacheLocalizedPricesTask != null && !cacheLocalizedPricesTask.IsCompleted) {
				await cacheLocalizedPricesTask;
			}
			
			if (Device.RuntimePlatform == Device.iOS)
			{
				// This is a filthy hack.
				// Without this, the nav bar will show itself sliding on the iPad.
				SetNavigationBarVisible(true);
				SetNavigationBarVisible(false);
			}
			
			// Covers the non-remote path, where the loop left no root page.
			if (rootCatalogPage == null)
				rootCatalogPage = GetRefreshedBoundPage();
			LoadCatalogPage(rootCatalogPage);

			if (WalkthroughsManager.Onboarding != null)
				await WalkthroughsManager.Current.DisplayWalkthroughAsync(WalkthroughsManager.Onboarding);


			if (LoginManager.Mandatory && string.IsNullOrEmpty(LoginManager.CurrentUser))
				await LoginManager.Current?.DisplayLoginPageAsync();

			if (!App.OnboardingCompleted)
			{
				await App.OnOnboardingCompleted();
			}
		}
		
		/// <summary>
		/// A null page is ignored. Binding, title, theme and toolbar are updated before the viewer
		/// starts loading. The one-shot timer shows the loader only if loading is still in progress
		/// after a second, so faster loads never show it.
		/// </summary>
		public void LoadCatalogPage(CatalogPage page)
		{
			if (page == null)
				return;
			
			BoundPage = page;
			Title = page.Title;
			ApplyTheme();
			UpdateToolbarButtons();

			_loadingContentForPage = true;
			PageViewer.ContentTopPadding = ContentViewContentTopPadding;
			PageViewer.LoadContentForPage(page, true);
			// Returning false runs the timer once. By then, OnContentViewLoaded may have cleared
			// the flag, and the timer does nothing.
			Device.StartTimer(TimeSpan.FromMilliseconds(1000), () => {
				if (!_loadingContentForPage)
					return false;
				SetLoading(true);
				PageViewer.Opacity = 0.001;
				return false;
			});
		}
		
		/// <summary>
		/// Returns a fresh copy of the bound page from the catalog, or null if nothing is bound.
		/// </summary>
		protected virtual CatalogPage GetRefreshedBoundPage()
		{
			if (BoundPage == null)
				return null;
			
			return Catalog.GetPage(BoundPage.Id);
		}

		/// <summary>
		/// Does nothing when the state is unchanged. When showing, it rebuilds the loader content
		/// if OnContentViewLoaded discarded the splash, and shows the widget only if
		/// UseLoaderWidget is true. When hiding, the widget is switched off and the view hidden,
		/// with opacity reset to 1 for the next show.
		/// </summary>
		public void SetLoading(bool value)
		{
			if (IsLoading == value)
				return;
			
			IsLoading = value;
			var loaderContent = LoaderView.Content as ShelfLoaderView;
			if (value)
			{
				if (loaderContent == null)
				{
					LoaderView.Opacity = 1;
					LoaderView.IsVisible = true;
					LoaderView.Content = loaderContent = new ShelfLoaderView(this);
				}
				loaderContent.loaderVisible = UseLoaderWidget;
				LoaderView.Opacity = 1;
				LoaderView.IsVisible = true;
			}
			else
			{
				if (loaderContent != null)
					loaderContent.loaderVisible = false;
				LoaderView.IsVisible = false;
				LoaderView.Opacity = 1;
			}
		}
		
		/// <summary>
		/// Marks the bound page as loaded and clears the flag so the pending timer does nothing. It
		/// then shows the bar, hides the loader, places the views for the current menu state
		/// without animation, fades the viewer in over 150 ms, and tells UIManager the page is
		/// loaded.
		/// </summary>
		protected async virtual Task OnContentViewLoaded()
		{
			LoadedPage = BoundPage;
			_loadingContentForPage = false;

			SetNavigationBarVisible(true);
			SetLoading(false);
			
			await LayoutInterface(false);
			await PageViewer.FadeTo(1, 150);

			// A splash loader is dropped after the first load, so later SetLoading calls build a
			// plain ShelfLoaderView.
			var loaderContent = LoaderView.Content as ShelfLoaderView;
			if (loaderContent != null && loaderContent.IsSplash)
			{
				LoaderView.Content = null;
			}

			await UIManager.Current.OnPageLoaded(this);
		}
		#endregion
		
		#region Content page view overrides & events
		
		/// <summary>
		/// Item1 is the target page id and Item2 the replace flag. A missing page is ignored.
		/// PushShelfPage receives the negated flag, and when Item2 is true this page is then
		/// removed from the stack so the linked page takes its place.
		/// </summary>
		private async void OnPageLinkClicked(object sender, (string, bool) args)
		{
			var linkedPage = Catalog.GetPage(args.Item1);
			if (linkedPage == null)
				return;
			await UIManager.Current.PushShelfPage(linkedPage, !args.Item2);
			if (args.Item2)
				Navigation.RemovePage(this);
		}

		private async void OnDetailLinkClicked(object sender, string destItemId)
		{
			var item = CatalogManager.GetItem(destItemId);
			if (item == null)
				return;
			await PresentItemDetail(item);
		}

		/// <summary>
		/// The item may be null here; PerformItemDefaultAction returns on null.
		/// </summary>
		private void OnActionLinkClicked(object sender, string itemId)
		{
			var item = CatalogManager.GetItem(itemId);
			PerformItemDefaultActionForPageViewer(item);
		}

		/// <summary>
		/// Builds an action sheet from the item's state. About is always offered. With an update
		/// available, Open and Update are added. For a readable item or installed sample, Open or
		/// ReadSample is added. Downloadable, restorable, unknown and locked items get only About
		/// and no remove option. Any other status shows no sheet.
		/// </summary>
		protected virtual async void OnOpenItemActionsMenu(object sender, string itemId)
		{
			var item = CatalogManager.GetItem(itemId);
			if (item == null)
				return;

			// When a sample is installed, the proof item replaces the original for remove, open
			// and update, while About still shows the original item. If the proof cannot be found,
			// the original is used.
			var trueItem = item;
			if (item.ProofInstalled)
				trueItem = CatalogManager.GetItem(item.ProofId) ?? item;

			var itemStatus = CatalogManager.GetItemStatus(item.Id, item);

			var buttons = new List<string> { LocalizedStrings.About };
			string destructiveOption = LocalizedStrings.RemoveFromLibrary;

			if (item.UpdateAvailable)
			{
				buttons.Add(LocalizedStrings.Open);
				buttons.Add(LocalizedStrings.Update);
			}
			else if (itemStatus == CatalogItem.Status.Readable || item.ProofInstalled)
			{
				buttons.Add(item.ProofInstalled ? LocalizedStrings.ReadSample : LocalizedStrings.Open);
			}
			else if (itemStatus == CatalogItem.Status.Downloadable || itemStatus == CatalogItem.Status.Restorable || itemStatus == CatalogItem.Status.Unknown || itemStatus == CatalogItem.Status.Locked)
			{
				destructiveOption = null;
			}
			else
				return;

			// A null destructive option shows no remove button, and action.Equals(null) is false,
			// so that branch cannot match.
			var action = await UIManager.Current.DisplayActionSheetAsync(item.Title, LocalizedStrings.Cancel, destructiveOption, buttons.ToArray());
			if (string.IsNullOrEmpty(action) || action.Equals(LocalizedStrings.Cancel))
				return;

			if (action.Equals(LocalizedStrings.About))
				await PresentItemDetail(item);
			else if (action.Equals(destructiveOption))
				RemoveItemFromLibrary(trueItem);
			else if (action.Equals(LocalizedStrings.Open) || action.Equals(LocalizedStrings.ReadSample))
				await PresentItemViewer(trueItem);
			else if (action.Equals(LocalizedStrings.Update))
				await FetchItem(trueItem);

		}
		
		/// <summary>
		/// Three paths: the legacy detail view with its button events wired here, a custom action,
		/// or the default detail view.
		/// </summary>
		public async Task PresentItemDetail(CatalogItem item)
		{
			if (App.Config.Shelf.UI.ItemDetail.UseLegacyView)
			{
				var detailView = new ShelfDetailView(item);
				detailView.OnActionButtonClicked += (object o, EventArgs e) =>
				{
					PerformItemDefaultAction(detailView.Item);
				};
				detailView.OnProofButtonClicked += (object o, EventArgs e) =>
				{
					PerformProofDefaultAction(detailView.Item);
				};
				detailView.OnRemoveButtonClicked += (object o, EventArgs e) =>
				{
					RemoveItemFromLibrary(detailView.Item);
				};
				await ShowModal(detailView, item.Title);
			}
			else if (App.CustomActions.PresentItemDetailFromPage != null)
			{
				App.CustomActions.PresentItemDetailFromPage.Execute((item, this));
			}
			else
			{
				var detailView = new ShelfItemDetailView(item, this);
				await ShowModal(detailView, "");
			}
		}

		/// <summary>
		/// Viewer launch errors are shown as an alert instead of propagating.
		/// </summary>
		public async Task PresentItemViewer(CatalogItem item)
		{
			try
			{
				await ViewerManager.LaunchViewer(item.Id);
			}
			catch (Exception e)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.OK);
			}
		}

		public string GetItemDefaultActionLabel(CatalogItem.Status status, string itemId, CatalogItem cachedItem = null)
		{
			return CatalogManager.GetItemDefaultActionLabel(status, itemId, cachedItem);
		}

		public virtual string GetItemDefaultActionLabelForPageViewer(CatalogItem.Status status, string itemId, CatalogItem cachedItem = null)
		{
			return GetItemDefaultActionLabel(status, itemId, cachedItem);
		}

		/// <summary>
		/// A stoppable fetch already running for the item or its proof turns the tap into a stop
		/// confirmation, and the method returns either way. Otherwise the status is computed and
		/// dispatched. Statuses without a case do nothing.
		/// </summary>
		public async void PerformItemDefaultAction(CatalogItem item)
		{
			if (item == null)
				return;
			
			var op = CatalogManager.GetCatalogItemCurrentOperation(item.Id);
			if (op == null && !string.IsNullOrEmpty(item.ProofId))
				op = CatalogManager.GetCatalogItemCurrentOperation(item.ProofId);
			if (op != null && op.Stoppable && (op is CatalogOperationFetchItemBase))
			{
				if (await UIManager.Current.ConfirmAsync(LocalizedStrings.AreYouSure, string.Format(LocalizedStrings.AreYouSureToStopFetch, item.Title), LocalizedStrings.Stop, LocalizedStrings.Cancel))
				{
					op.TryStop();
				}
				return;
			}

			// For a locked item, a successful subscription refresh also rebuilds the restorables
			// list before the status is read, so the item may no longer be locked.
			if (item.Locked && SubscriptionsManager.Enabled && await SubscriptionsManager.Current.UpdateSubscriptionStatus())
				await CatalogManager.UpdateRestorablesList();
			
			var status = CatalogManager.GetItemStatus(item.Id, item);
			switch (status)
			{
				case CatalogItem.Status.Downloadable:
				case CatalogItem.Status.Restorable:
					await FetchItem(item);
					break;
				case CatalogItem.Status.Purchasable:
					if(App.CustomActions.PurchaseItemFromPage != null)
						App.CustomActions.PurchaseItemFromPage.Execute((item, this));
					else
						await FetchItem(item);
					break;
				case CatalogItem.Status.Locked:
					if (WalkthroughsManager.Unlock != null)
						await WalkthroughsManager.Current.DisplayWalkthroughAsync(WalkthroughsManager.Unlock);

					Analytics.Current.TrackPage("unlock_options", item.Id);
					if (App.CustomActions.UnlockItemFromPage != null)
					{
						App.CustomActions.UnlockItemFromPage.Execute((item, this));
					}
					else
					{
						var unlockView = new ShelfUnlockView(item, this);
						await UIManager.Current.PushPopup(unlockView, item.Title, alwaysUseTitlebar: false);
					}
					break;
				case CatalogItem.Status.Readable:
					await PresentItemViewer(item);
					break;
			}
		}

		protected virtual void PerformItemDefaultActionForPageViewer(CatalogItem item)
		{
			PerformItemDefaultAction(item);
		}

		/// <summary>
		/// Only items with a proof id qualify. If samples require login, the user must confirm and
		/// complete the login, or the method returns. The proof item is then fetched or opened
		/// depending on its status.
		/// </summary>
		public virtual async void PerformProofDefaultAction(CatalogItem item)
		{
			if (item == null)
				return;

			if (String.IsNullOrWhiteSpace(item.ProofId))
				return;

			if (App.Config.Shelf.Auth.Login.RequiredFor.Proofs && String.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				if (await UIManager.Current.ConfirmAsync(LocalizedStrings.PleaseLoginToViewSamples, null, LocalizedStrings.Login, LocalizedStrings.Cancel))
				{
					if (!await (LoginManager.Current?.DisplayLoginPageAsync() ?? Task.FromResult(false)))
						return;
				}
				else
				{
					return;
				}
			}

			var proofItem = CatalogManager.GetItem(item.ProofId);
			if (proofItem == null)
				return;

			var itemStatus = CatalogManager.GetItemStatus(proofItem.Id, proofItem);
			if (itemStatus == CatalogItem.Status.Downloadable || itemStatus == CatalogItem.Status.Restorable)
				FetchItem(proofItem);
			else if (itemStatus == CatalogItem.Status.Readable)
				await PresentItemViewer(proofItem);
		}

		/// <summary>
		/// Asks for confirmation first; the explanation text appears only in the Shelf idiom. On
		/// macOS it waits 300 ms before the loading overlay appears. The item and its proof are
		/// each removed only if present in the library, on a worker thread.
		/// </summary>
		public async void RemoveItemFromLibrary(CatalogItem item)
		{
			if (await UIManager.Current.ConfirmAsync(LocalizedStrings.AreYouSure, App.CurrentIdiom == App.Idiom.Shelf ? string.Format(LocalizedStrings.RemoveFromLibraryExplanation, item.Title) : null, LocalizedStrings.RemoveFromLibrary, LocalizedStrings.Cancel))
			{
				if (Device.RuntimePlatform == Device.macOS)
					await Task.Delay(300);
				using (UIManager.Current.Loading(LocalizedStrings.RemoveFromLibrary))
				{
					await Task.Run(() => {
						if (CatalogManager.LibraryCatalog.IsItemAvailable(item.Id))
						{
							CatalogManager.LibraryCatalog.Remove(item.Id);
						}
						if (!String.IsNullOrEmpty(item.ProofId))
						{
							if (CatalogManager.LibraryCatalog.IsItemAvailable(item.ProofId))
							{
								CatalogManager.LibraryCatalog.Remove(item.ProofId);
							}
						}
						Analytics.Current.TrackEvent("remove_item", new Dictionary<string, string>() { { "itemId", item.Id }, { "sku", item.Sku } });
					});
				}
			}
		}

		/// <summary>
		/// Returns true once the fetch operations have started, not when they finish. Offline
		/// returns false with an alert. On cellular the user must always confirm. Otherwise a
		/// confirmation appears only when a title is given; its text uses the item title for one
		/// item and the count for several.
		/// </summary>
		public async Task<bool> FetchItems(List<CatalogItem> items, string ConfirmationDialogTitle = null)
		{
			if (!DeviceManager.InternetAvailable)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}
			
			if (DeviceManager.InternetAvailableViaCellular)
			{
				if (!await UIManager.Current.ConfirmAsync(LocalizedStrings.DownloadingOnMobileNetwork, LocalizedStrings.DownloadingOnMobileNetworkExplanation, LocalizedStrings.Continue, LocalizedStrings.Cancel))
					return false;
			}
			else if (!string.IsNullOrEmpty(ConfirmationDialogTitle))
			{
				string message = items.Count == 1 ? string.Format(LocalizedStrings.DoYouWantToDownloadXNow, items[0].Title) : string.Format(LocalizedStrings.DoYouWantToDownloadXItemsNow, items.Count);
				if (!await UIManager.Current.ConfirmAsync(ConfirmationDialogTitle, message, LocalizedStrings.DownloadNow, LocalizedStrings.DownloadLater))
					return false;
			}

			// One remote fetch operation per item. If TryRunOperations refuses them, its title and
			// message are shown as an alert.
			var ops = new List<CatalogOperation>();
			foreach(var item in items)
			{
				var op = new CatalogOperationFetchItemFromRemoteCatalog(item);
				ops.Add(op);
			}
			string dialogTitle, dialogMessage;
			if (!CatalogManager.TryRunOperations(ops, out dialogTitle, out dialogMessage))
			{
				await UIManager.Current.DisplayAlertAsync(dialogTitle, dialogMessage, LocalizedStrings.OK);
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Passes no confirmation title, so off cellular the fetch starts without asking.
		/// </summary>
		public async Task<bool> FetchItem(CatalogItem item)
		{
			return await FetchItems(new List<CatalogItem> { item }, null);
		}

		/// <summary>
		/// Restores store purchases, matches each one to a catalog item by SKU, records the receipt
		/// and authorizes the SKU. Items not yet in the library are collected for download.
		/// Subscriptions are restored from the same purchases. Receipt failures are counted, and
		/// after each one the user may Continue or Cancel the remaining purchases.
		/// </summary>
		public async Task RestorePurchases()
		{
			if (!DeviceManager.InternetAvailable)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return;
			}

			if (LoginManager.StrictMode && String.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				if (!await (LoginManager.Current?.DisplayLoginPageAsync() ?? Task.FromResult(false)))
					return;
			}

			List<PurchaseInfo> restoredPurchases = null;
			var downloadableItems = new List<CatalogItem>();
			var failedRestores = 0;
			var didRestoreSubscription = false;
			try
			{
				using (UIManager.Current.Loading(LocalizedStrings.RestorePurchases))
				{
					// Wait for loader to appear
					await Task.Delay(200);
					
					// The 200 ms wait before this call lets the loader show.
					restoredPurchases = await NativeStoreManager.Current.RestorePurchases();
					if (restoredPurchases != null && CatalogManager.RemoteCatalog != null)
					{
						var catalog = CatalogManager.RemoteCatalog;
						var allItems = catalog.GetAllItemsFromCatalog();
						foreach (var purchase in restoredPurchases)
						{
							// Takes the first item carrying the purchase's SKU. Purchases with no
							// matching item are skipped.
							var item = allItems.FirstOrDefault(x => { return x.HasSku(purchase.ProductId); });
							if (item != null)
							{
								try
								{
									await catalog.SetItemPurchaseReceipt(item, purchase.Receipt, null);
								}
								catch (Exception e)
								{
									failedRestores++;
									if (!await UIManager.Current.ConfirmAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.Continue, LocalizedStrings.Cancel))
										break;
									continue;
								}
								CatalogManager.SetProductAuthorization(new ProductAuth(item.Sku), true);
								Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, item.Id, Notifications.MessageParameters.Empty);
								if (!CatalogManager.LibraryCatalog.IsItemAvailable(item.Id))
									downloadableItems.Add(item);
							}
						}
					}

					if (restoredPurchases != null && SubscriptionsManager.Enabled)
					{
						if (await SubscriptionsManager.Current.RestorePurchases(restoredPurchases))
						{
							didRestoreSubscription = true;
							await CatalogManager.UpdateRestorablesList();
						}
					}
				}
			}
			catch (Exception e)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.OK);
			}
			
			// Null when the store returned nothing or an exception came before the result was
			// assigned; any error alert has already been shown.
			if (restoredPurchases == null)
				return;
			
			// Nothing to restore only when no receipt failed, no new item needs downloading and no
			// subscription was restored. For example, purchases that are all already in the
			// library give this message.
			if (failedRestores == 0 && downloadableItems.Count <= 0 && !didRestoreSubscription)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.RestorePurchasesNothingToRestore, null, LocalizedStrings.OK);
				return;
			}
			
			if (didRestoreSubscription)
			{
				Notifications.SendMessage(Notifications.Message.CatalogItemsAuthorizationsChanged, null, Notifications.MessageParameters.Empty);
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.SubscriptionRestoredSuccessfully, null, LocalizedStrings.OK);
			}

			// Downloads with a confirmation titled as completed. The library page opens only if
			// the downloads started and the library is enabled.
			if (downloadableItems.Count > 0 && await FetchItems(downloadableItems, LocalizedStrings.RestorePurchasesCompleted) && App.Config.Shelf.Library.Enabled)
				await UIManager.Current.PresentLibraryDevicePage(true);
		}

		/// <summary>
		/// Gates on coupons enabled, a remote catalog and internet. It shows the coupon walkthrough
		/// and requires login if needed. A custom UI, when required, takes over after popups close.
		/// Otherwise it prompts for a code, redeems it, resolves the SKUs to items and downloads
		/// those not already in the library.
		/// </summary>
		public async Task<bool> RedeemCouponCode(bool showUnlockedItemInLibrary = true)
		{
			if (!CouponsManager.Enabled)
				return false;
			
			if (CatalogManager.RemoteCatalog == null)
				return false;

			if (!DeviceManager.InternetAvailable)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}

			if (WalkthroughsManager.Coupon != null)
				await WalkthroughsManager.Current.DisplayWalkthroughAsync(WalkthroughsManager.Coupon);

			if (CouponsManager.IsLoginRequired() && String.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				if (!await (LoginManager.Current?.DisplayLoginPageAsync() ?? Task.FromResult(false)))
					return false;
			}

			if (CouponsManager.IsCustomUIRequired())
			{
				await UIManager.Current.PopAllPopups(true);
				await CouponsManager.RedeemCouponCode();
				return true;
			}

			var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
			{
				Title = LocalizedStrings.RedeemCouponCode,
				Message = LocalizedStrings.EnterCouponCode,
				OnTextChanged = (args) =>
				{
					// Upper-cases the input as it is typed.
					args.Value = args.Value.ToUpper();
				},
				OkText = LocalizedStrings.Redeem,
				CancelText = LocalizedStrings.Cancel,
				InputType = InputType.Default
			});
			
			if (!result.Ok || string.IsNullOrEmpty(result.Text))
				return false;
			
			List<CatalogItem> itemsRedeemed = new List<CatalogItem>();
			try
			{
				using (UIManager.Current.Loading(LocalizedStrings.RedeemCouponCode))
				{
					List<string> redeemedSkus = await CouponsManager.RedeemCouponCode(result.Text);

					if (redeemedSkus != null && redeemedSkus.Count > 0)
					{
						// An unknown SKU triggers one catalog reload, and the list is rebuilt from
						// all SKUs. For example, with SKUs A and B where B is unknown, both are
						// looked up again after the reload. SKUs still unknown after the reload
						// are dropped.
						bool forceReloadCatalog = false;
						foreach (var redeemedSku in redeemedSkus)
						{
							var item = CatalogManager.GetItem(null, redeemedSku);
							if (item != null)
								itemsRedeemed.Add(item);
							else
							{
								forceReloadCatalog = true;
								break;
							}
						}
						if (forceReloadCatalog && Catalog.IsRemote)
						{
							itemsRedeemed.Clear();

							await Task.Run(() => Catalog.Load());

							foreach (var redeemedSku in redeemedSkus)
							{
								var item = CatalogManager.GetItem(null, redeemedSku);
								if (item != null)
									itemsRedeemed.Add(item);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, e.Message, LocalizedStrings.Cancel);
				return false;
			}

			// Reached when no SKU resolved to an item, whatever the redeem call returned.
			if (itemsRedeemed.Count == 0)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.InvalidCouponCode, LocalizedStrings.InvalidCouponCodeExplanation, LocalizedStrings.OK);
				return false;
			}

			Notifications.SendMessage(Notifications.Message.CatalogItemsAuthorizationsChanged, null, Notifications.MessageParameters.Empty);

			var itemsToDownload = new List<CatalogItem>();
			foreach (var item in itemsRedeemed)
			{
				// Items already in the library get a per-item alert and are not downloaded again.
				if (CatalogManager.LibraryCatalog.IsItemAvailable(item.Id))
				{
					await UIManager.Current.DisplayAlertAsync(LocalizedStrings.ItemAlreadyInLibrary, string.Format(LocalizedStrings.ItemXAlreadyInLibrary, item.Title), LocalizedStrings.OK);
					continue;
				}
				itemsToDownload.Add(item);
			}

			if (itemsToDownload.Count > 0 && await FetchItems(itemsToDownload, LocalizedStrings.CouponCodeRedeemed))
			{
				if (showUnlockedItemInLibrary && App.Config.Shelf.Library.Enabled)
					await UIManager.Current.PresentLibraryDevicePage(true);
			}
			
			// Returns true once items were redeemed, even if none were downloaded.
			return true;
		}
		
		/// <summary>
		/// Returns false if subscriptions are off, the device is offline, a required login is not
		/// completed, or the store subscription fails. On success the restorables list is rebuilt
		/// and authorization listeners are notified.
		/// </summary>
		public async Task<bool> StartSubscription(string sku)
		{
			if (!SubscriptionsManager.Enabled)
				return false;
			
			if (!DeviceManager.InternetAvailable)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}

			if (LoginManager.LoginRequired.Subscriptions && String.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				if (!await (LoginManager.Current?.DisplayLoginPageAsync() ?? Task.FromResult(false)))
					return false;
			}

			using (UIManager.Current.Loading(""))
			{
				if (!await SubscriptionsManager.Current.StartSubscription(sku))
					return false;
				
				await CatalogManager.UpdateRestorablesList();
			}
			Notifications.SendMessage(Notifications.Message.CatalogItemsAuthorizationsChanged, null, Notifications.MessageParameters.Empty);
			return true;
		}

		/// <summary>
		/// A custom action takes precedence; otherwise the subscriptions page opens only when
		/// subscriptions are enabled.
		/// </summary>
		public async Task ManageSubscription()
		{
			if (App.CustomActions.ManageSubscriptions != null)
			{
				App.CustomActions.ManageSubscriptions.Execute((LocalizedStrings.ManageSubscription, this));
				return;
			}

			if (!SubscriptionsManager.Enabled)
				return;

			SubscriptionsManager.DisplaySubscriptionsPage(this);
		}

		/// <summary>
		/// If the menu is open, Android closes it before the browser opens. Other platforms leave
		/// it open, set the flag so the disappearance does not hide it, and hide it without
		/// animation once the browser call returns.
		/// </summary>
		public async Task OpenExternalLink(string url)
		{
			var doCloseMenu = PageMenu.IsVisible;
			if (doCloseMenu && Device.RuntimePlatform == Device.Android)
			{
				await SetPageMenuVisible(false, true, defaultHideMenuDelay);
			}

			if (doCloseMenu)
			{
				await Task.Delay(10);
				_dontHideMenuOnceOnDisappear = true;
			}

			await UIManager.Current.PushModalWebBrowser(url, false);

			if (doCloseMenu && Device.RuntimePlatform != Device.Android)
			{
				await SetPageMenuVisible(false);
			}
		}
		#endregion

		#region View lifecycle

		/// <summary>
		/// Applies the theme and toolbar on every appearance, but loads content only while
		/// AutoLoadPageOnAppearing is set. The message subscriptions made here are removed one by
		/// one in OnDisappearing, so only a visible page reacts to them.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

            if (App.Config.Shelf.LMS.Enabled)
            {
                ValroVan.LMS.LmsService.Current.TrackEventWithName("interaction");
            }

            if (App.CustomActions.ShelfPageAppearingCommand != null)
			{
				App.CustomActions.ShelfPageAppearingCommand.Execute(this);
			}
			ApplyTheme();
			UpdateToolbarButtons();

			if (AutoLoadPageOnAppearing)
			{
				AutoLoadPageOnAppearing = false;
				if (BoundPage != null)
				{
					RefreshPage(false);
				}
				else
				{
					// Started without waiting, so OnAppearing finishes while the catalog loads.
					ReloadCatalogAndRootPage();
				}
			}

			// The message payload is the item id. Empty ids and unknown items are ignored.
			Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (object o, Notifications.MessageParameters args) =>
			{
				var id = o as string;
				if (string.IsNullOrEmpty(id))
					return;
				var item = CatalogManager.GetItem(id);
				if (item == null)
					return;
				OnCatalogItemStatusChanged(item);
			}, true);

			Notifications.Subscribe(this, Notifications.Message.LocalizationChanged, null, (object o, Notifications.MessageParameters args) =>
			{
				UpdateToolbarButtons();
				RefreshPage(false);
			}, true);
			
			Notifications.Subscribe(this, Notifications.Message.CatalogItemsAuthorizationsChanged, null, (object o, Notifications.MessageParameters args) =>
			{
				RefreshPage(false);
			}, true);
			
			Notifications.Subscribe(this, Notifications.Message.LoginStatusChanged, null, (object o, Notifications.MessageParameters args) =>
			{
				RefreshPage(false);
			}, true);

			Notifications.Subscribe(this, Notifications.Message.CatalogItemAdded, null, (object o, Notifications.MessageParameters args) =>
			{
				RefreshPage(false);
			}, true);

			Notifications.Subscribe(this, Notifications.Message.CatalogItemRemoved, null, (object o, Notifications.MessageParameters args) =>
			{
				RefreshPage(false);
			}, true);
			
			// Only successful fetch operations marked OpenAutomatically open their item in the
			// viewer.
			Notifications.Subscribe(this, Notifications.Message.CatalogOperationStatusChanged, null, (object o, Notifications.MessageParameters args) =>
			{
				if (o == null || !(o is CatalogOperationFetchItemBase))
					return;
				var op = o as CatalogOperationFetchItemBase;
				if (op.Status == CatalogOperation.States.Finished && op.Success)
				{
					var item = CatalogManager.GetItem(op.Item.Id);
					if (op.OpenAutomatically && item != null)
						PresentItemViewer(item);
				}
			}, true);
			
			PageViewer.Presented();
			
			IsActive = true;
			IsNew = false;
		}
		
		/// <summary>
		/// Removes the same seven subscriptions made in OnAppearing. Outside iOS the menu is hidden
		/// without animation here; on iOS, hiding is left to OnUIViewWillDisappear.
		/// </summary>
		protected override async void OnDisappearing()
		{
			base.OnDisappearing();
			
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged, null);
			Notifications.Unsubscribe(this, Notifications.Message.LocalizationChanged, null);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemsAuthorizationsChanged, null);
			Notifications.Unsubscribe(this, Notifications.Message.LoginStatusChanged, null);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemAdded, null);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemRemoved, null);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationStatusChanged, null);
			
			PageViewer.Dismissed();
			
			// Hide menu
			if (Device.OS != TargetPlatform.iOS)
				await SetPageMenuVisible(false);

			IsActive = false;
		}

		/// <summary>
		/// Set by actions that present something over this page while the menu is open, so the next
		/// disappearance keeps the menu. The next call to OnUIViewWillDisappear clears it.
		/// </summary>
		private bool _dontHideMenuOnceOnDisappear;
		public async void OnUIViewWillDisappear(bool animated)
		{
			if (_dontHideMenuOnceOnDisappear)
				_dontHideMenuOnceOnDisappear = false;
			else
				await SetPageMenuVisible(false);
		}

		#endregion
		
		#region General events

		/// <summary>
		/// Starting at -1 makes the first size allocation lay out the menu and viewer. Later calls
		/// re-lay only when the size actually changes.
		/// </summary>
		double _previousWidth = -1, _previousHeight = -1;
		protected override async void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			if (width != _previousWidth || height != _previousHeight)
			{
				await LayoutInterface(false);
				_previousWidth = width;
				_previousHeight = height;
			}
		}

		/// <summary>
		/// An open menu consumes the back press by closing; otherwise the default handling runs.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			if (PageMenu.IsVisible)
			{
				SetPageMenuVisible(false, true);
				return true;
			}
			return base.OnBackButtonPressed();
		}

		#endregion
		
		#region Utilities
		public void SetRefreshOnAppearing()
		{
			AutoLoadPageOnAppearing = true;
		}
		
		/// <summary>
		/// Subclasses can react to item status changes; the base only refreshes the updates toolbar
		/// item.
		/// </summary>
		protected virtual void OnCatalogItemStatusChanged(CatalogItem item)
		{
			UpdateToolbarButtons();
		}

		/// <summary>
		/// Shared by all shelf pages. A page whose own padding is unset (-1) reports the last value
		/// set on any page. For example, after one page sets 44, a new page reads 44 until it sets
		/// its own.
		/// </summary>
		private static int _last_contentViewContentTopPadding = 0;
		private static int _last_contentTopPadding = 0;

		private int _contentViewContentTopPadding = -1;

		public virtual int ContentViewContentTopPadding
		{
			get
			{
				return (_contentViewContentTopPadding >= 0) ? _contentViewContentTopPadding : ShelfPage._last_contentViewContentTopPadding;
			}
			set
			{
				if (_contentViewContentTopPadding == value)
					return;

				_contentViewContentTopPadding = value;
				OnPropertyChanged("ContentViewContentTopPadding");
				ShelfPage._last_contentViewContentTopPadding = value;
			}
		}

		private int _contentTopPadding = -1;

		public virtual int ContentTopPadding
		{
			get
			{
				return (_contentTopPadding >= 0) ? _contentTopPadding : _last_contentTopPadding;
			}
			set
			{
				if (_contentTopPadding == value)
					return;

				_contentTopPadding = value;
				OnPropertyChanged("ContentTopPadding");
				_last_contentTopPadding = value;
			}
		}
		#endregion


		// MATERIAL UI OVERLAY FIX
		#region Material UI Overlay Fix

		private ContentView _LoaderView = null;
		private ContentView LoaderView
		{
			get { return _LoaderView; }
			set
			{
				if (Equals(_LoaderView, value))
					return;

				_LoaderView = value;
				OnPropertyChanged("LoaderView");
			}
		}

		/// <summary>
		/// Starts true to match the loader shown at construction. The toolbar commands ignore taps
		/// while it is true.
		/// </summary>
		private bool _IsLoading = true;
		protected bool IsLoading
		{
			get { return _IsLoading; }
			set
			{
				if (_IsLoading == value)
					return;

				_IsLoading = value;
				OnPropertyChanged("IsLoading");
			}
		}

		/// <summary>
		/// Read by SetLoading to decide whether the loader widget is shown inside the overlay.
		/// </summary>
		private bool _UseLoaderWidget = true;
		protected bool UseLoaderWidget
		{
			get { return _UseLoaderWidget; }
			set
			{
				if (_UseLoaderWidget == value)
					return;

				_UseLoaderWidget = value;
				OnPropertyChanged("UseLoaderWidget");
			}
		}
		#endregion

		#region Forms Toolbar
		/// <summary>
		/// Assigned only when UIManager uses the Forms toolbar; UpdateFormsToolbar returns early
		/// otherwise.
		/// </summary>
		protected Grid FormsToolbar;
		private StackLayout FormsToolbarItems;
		private Image FormsBackButton;
		protected Label FormsTitleLabel;
		#endregion
	}
}
