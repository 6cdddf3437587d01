/*
 * Builds and drives the app's navigation and dialogs from one shared instance. Init picks the root
 * page from App.CurrentIdiom, wraps it in a ShelfNavigationPage, and hooks the app's backgrounded
 * and resumed events. The constructor subscribes to notifications, so catalog and localization
 * changes mark the shelf pages on the stack to refresh, and failed operations raise alerts.
 * Content is shown as pushed pages, modal sheets or Rg popups, and alerts go through
 * Acr.UserDialogs with per-platform tweaks. Detail requests that arrive before the root page has
 * loaded are held in AutoDisplayDetailsSku until OnPageLoaded replays them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Interfaces.Animations;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;

namespace ValroVan
{
	public class UIManager
	{
		/// <summary>
		/// Assigned only by Init, so it is null until Init has run.
		/// </summary>
		public static UIManager Current { get; private set; }

		public NavigationPage NavigationPage { get; private set; }
		/// <summary>
		/// Null until Init assigns NavigationPage, which is why RequestPagesRefresh and
		/// RequestPagesUpdate check it first.
		/// </summary>
		public INavigation Navigation => NavigationPage?.Navigation;
		public Page RootPage { get; private set; }

		public bool UseFormsToolbar => Device.RuntimePlatform == Device.macOS; 
		public int FormsToolbarHeight {
			get {
				// Evaluates to 40 on macOS and 0 on every other platform.
				if (Device.RuntimePlatform != Device.macOS || !UseFormsToolbar) return 0;
				return 40;
			}
		}
		public Thickness OsOverlaysPadding {
			get {
				// On macOS this leaves 70 units on the left and 25 on top; on every other platform
				// it is zero.
				if (Device.RuntimePlatform != Device.macOS || !UseFormsToolbar) return new Thickness(0);
				return new Thickness(70, 25, 0, 0);
			}
		}
		
		/// <summary>
		/// Set true by OnPageLoaded once the root page reports it has loaded, and reset by
		/// ReloadCatalogAndRootPage; PresentDetailPage does nothing while it is false.
		/// </summary>
		bool RootPageLoaded;
		/// <summary>
		/// Holds the most recent SKU requested before the root page loaded. A later request
		/// overwrites it, and OnPageLoaded clears it after one use.
		/// </summary>
		string AutoDisplayDetailsSku;

		/// <summary>
		/// A popup page whose View setter builds the whole Content. It gives fill or expanding
		/// views a fixed centered size, adds an optional title bar, and wraps the result in a
		/// rounded PancakeView when the theme asks for one.
		/// </summary>
		class ShelfPopupPage : Rg.Plugins.Popup.Pages.PopupPage
		{
			View _view;

			public ShelfPopupPage()
			{
				FlowDirection = App.CurrentFlowDirection;

				InputTransparent = false;
				// Keeps touches on the dimmed background from passing through to the pages
				// underneath.
				BackgroundInputTransparent = false;
			}

			public View View
			{
				get { return _view; }
				// Title must already be set when View is assigned, because the title bar is built
				// here and later Title changes are not applied; PushPopup sets Title first for
				// this reason.
				set
				{
					if (Object.Equals(_view, value)) return;
					_view = value;
					OnPropertyChanged("View");

					// The tap and click recognizers run empty commands, so their only effect is
					// that taps on the view are handled by the view itself.
					if (Device.RuntimePlatform != Device.macOS)
					{
						_view.InputTransparent = false;
						_view.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { }) });
						_view.GestureRecognizers.Add(new ClickGestureRecognizer { Command = new Command(() => { }) });
					}

					// Example: a FillAndExpand view on a tablet gets a width of 566 and Center
					// alignment, and on a phone a width of 270.
					if (_view.HorizontalOptions.Equals(LayoutOptions.Fill) || _view.HorizontalOptions.Expands)
					{
						_view.WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 270 : 566);
						_view.HorizontalOptions = LayoutOptions.Center;
					}
					// Vertical expanding views get 700 on non-phones, while plain Fill gets 566;
					// both get 280 on phones. A tablet FillAndExpand view therefore ends up 566
					// wide and 700 tall.
					if (_view.VerticalOptions.Expands)
					{
						_view.HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 280 : 700);
						_view.VerticalOptions = LayoutOptions.Center;
					}
					else if (_view.VerticalOptions.Equals(LayoutOptions.Fill))
					{
						_view.HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 280 : 566);
						_view.VerticalOptions = LayoutOptions.Center;
					}

					var theme = ThemeManager.DefaultTheme;

					View mainView;

					if (string.IsNullOrEmpty(Title))
					{
						mainView = _view;
					}
					else
					{
						// The OnPlatform values follow the iOS, Android, WinPhone order: height 44
						// on iOS and 66 elsewhere, with the text centered only on iOS.
						var titleLabel = new Label
						{
							Text = Title,
							HorizontalOptions = LayoutOptions.Fill,
							VerticalOptions = LayoutOptions.Start,
							HeightRequest = Device.OnPlatform(44, 66, 66),
							FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
							HorizontalTextAlignment = Device.OnPlatform<TextAlignment>(TextAlignment.Center, TextAlignment.Start, TextAlignment.Start),
							VerticalTextAlignment = TextAlignment.Center,
							BackgroundColor = Color.Transparent
						};
						if (Device.OS != TargetPlatform.Android) titleLabel.Margin = new Thickness(12, 0);

						var titleContainerView = new ContentView
						{
							Content = titleLabel,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.Start,
							BackgroundColor = Color.FromHex("f9f9f9"),
							Padding = new Thickness(0),
							Margin = new Thickness(0),
						};

						// Theme values apply only when non-empty. On Android the text color and
						// background are never taken from the theme, so the label keeps its
						// default color on the fixed light background.
						if (theme.GetString("navigationbar.font").Length > 0)
							titleLabel.FontFamily = theme.GetString("navigationbar.font");

						if (Device.OS != TargetPlatform.Android && theme.GetColorAsString("navigationbar.text.color").Length > 0)
							titleLabel.TextColor = theme.GetColor("navigationbar.text.color");

						if (Device.OS != TargetPlatform.Android && theme.GetColorAsString("navigationbar.background.color").Length > 0)
							titleContainerView.BackgroundColor = theme.GetColor("navigationbar.background.color");

						// The stack copies the view's size and layout options after the resizing
						// above, and then holds the title, a one-unit separator line and the view,
						// in that order.
						var mainStackLayout = new StackLayout
						{
							Margin = 0,
							Padding = 0,
							Spacing = 0,
							WidthRequest = _view.WidthRequest,
							HeightRequest = _view.HeightRequest,
							HorizontalOptions = _view.HorizontalOptions,
							VerticalOptions = _view.VerticalOptions
						};
						mainStackLayout.Children.Add(titleContainerView);
						mainStackLayout.Children.Add(new ContentView
						{
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.FromHex("dbdbe0"),
							VerticalOptions = LayoutOptions.Start,
							HeightRequest = 1
						});
						mainStackLayout.Children.Add(_view);

						mainView = mainStackLayout;
					}

					if (Device.RuntimePlatform == Device.macOS)
					{
						mainView.Margin = new Thickness(50);
					}

					// Any positive theme radius turns the wrapper on, but the corner radius itself
					// is always 13.
					if ((theme.GetInteger("popups.border.radius") > 0))
					{
						var viewContainer = new PancakeView
						{
							Content = mainView, 
							CornerRadius = new CornerRadius(13),
							HorizontalOptions = mainView.HorizontalOptions,
							VerticalOptions = mainView.VerticalOptions
						};

						Content = viewContainer;
					}
					else
					{
						Content = mainView;
					}

				}
			}

			/// <summary>
			/// Lets a view implementing IPresentableDismissableView know it is gone before the base
			/// page handles the disappearance.
			/// </summary>
			protected override void OnDisappearing()
			{
				var shelfView = View;
				if (shelfView != null && shelfView is IPresentableDismissableView) {
					(shelfView as IPresentableDismissableView).Dismissed ();
				}

				base.OnDisappearing ();
			}

			/// <summary>
			/// When background clicks do not close the popup, returning true consumes the back
			/// button so the popup also stays open; PushPopup sets this for forced popups.
			/// </summary>
			protected override bool OnBackButtonPressed()
			{
				return (CloseWhenBackgroundIsClicked ? base.OnBackButtonPressed() : true);
			}
		}

		/// <summary>
		/// Must run before Current is used. Any idiom other than Shelf, PubReader or PubPlayer
		/// throws, and PubPlayer hides the navigation bar on its root page.
		/// </summary>
		public static void Init ()
		{
			Current = new UIManager ();

			if (App.CurrentIdiom == App.Idiom.Shelf)
				Current.RootPage = new ShelfPage ();
			else if (App.CurrentIdiom == App.Idiom.PubReader)
				Current.RootPage = new PubReaderLibraryPage();
			else if (App.CurrentIdiom == App.Idiom.PubPlayer)
				Current.RootPage = new XReaderPage();
			else
				throw new NotImplementedException("Unknown ValroVan Idiom");

			Current.NavigationPage = new ShelfNavigationPage (Current.RootPage);

			if (App.CurrentIdiom == App.Idiom.PubPlayer) {
				NavigationPage.SetHasNavigationBar (Current.RootPage, false);
			}

			App.Backgrounded += OnAppBackgrounded;
			App.Resumed += OnAppResumed;
		}

		UIManager ()
		{
			// Only senders that are CatalogOperation instances reach OnOperationStatusChanged;
			// other senders of this message are ignored.
			Notifications.Subscribe (this, Notifications.Message.CatalogOperationStatusChanged, null, (o, args) => {
				if (o is CatalogOperation) OnOperationStatusChanged(o as CatalogOperation);
			}, false);
			// The catalog and localization messages below mark only inactive shelf pages to
			// refresh on their next appearance, while ViewerClosed updates every shelf page at
			// once, the visible one included.
			Notifications.Subscribe (this, Notifications.Message.LocalizationChanged, null, (o, args) => {
				RequestPagesRefresh (false);
			}, true);
			Notifications.Subscribe (this, Notifications.Message.CatalogItemsAuthorizationsChanged, null, (o, args) => {
				RequestPagesRefresh (false);
			}, true);
			Notifications.Subscribe (this, Notifications.Message.CatalogItemAdded, null, (o, args) => {
				RequestPagesRefresh (false);
			}, true);
			Notifications.Subscribe (this, Notifications.Message.CatalogItemRemoved, null, (o, args) => {
				RequestPagesRefresh (false);
			}, true);
			Notifications.Subscribe (this, Notifications.Message.ViewerClosed, null, (o, args) => {
				RequestPagesUpdate (true);
			}, true);
		}

		public async Task PushPage (Page destPage, bool animated = true)
		{
			// A null page is ignored rather than passed to PushAsync.
			if (destPage == null) return;
			await NavigationPage.PushAsync(destPage, animated);
		}

		public async Task PopPopup(bool animated = true)
		{
			// Checking the stack count first means nothing is popped when no popup is open.
			if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(animated);
		}

		public async Task PopAllPopups(bool animated = true)
		{
			if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(animated);
		}

		/// <summary>
		/// Unwinds in order: popups, the viewer, modal pages, then the navigation stack. Each step
		/// has its own try block, so a failure in one step does not stop the later ones.
		/// </summary>
		public async Task PopToRootPage(bool animated = true)
		{
			try { await PopAllPopups(animated); } catch (Exception) { }
			try { if (ViewerManager.CurrentViewer != null) await ViewerManager.CloseViewer(animated); } catch (Exception) { }
			try { while (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync(animated); } catch (Exception) { }
			try { await Navigation.PopToRootAsync(animated); } catch (Exception) { }
		}

		public async Task PushShelfPage(CatalogPage page, bool animated = true)
		{
			if (page == null) return;
			var shelfPage = new ShelfPage (page);
			await PushPage (shelfPage, animated);
		}

		/// <summary>
		/// When replacing, the current ShelfPage is captured before the push, the new page is
		/// pushed without animation, and the old page is then removed so Back skips it. Nothing
		/// happens if the remote catalog is unavailable or has no page with that id.
		/// </summary>
		public async Task PushShelfPage(string destPageId, bool replaceCurrentPage = false)
		{
			var pageToRemove = (replaceCurrentPage ? NavigationPage?.CurrentPage as ShelfPage : null);
			var destPage = (CatalogManager.RemoteCatalog?.IsAvailable ?? false ? CatalogManager.RemoteCatalog.GetPage(destPageId) : null);
			if (destPage == null) return;

			await Current.PushShelfPage(destPage, !replaceCurrentPage);

			if (pageToRemove != null)
				Navigation.RemovePage(pageToRemove);
		}

		public async Task PushModalWebBrowser(string url, bool awaitDismissal = false)
		{
			try
			{
				// For a mailto link, everything after the seven-character prefix is passed
				// verbatim as the single recipient, with empty subject and body.
				if (url.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
				{
					await Xamarin.Essentials.Email.ComposeAsync("", "", url.Substring("mailto:".Length));
					return;
				}

				// SystemPreferred lets the platform show the page in its in-app browser where one
				// exists; any failure is shown as an error alert.
				await Xamarin.Essentials.Browser.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
			}
			catch (Exception ex)
			{
				DisplayAlert(LocalizedStrings.Error, ex.Message);
			}
		}

		/// <summary>
		/// Same as PushModalWebBrowser, except that it uses the external browser and records
		/// failures in analytics with the URL.
		/// </summary>
		public async Task LaunchBrowser(string url)
		{
			try
			{
				if (url.StartsWith("mailto:", StringComparison.InvariantCultureIgnoreCase))
				{
					await Xamarin.Essentials.Email.ComposeAsync("", "", url.Substring("mailto:".Length));
					return;
				}

				await Xamarin.Essentials.Browser.OpenAsync(url, BrowserLaunchMode.External);
			}
			catch (Exception ex)
			{
				Analytics.Current.TrackError(ex, new Dictionary<string, string>() { { "url", url } });
				DisplayAlert(LocalizedStrings.Error, ex.Message);
			}
		}

		public async Task PushPopup(ContentView view, string title = null, bool animated = true, bool alwaysUsePopup = false, bool alwaysUseTitlebar = false)
		{
			// Phones get a full-height modal page unless alwaysUsePopup is set; every other
			// device, and forced popups, get a ShelfPopupPage.
			if (Device.Idiom == TargetIdiom.Phone && !alwaysUsePopup)
			{
				view.VerticalOptions = LayoutOptions.FillAndExpand;

				ShelfModalPage shelfModalPage;

				// When a modal is already open, the new page gets a Close item that pops the top
				// modal, because it is shown as a separate sheet.
				if (Navigation.ModalStack.Count > 0)
				{
					shelfModalPage = new ShelfModalPage(view, new ToolbarItem
					{
						Text = LocalizedStrings.Close,
						Command = new Command(async () => {
							await Navigation.PopModalAsync ();
						})
					}) { Title = title };
				} 
				else
				{
					shelfModalPage = new ShelfModalPage(view) { Title = title };
				}

				// Appearing and Disappearing can fire more than once for the same page, so
				// Presented and Dismissed may be called each time the page becomes visible or
				// hidden.
				if (view != null && view is IPresentableDismissableView) {
					shelfModalPage.Appearing += (object sender, EventArgs e) => {
						(view as IPresentableDismissableView).Presented ();
					};
					shelfModalPage.Disappearing += (object sender, EventArgs e) => {
						(view as IPresentableDismissableView).Dismissed ();
					};
				}

				// With no modal open, the page goes onto the main navigation stack. Otherwise it
				// is wrapped in its own sheet-style navigation page, which ignores the animated
				// argument.
				if (Navigation.ModalStack.Count == 0) {
					await PushPage (shelfModalPage, animated);
				} else {
					await Navigation.PushModalAsync (new ShelfNavigationPage (shelfModalPage) { DisplayAsSheet = true, Translucent = false });
				}
			}
			else {
				var popupPage = new ShelfPopupPage ();

				// Without alwaysUseTitlebar, the title is not shown in the popup at all.
				if (alwaysUseTitlebar)
					popupPage.Title = title;

				popupPage.View = view;

				// Forced popups ignore background clicks and use a springy 500 ms scale in;
				// title-bar popups slide from the bottom in 150 ms; all others scale in 250 ms,
				// with the background animated everywhere except on UWP.
				if (alwaysUsePopup)
				{
					popupPage.CloseWhenBackgroundIsClicked = false;
					popupPage.Animation = new ScaleAnimation {
						PositionIn = MoveAnimationOptions.Center,
						PositionOut = MoveAnimationOptions.Center,
						EasingIn = Easing.SpringOut,
						EasingOut = Easing.SinIn,
						DurationIn = 500,
						DurationOut = 150,
						HasBackgroundAnimation = false
					};
				}
				else if (alwaysUseTitlebar)
				{
					popupPage.Animation = new MoveAnimation {
						PositionIn = MoveAnimationOptions.Bottom,
						PositionOut = MoveAnimationOptions.Bottom,
						DurationIn = 150,
						DurationOut = 150,
						HasBackgroundAnimation = false
					};
				}
				else {
					popupPage.Animation = new ScaleAnimation {
						PositionIn = MoveAnimationOptions.Center,
						PositionOut = MoveAnimationOptions.Center,
						EasingIn = Easing.SinOut,
						EasingOut = Easing.SinIn,
						DurationIn = 250,
						DurationOut = 250,
						HasBackgroundAnimation = (Device.RuntimePlatform != Device.UWP)
					};
				}

				// The popup push is always animated, whatever the animated argument says.
				// Presented is called only after the push completes, and the matching Dismissed
				// comes from ShelfPopupPage.OnDisappearing.
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync (popupPage, true);

				if (view != null && view is IPresentableDismissableView) {
					(view as IPresentableDismissableView).Presented ();
				}
			}
		}

		public async Task PresentLibraryDevicePage (bool animated)
		{
			await PresentLibraryPage (ShelfLibraryContainerPage.Views.Device, animated);
		}

		public async Task PresentLibraryCloudPage (bool animated)
		{
			await PresentLibraryPage (ShelfLibraryContainerPage.Views.Cloud, animated);
		}

		/// <summary>
		/// With the library disabled, a standalone updates page is pushed instead, unless one is
		/// already on top.
		/// </summary>
		public async Task PresentLibraryUpdatesPage (bool animated = true)
		{
			if (App.Config.Shelf.Library.Enabled) {
				await PresentLibraryPage (ShelfLibraryContainerPage.Views.Updates, animated);
			} else {
				if (NavigationPage.CurrentPage is ShelfLibraryUpdatesPage) return;

				await Navigation.PushAsync (new ShelfLibraryUpdatesPage(false));
			}
		}

		/// <summary>
		/// Viewers and modals are closed first. With the library disabled, everything is popped
		/// back to the root. Otherwise an existing container page switches tabs, or a new one is
		/// pushed that inherits the current shelf page's top padding.
		/// </summary>
		public async Task PresentLibraryPage (ShelfLibraryContainerPage.Views view, bool animated)
		{
			await ClearNavigation (animated);

			if (!App.Config.Shelf.Library.Enabled)
			{
				await PopToRootPage (animated);
				return;
			}

			if (NavigationPage.CurrentPage is ShelfLibraryContainerPage)
			{
				((ShelfLibraryContainerPage)NavigationPage.CurrentPage).SwitchTo (view);
			}
			else
			{
				var topPadding = 0;
				if (NavigationPage.CurrentPage is ShelfPage)
					topPadding = ((ShelfPage)NavigationPage.CurrentPage).ContentViewContentTopPadding;
				var libraryPage = new ShelfLibraryContainerPage (view, topPadding);
				await NavigationPage.PushAsync (libraryPage, animated);
			}
		}

		/// <summary>
		/// Does nothing until the root page has loaded. When clearing, pages are popped without
		/// animation until a ShelfPage is on top. Otherwise the top page is used if it is a
		/// ShelfPage, and the bottom page if not.
		/// </summary>
		public async Task PresentDetailPage (CatalogItem item, bool clearNavigation = true)
		{
			if (!RootPageLoaded) return;

			ShelfPage shelfPage = null;

			if (clearNavigation) {
				await ClearNavigation (true);
				while (!(NavigationPage.CurrentPage is ShelfPage)) {
					await NavigationPage.PopAsync (false);
				}
				shelfPage = NavigationPage.CurrentPage as ShelfPage;
			} else {
				shelfPage = Navigation.NavigationStack.Last () as ShelfPage ?? Navigation.NavigationStack.First () as ShelfPage;
			}

			if (item != null && shelfPage != null) {
				await shelfPage.PresentItemDetail (item);
			}
		}

		/// <summary>
		/// Before the root page has loaded, only a non-empty SKU is remembered for OnPageLoaded; an
		/// itemId is dropped. An item that CatalogManager cannot find is silently ignored.
		/// </summary>
		public async Task PresentDetailPage (string sku = null, string itemId = null, bool clearNavigation = true)
		{
			if (!RootPageLoaded) {
				if (!String.IsNullOrEmpty (sku)) {
					AutoDisplayDetailsSku = sku;
				}
				return;
			}

			CatalogItem item = CatalogManager.GetItem (itemId, sku);
			if (item != null) {
				await PresentDetailPage (item, clearNavigation);
			}
		}

		/// <summary>
		/// Does not wait for dismissal. On Android an empty message takes the title's place, and on
		/// macOS and UWP a null message becomes empty. Before startup completes, a one-shot
		/// one-second timer calls this method again, which repeats until startup is done.
		/// </summary>
		public void DisplayAlert (string title, string message = null, string dismissButtonTitle = null)
		{
			if (String.IsNullOrEmpty (dismissButtonTitle))
				dismissButtonTitle = LocalizedStrings.OK;

			if (Device.RuntimePlatform == Device.Android && string.IsNullOrEmpty(message)) {
				message = title;
				title = null;
			}
			if ((Device.RuntimePlatform == Device.macOS || Device.RuntimePlatform == Device.UWP)) {
				if (message == null) message = "";
			}

			if (App.StartupCompleted) {
				Device.BeginInvokeOnMainThread (() => {
					UserDialogs.Instance.Alert (message, title, dismissButtonTitle);
				});
			} else {
				Device.StartTimer (TimeSpan.FromSeconds (1), () => {
					DisplayAlert(title, message, dismissButtonTitle);
					return false;
				});
			}
		}

		/// <summary>
		/// Unlike DisplayAlert, this waits for the user to dismiss the alert and does not wait for
		/// startup to finish.
		/// </summary>
		public async Task DisplayAlertAsync (string title, string message = null, string dismissButtonTitle = null)
		{
			if (String.IsNullOrEmpty (dismissButtonTitle))
				dismissButtonTitle = LocalizedStrings.OK;

			if (Device.RuntimePlatform == Device.Android && string.IsNullOrEmpty(message)) {
				message = title;
				title = null;
			}
			if ((Device.RuntimePlatform == Device.macOS || Device.RuntimePlatform == Device.UWP)) {
				if (message == null) message = "";
			}

			await UserDialogs.Instance.AlertAsync (message, title, dismissButtonTitle);
		}

		/// <summary>
		/// Blank or whitespace button titles fall back to OK and Cancel. The result comes straight
		/// from UserDialogs and is true when the confirm button is chosen.
		/// </summary>
		public async Task<bool> ConfirmAsync (string title, string message = null, string confirmButtonTitle = null, string dismissButtonTitle = null)
		{
			if (string.IsNullOrWhiteSpace (confirmButtonTitle)) confirmButtonTitle = LocalizedStrings.OK;
			if (string.IsNullOrWhiteSpace (dismissButtonTitle)) dismissButtonTitle = LocalizedStrings.Cancel;

			if (Device.RuntimePlatform == Device.Android && string.IsNullOrEmpty(message)) {
				message = title;
				title = null;
			}
			if ((Device.RuntimePlatform == Device.macOS || Device.RuntimePlatform == Device.UWP)) {
				if (message == null) message = "";
			}

			return await UserDialogs.Instance.ConfirmAsync(message, title, confirmButtonTitle, dismissButtonTitle);
		}

		public async Task<string> DisplayActionSheetAsync (string title, string cancelButtonTitle, string destructiveOption, params string [] options)
		{
			// On UWP and Android the destructive option becomes a normal last entry. For example,
			// options ["Share"] with destructive "Delete" become ["Share", "Delete"], so picking
			// it still returns "Delete". Null options count as an empty list.
			if (Device.RuntimePlatform == Device.UWP || Device.RuntimePlatform == Device.Android) {
				if (!String.IsNullOrWhiteSpace(destructiveOption)) {
					options = (options ?? new string[0]).ToList().Append(destructiveOption).ToArray();
					destructiveOption = null;
				}
			}
			return await UserDialogs.Instance.ActionSheetAsync(title, cancelButtonTitle, destructiveOption, null, options);
		}

		/// <summary>
		/// The dialog is shown immediately, and the caller must hide or dispose the returned object
		/// to remove it.
		/// </summary>
		public IProgressDialog Loading (string text = null)
		{
			return UserDialogs.Instance.Loading (text);
		}

		/// <summary>
		/// Modals are popped from the top down. If a mandatory login page is reached, it and
		/// everything beneath it stay in place.
		/// </summary>
		public async Task ClearNavigation (bool animated)
		{
			if (ViewerManager.IsDisplayingViewer) {
				await ViewerManager.CloseViewer (animated);
			}
			while (Navigation.ModalStack.Count > 0) {
				if (LoginManager.Mandatory && Navigation.ModalStack.Last() is ShelfLoginPage) return;
				await Navigation.PopModalAsync (animated);
			}
		}

		/// <summary>
		/// Only the topmost popup is notified. For a ShelfPopupPage with no title and no rounded
		/// wrapper, Content is the view itself, so the first branch handles it.
		/// </summary>
		static void OnAppBackgrounded (object sender, EventArgs e)
		{
			var popup = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.LastOrDefault ();
			if (popup != null) {
				var popupPage = popup as Rg.Plugins.Popup.Pages.PopupPage;
				if (popupPage.Content != null && popupPage.Content is IPresentableDismissableView) {
					(popupPage.Content as IPresentableDismissableView).Dismissed ();
				} else if (popupPage is ShelfPopupPage) {
					var shelfPopupPage = popupPage as ShelfPopupPage;
					if (shelfPopupPage.View != null && shelfPopupPage.View is IPresentableDismissableView) {
						(shelfPopupPage.View as IPresentableDismissableView).Dismissed ();
					}
				}
			}
		}

		/// <summary>
		/// Mirrors OnAppBackgrounded, calling Presented instead of Dismissed on the same view.
		/// </summary>
		static void OnAppResumed (object sender, EventArgs e)
		{
			var popup = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.LastOrDefault ();
			if (popup != null) {
				var popupPage = popup as Rg.Plugins.Popup.Pages.PopupPage;
				if (popupPage.Content != null && popupPage.Content is IPresentableDismissableView) {
					(popupPage.Content as IPresentableDismissableView).Presented ();
				} else if (popupPage is ShelfPopupPage) {
					var shelfPopupPage = popupPage as ShelfPopupPage;
					if (shelfPopupPage.View != null && shelfPopupPage.View is IPresentableDismissableView) {
						(shelfPopupPage.View as IPresentableDismissableView).Presented ();
					}
				}
			}
		}

		public async Task ReloadCatalogAndRootPage(bool animated = true)
		{
			// Clearing the flag first makes detail requests made during the reload wait until the
			// root page reports loaded again.
			RootPageLoaded = false;
			await PopToRootPage (animated);
			if (RootPage is ShelfPage) {
				await (RootPage as ShelfPage).ReloadCatalogAndRootPage ();
			}
		}

		/// <summary>
		/// Analytics are recorded for every shelf page with a bound page, but only the root page
		/// marks loading complete. The pending SKU is cleared before it is presented, so it is
		/// replayed only once.
		/// </summary>
		public async Task OnPageLoaded(ShelfPage page)
		{
			if (page != null && page.BoundPage != null)
				Analytics.Current.TrackPage ("catalog", page.BoundPage.Id);

			if (page != RootPage)
				return;

			RootPageLoaded = true;

			if (!String.IsNullOrEmpty (AutoDisplayDetailsSku)) {
				string sku = AutoDisplayDetailsSku;
				AutoDisplayDetailsSku = null;
				await PresentDetailPage (sku);
			}
		}

		void OnOperationStatusChanged (CatalogOperation op)
		{
			// Only finished, unsuccessful operations with a non-empty error message raise an
			// alert.
			if (op.Status == CatalogOperation.States.Finished) {
				if (!op.Success && !String.IsNullOrEmpty(op.ErrorMessage)) {
					DisplayAlert (op.ErrorTitle, op.ErrorMessage, LocalizedStrings.OK);
				}
			}
		}

		/// <summary>
		/// Refresh is deferred until each page next appears; with includeActivePage false, the page
		/// currently showing is skipped.
		/// </summary>
		void RequestPagesRefresh (bool includeActivePage)
		{
			if (Navigation == null)
				return;
			foreach (var obj in Navigation.NavigationStack) {
				if (obj is ShelfPage) {
					var page = (ShelfPage)obj;
					if (includeActivePage || !page.IsActive) {
						page.SetRefreshOnAppearing ();
					}
				}
			}
		}

		/// <summary>
		/// Updates sections immediately instead of waiting for the page to appear again.
		/// </summary>
		void RequestPagesUpdate(bool includeActivePage = true)
		{
			if (Navigation == null)
				return;
			foreach (var obj in Navigation.NavigationStack) {
				if (obj is ShelfPage) {
					var page = (ShelfPage)obj;
					if (includeActivePage || !page.IsActive) {
						page.UpdatePageSections ();
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when there are no updatable items, and only alerts when offline. The fetch
		/// goes through the container's current page, and any exception, including a current page
		/// of another type, is swallowed.
		/// </summary>
		public async Task UpdateAllLibrary()
		{
			var updatableItems = CatalogManager.GetUpdatableItems ();

			if (updatableItems.Count > 0) {
				if (!DeviceManager.InternetAvailable) {
					DisplayAlert (LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
					return;
				}

				await PresentLibraryUpdatesPage (true);

				try {
					await ((NavigationPage.CurrentPage as ShelfLibraryContainerPage).CurrentPage as ShelfPage).FetchItems (updatableItems);
				} catch (Exception) {
				}
			}
		}

		/// <summary>
		/// Reloads without animation, which pops back to the root, and then shows the updates view.
		/// </summary>
		public async Task CheckForLibraryUpdates()
		{
			await ReloadCatalogAndRootPage (false);
			await PresentLibraryUpdatesPage (false);
		}
	}
}
