/*
 * Hosts an HTML document viewer page that loads content through HtmlViewerPageViewModel, shows it
 * in an HtmlViewerWebView and slides a top menu bar in and out over it. The constructor wires view
 * model events to page actions, InitReader loads the document and shows a loading overlay, and
 * InitPager, run from OnAppearing, builds the web view once and later fades that overlay out.
 * ShowTopPanel and HideTopPanel share the TopMenuView field, which is non-null only while the bar
 * is in the layout. CloseViewer tears everything down once and hands the page back to HtmlViewer.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using XLabs.Ioc;

namespace ValroVan
{
	public partial class HtmlViewerPage : ContentPage, IViewer, IPageWithMenus
	{
		/// <summary>
		/// Raised by ShowTopPanel 100 ms after the bar is added to the layout.
		/// </summary>
		public event EventHandler OnShowMenu;
		/// <summary>
		/// Raised by HideTopPanel before the slide-out animation starts.
		/// </summary>
		public event EventHandler OnHideMenu;
		public event EventHandler OnShowSidePanel;
		public event EventHandler OnHideSidePanel;
		public HtmlViewerWebView WebView;

		private HtmlViewerPageViewModel _viewModel;
		public HtmlViewerPageViewModel ViewModel
		{
			get => _viewModel;
			// The equality check skips a PropertyChanged notification when the same instance is
			// assigned again, including null to null.
			private set
			{
				if (Equals(_viewModel, value))
					return;

				_viewModel = value;
				OnPropertyChanged(nameof(ViewModel));
			}
		}

		private string _viewerIdentifier;
		public string ViewerIdentifier
		{
			get => _viewerIdentifier;
			// Set once from the constructor argument; an equal string raises no notification.
			private set
			{
				if (string.Equals(_viewerIdentifier, value))
					return;

				_viewerIdentifier = value;
				OnPropertyChanged(nameof(ViewerIdentifier));
			}
		}
		
		/// <summary>
		/// Non-null only between ShowTopPanel adding the bar and HideTopPanel removing it, which
		/// keeps a second bar from being created.
		/// </summary>
		private HtmlViewerTopMenuView TopMenuView;

		//iOS14 page lifecycle isn't enough to stop resuming
		//audio, because OnDisappear is called after playing has
		//started
		private bool _closingViewer;

		/// <summary>
		/// Returns a constant true, so the toggle always takes the hide branch and the early return
		/// in SetMenuVisibility is never taken.
		/// </summary>
		protected bool IsMenuVisible
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Durations are in milliseconds, as passed to TranslateTo.
		/// </summary>
		private const uint kMenuAnimationDuration = 500;
		private const uint kSidePanelAnimationDuration = 350;
		private Easing kMenuAnimationEasing = Easing.CubicOut;
		private Easing kSidePanelAnimationEasing = Easing.CubicOut;

		private bool _isHidingTopPanel;
		private bool _isHidingBottomPanel;

		/// <summary>
		/// Screen's shorter side minus 60, capped at 360; a 320-point side gives 260.
		/// </summary>
		private int SidePanelsWidth = Math.Min(360, DeviceManager.ScreenMinSidePoints - 60);

		public HtmlViewerPage(string viewerIdentifier)
		{
			InitializeComponent();

			ViewerIdentifier = viewerIdentifier;

			// These handlers are detached again in CloseViewer.
			App.Backgrounded += OnAppBackgrounded;
			App.Resumed += OnAppResume;

			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			ViewModel = new HtmlViewerPageViewModel();
			BindingContext = ViewModel;
			ViewModel.PropertyChanged += OnViewModelPropertyChanged;
			ViewModel.ReaderShouldClose += async (o, e) => await CloseViewer();
			ViewModel.NavigationChanged += OnNavigationChanged;

			// Item2 of the event tuple is the script text; it is dropped if the web view has not
			// been created yet.
			ViewModel.ShouldExecuteJavascriptOnPage += (o, e) => {
				WebView?.ExecuteJavaScript(e.Item2);
			};

			ViewModel.DisplayMainMenu += async (o, e) => await SetMenuVisibility(true, true);
			ViewModel.HideMainMenu += async (o, e) => await SetMenuVisibility(false, true);

			// Exactly one close-button variant is hidden: the fixed button on macOS, its image on
			// every other platform.
			if (Device.RuntimePlatform == Device.macOS)
			{
				CloseButtonFixed.IsVisible = false;
				return;
			}

			CloseButtonFixedImg.IsVisible = false;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// InitPager reads HtmlPayloadUrl and ItemId from the view model, so InitReader should
			// have loaded the document before the page appears.
			if(App.CurrentIdiom != App.Idiom.PubPlayer)
				InitPager();

			// On macOS, the drag area is shown unless the toolbar is fixed and not floating.
			if(Device.RuntimePlatform == Device.macOS && ViewModel != null)
			{
				if(ViewModel.IsToolbarModeFloating || !ViewModel.IsToolbarModeFixed)
				{
					WindowDragger.IsVisible = true;
				}
			}
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			if (App.IsDesignMode)
				return;

			//fix safe insets
			if (ViewModel == null)
				return;

			var safeInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(this.On<iOS>());

			// Each flag chooses whether that side's safe-area inset becomes content padding.
			var (useLeftInset, useTopInset, useRightInset, useBottomInset) = ViewModel.IsSafeInsetsEnabled;

			ContentLayout.Padding = new Thickness(
				useLeftInset ? safeInsets.Left : 0,
				useTopInset ? safeInsets.Top : 0,
				useRightInset ? safeInsets.Right : 0,
				useBottomInset ? safeInsets.Bottom : 0
			);

			//add minimum margin to closing buttons
			var closeButtonMargin = new Thickness(0, useTopInset ? 0 : safeInsets.Top, 0, 0);
			// The floating button takes the top inset only when the content padding does not
			// already include it, and each side is then raised to at least 10. With a 44-point
			// inset and useTopInset false, this gives (10, 44, 10, 10).
			closeButtonMargin = new Thickness(
				Math.Max(closeButtonMargin.Left, 10),
				Math.Max(closeButtonMargin.Top, 10),
				Math.Max(closeButtonMargin.Right, 10),
				Math.Max(closeButtonMargin.Bottom, 10)
			);

			CloseButtonFloating.Margin = closeButtonMargin;

			// The fixed button applies the same rule to both the left and top insets.
			closeButtonMargin = new Thickness(
				useLeftInset ? 0 : safeInsets.Left,
				useTopInset ? 0 : safeInsets.Top,
				0,
				0
			);

			closeButtonMargin = new Thickness(
				Math.Max(closeButtonMargin.Left, 10),
				Math.Max(closeButtonMargin.Top, 10),
				Math.Max(closeButtonMargin.Right, 10),
				Math.Max(closeButtonMargin.Bottom, 10)
			);

			CloseButtonFixed.Margin = closeButtonMargin;
		}

		protected override bool OnBackButtonPressed()
		{
			// The call is not awaited, and returning true stops the platform from also navigating
			// back.
			CloseViewer();
			return true;
		}


		void OnAppBackgrounded(object sender, EventArgs e)
		{
		}

		void OnAppResume(object sender, EventArgs e)
		{
			// Immersive mode is restored on each resume until CloseViewer detaches this handler
			// and turns it off.
			DeviceManager.SetImmersiveMode(true);
		}


		public async Task<bool> InitReader(string itemId, string htmlPayloadPath, string htmlPayloadUrl)
		{
			try
			{
				await ViewModel.LoadDocument(
					itemId,
					htmlPayloadPath,
					htmlPayloadUrl
				);
				
				// Only one loader overlay is made visible; OnNavigationChanged fades it out later.
				if(ViewModel?.UseFullscreenSplash == true)
				{
					InitialLoaderFullscreen.IsVisible = true;
				}
				else
				{
					InitialLoader.IsVisible = true;
				}
			}
			catch(Exception ex)
			{
				// Any failure while loading shows the exception message and reports false, leaving
				// the page's colour and orientation settings unchanged.
				UIManager.Current.DisplayAlert("Cannot open HTML", ex.Message);
				return false;
			}

			this.BackgroundColor = ViewModel.BackgroundColor;
			DeviceManager.SetTemporarySupportedInterfaceOrientations(ViewModel.IsPortraitOrientationSupported, ViewModel.IsLandscapeOrientationSupported);

			// With IsMenuVisible constant, this runs the hide path without animation.
			await SetMenuVisibility(false, false); //menu visibility must be updated after view model init

			return true;
		}

		public void InitPager()
		{
			// The guard makes repeated OnAppearing calls reuse the first web view.
			if (WebView != null)
				return;

			WebView = new HtmlViewerWebView(ViewModel.HtmlPayloadUrl, ViewModel.ItemId)
			{
				ToggleMenuCommand = new Command(async () => await OnUserToggledMenuVisibility()),
				HandleJavascriptMessageCommand = ViewModel.HandleJavascriptMessageCommand
			};
			
			WebViewContainer.Content = WebView;

			if(Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.macOS)
			{
				// Both timer callbacks return false, so each runs once: a 1-point margin at 0.5 s,
				// then back to zero 0.1 s later.
				Device.StartTimer(TimeSpan.FromSeconds(0.5), () => {
					//Margin change is used to make sure the webview is recalculating its own size
					WebView.Margin = new Thickness(1);
					//ensure that margins change makes the webview recalculating its size
					Device.StartTimer(TimeSpan.FromSeconds(0.1), () => {
						WebView.Margin = new Thickness(0);
						return false;
					});

					return false;
				});
			}

			//this is necessary to ensure that menus
			//will be visible when webview will initialize itself with a dimension
			Device.StartTimer(TimeSpan.FromSeconds(1), () => {
				// Fades the loading overlay even if the view model never raises NavigationChanged.
				OnNavigationChanged(null, false);
				return false;
			});
		}

		public async Task CloseViewer()
		{
			// The flag is never cleared, so later calls such as a second back press return
			// immediately.
			if (_closingViewer)
				return;

			_closingViewer = true;

			App.Resumed -= OnAppResume;
			App.Backgrounded -= OnAppBackgrounded;

			if (Device.RuntimePlatform == Device.macOS || Device.RuntimePlatform == Device.UWP)
			{
				//the webview remains for a certain time after closing,
				//loading a blank page unmounts it from the memory
				await WebViewContainer.FadeTo(0, 200);
				WebView.LoadContentFrom("about:blank");
			}

			// The view model is disposed only after popups are gone, then cleared so the page no
			// longer holds it.
			await UIManager.Current.PopAllPopups(true);

			ViewModel?.Dispose();
			ViewModel = null;

			// On iOS orientations are cleared before handing the page back to HtmlViewer;
			// elsewhere only after.
			if (Device.RuntimePlatform == Device.iOS)
			{
				DeviceManager.ClearTemporarySupportedInterfaceOrientations();
				await HtmlViewer.CloseViewer(this);
			}
			else
			{
				await HtmlViewer.CloseViewer(this);
				DeviceManager.ClearTemporarySupportedInterfaceOrientations();
			}
			
			// Runs last, after OnAppResume has been detached, so a resume cannot turn immersive
			// mode back on.
			DeviceManager.SetImmersiveMode(false);
		}

		
		private async void OnNavigationChanged(object sender, bool renditionChanged)
		{
			// Each overlay fades over 300 ms before being hidden; once hidden, later calls skip
			// it.
			if(InitialLoader.IsVisible)
			{
				await InitialLoader.FadeTo(0, 300, Easing.CubicOut);
				InitialLoaderIndicator.IsRunning = false;
				InitialLoader.IsVisible = false;
			}

			if(InitialLoaderFullscreen.IsVisible)
			{
				await InitialLoaderFullscreen.FadeTo(0, 300, Easing.CubicOut);
				InitialLoaderFullscreenIndicator.IsRunning = false;
				InitialLoaderFullscreen.IsVisible = false;
			}
		}
	
		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		protected async Task OnUserToggledMenuVisibility()
		{
			if(IsMenuVisible)
			{
				await SetMenuVisibility(false, true);
			} else {
				await SetMenuVisibility(true, true);
			}
		}

		/// <summary>
		/// Hiding closes the side panels first, then hides the top and bottom panels together;
		/// showing runs both show tasks in parallel.
		/// </summary>
		protected async Task SetMenuVisibility(bool value, bool animated)
		{
			//prevent api call if not necessary
			if(!value && IsMenuVisible == false)
				return;

			if(value)
			{
				await Task.WhenAll(
					ShowTopPanel(animated),
					ShowBottomPanel(animated)
				);
			}
			else 
			{
				await HideSidePanels();
				await Task.WhenAll(
					HideTopPanel(animated),
					HideBottomPanel(animated)
				);
			}
		}

		protected async Task ShowTopPanel(bool animated)
		{
			if(TopMenuView != null)
				return;

			// iOS bar height is 47 plus the top safe inset, floored at 20; an inset of 44 gives
			// 91. Other platforms use 60 with no padding.
			var navbarHeight = Device.RuntimePlatform == Device.iOS ? 47.0 : 60.0;
			var topBarHeight = navbarHeight;
			var contentPadding = new Thickness(0);

			if (Device.RuntimePlatform == Device.iOS)
			{
				var safeInsets = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(this.On<iOS>());
				safeInsets.Top = Math.Max(20, safeInsets.Top);
				topBarHeight = navbarHeight + safeInsets.Top;
				contentPadding = new Thickness(safeInsets.Left, safeInsets.Top, safeInsets.Right, 0);
			}

			TopMenuView = new HtmlViewerTopMenuView
			{
				BindingContext = ViewModel,
				HeightRequest = topBarHeight,
				TranslationY = animated ? -topBarHeight : 0,
				ContentPadding = contentPadding
			};

			var addingView = TopMenuView;

			// X, Y and width are proportional, so the bar spans the full width while the height
			// stays absolute.
			AbsoluteLayout.SetLayoutFlags(addingView, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.WidthProportional);
			AbsoluteLayout.SetLayoutBounds(addingView, new Rectangle(0,0,1,topBarHeight));

			MainLayout.Children.Add(addingView);

			await Task.Delay(100);

			OnShowMenu?.Invoke(this, EventArgs.Empty);
			
			if(animated)
				await addingView.TranslateTo(0, 0, kMenuAnimationDuration, kMenuAnimationEasing);
		}

		protected async Task HideTopPanel(bool animated)
		{
			// While a hide is running, TopMenuView stays set, so ShowTopPanel also returns early
			// until removal finishes.
			if(TopMenuView?.IsVisible != true)
				return;

			if(_isHidingTopPanel)
				return;

			_isHidingTopPanel = true;

			var removingView = TopMenuView;

			OnHideMenu?.Invoke(this, EventArgs.Empty);

			if(animated)
				await removingView.TranslateTo(0, -removingView.Height, kMenuAnimationDuration, kMenuAnimationEasing);

			MainLayout.Children.Remove(removingView);

			// Clearing the field lets the next ShowTopPanel build a fresh bar.
			TopMenuView = null;

			_isHidingTopPanel = false;
		}

		protected async Task ShowBottomPanel(bool animated)
		{
		}

		protected async Task HideBottomPanel(bool animated)
		{
		}

		protected async Task ShowLeftPanel()
		{
		}

		protected async Task HideLeftPanel()
		{
		}

		protected async Task ShowRightPanel()
		{
		}

		protected async Task HideRightPanel()
		{
		}
	
		protected async Task HideSidePanels()
		{
			await Task.WhenAll(
				HideLeftPanel(),
				HideRightPanel()
			);
		}

		/// <summary>
		/// Does nothing while the top bar is hidden.
		/// </summary>
		protected void UpdateUI(bool renditionChanged = false)
		{
			TopMenuView?.UpdateUI(renditionChanged);
		}

		private void OnScreenSwiped(object sender, EventArgs args)
		{
			// The returned task is not awaited.
			SetMenuVisibility(true, true);
		}
	}
}
