/*
 * Hosts a document reader page built from a view model, a JavaScript-driven pager view, and top,
 * bottom, left and right menu views. The menu views are created on demand, added to MainLayout,
 * animated in, and removed again when hidden. The view model drives the page through events for
 * navigation, media overlays, menu and panel requests, and script execution. User actions flow
 * back to the view model through commands handed to the pager. InitReader stores the resources URL
 * and loads the document, and InitPager reads that URL to build the pager. OnAppearing calls
 * InitPager except in the PubPlayer idiom, where a splash view covers the layout until the view
 * model reports PageLoaded.
 */
using System;
using System.Threading.Tasks;
using System.Numerics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;

using Newtonsoft.Json;

using Lanvaria.Utils;

using AndroidOS = Android.OS;
using AndroidView = Android.Views;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class XReaderPage : ContentPage, IViewer, IPageWithMenus
    {
		#region Private Fields

		/// <summary>
		/// Backing field for ViewModel. CloseViewer sets it to null, which is why the event
		/// handlers below check the view model for null before using it.
		/// </summary>
		private XReaderPageViewModel vm;
		/// <summary>
		/// Set by InitReader and passed to the pager by InitPager, so it stays null if InitPager
		/// runs before InitReader.
		/// </summary>
		private string XReaderResourcesUrl;
        private XReaderPagerView pager;
        private XReaderTopMenuView TopMenuView;
        private XReaderLeftMenuView LeftMenuView;
        private XReaderRightMenuView RightMenuView;
        private XReaderBottomMenuView BottomMenuView;
        private XReaderSplashView SplashView;
        /// <summary>
        /// Size seen by the previous OnSizeAllocated call. Both values are null until the first
        /// allocation, so that first size is only recorded and does not resize the reader view.
        /// </summary>
        private double? _lastWidth = null;
        private double? _lastHeight = null;
        /// <summary>
        /// Set once by CloseViewer, so later close requests from the back button or
        /// ReaderShouldClose return immediately.
        /// </summary>
        private bool _closingViewer = false;

        /// <summary>
        /// Side panel width in points: 360, capped at the screen's shorter side minus 60. For
        /// example, a shorter side of 375 gives min(360, 315) = 315. The value is computed once
        /// when the page is constructed.
        /// </summary>
        private int SidePanelsWidth = Math.Min(360, DeviceManager.ScreenMinSidePoints - 60);

        /// <summary>
        /// Durations are in milliseconds and are passed to TranslateTo and FadeTo.
        /// </summary>
        private const uint kMenuAnimationDuration = 500;
        private const uint kSidePanelAnimationDuration = 350;
        private Easing kMenuAnimationEasing = Easing.CubicOut;
        private Easing kSidePanelAnimationEasing = Easing.CubicOut;

		#endregion



		#region Public Properties

		public XReaderPageViewModel ViewModel {
			get {
				return vm;
			}
			private set {
				// PropertyChanged is raised only when the reference actually changes.
				if (Object.Equals(vm, value))
					return;
				vm = value;
				OnPropertyChanged();
			}
		}

        protected XReaderPagerView Pager {
			get {
                return pager;
			}
			set {
				if (Object.Equals(pager, value))
					return;
				pager = value;
				OnPropertyChanged();
			}
		}

        public String ViewerIdentifier
        {
            get
            {
                return "XReader";
            }
        }

        /// <summary>
        /// Only the top menu counts here; the bottom menu's state is not consulted.
        /// </summary>
        protected bool IsMenuVisible {
            get {
                return TopMenuView?.IsVisible ?? false;
            }
        }

		/// <summary>
		/// Raised by the show and hide methods of the top menu and side panels.
		/// </summary>
		public event EventHandler OnShowMenu;
		public event EventHandler OnHideMenu;
		public event EventHandler OnShowSidePanel;
		public event EventHandler OnHideSidePanel;
		#endregion



		#region Constructor

        public XReaderPage()
		{
			InitializeComponent();

			// CloseViewer removes these two subscriptions.
			App.Backgrounded += OnAppBackgrounded;
			App.Resumed += OnAppResume;

            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            ViewModel = new XReaderPageViewModel();
			BindingContext = ViewModel;

            // Pushes the pager down by the Forms toolbar height so it starts below the toolbar.
            PagerViewContainer.Padding = new Thickness(0, UIManager.Current.FormsToolbarHeight, 0, 0);

            // DismisserView sits behind an open side panel. Tapping it hides both panels at once;
            // each hide returns immediately if its panel is not shown.
            DismisserView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await Task.WhenAll(
                        HideLeftPanel(),
                        HideRightPanel()
                        );
                })
            });

            // Each swipe moves toward the edge its panel lives on: swiping right closes the right
            // panel, and swiping left closes the left one.
            DismisserView.Effects.Add(new SwipeRecognizerEffect()
            {
                SwipeRightCommand = new Command(async () =>
                {
                    await HideRightPanel();
                }),
                SwipeLeftCommand = new Command(async () =>
                {
                    await HideLeftPanel();
                })
            });


            ViewModel.PropertyChanged += OnViewModelPropertyChanged;

            ViewModel.ReaderShouldClose += async (o, e) => {
				await CloseViewer();
			};
            ViewModel.NavigationChanged += OnNavigationChanged;
            ViewModel.MediaOverlayStatusChanged += OnMediaOverlayStatusChanged;
            // Item1 selects where the script runs and Item2 is the script text. The search
            // handlers below pass "*" as the target.
            ViewModel.ShouldExecuteJavascriptOnPage += (o, e) => { Pager?.ExecuteJavascript(e.Item1, e.Item2); };

            ViewModel.DisplayMainMenu += async (o, e) => {
                await SetMenuVisibility(true, true);
			};
            ViewModel.HideMainMenu += async (o, e) => {
                await SetMenuVisibility(false, true);
            };

            ViewModel.DisplayToc += async (o, e) => {
                await ShowLeftPanel();
            };
            ViewModel.DisplayAudioSettings += async (o, e) => {
                await ShowAudioSettings();
            };
            ViewModel.DisplayLocalizationSettings += async (o, e) => {
                await ShowLocalizationSettings();
            };
            ViewModel.DisplaySearch += async (o, e) => {
                await ShowRightPanel();
            };
            ViewModel.DisplaySearchResultsOnPage += (o, e) => {
                // Single quotes in the pattern are backslash-escaped so they cannot end the
                // JavaScript string literal. For example, the pattern it's becomes
                // window.XPUB.find('it\'s');.
                Pager?.ExecuteJavascript("*", "window.XPUB.find('" + ViewModel.CurrentSearchPattern.Replace("'", "\\'") + "');");
            };
            ViewModel.ClearSearchResultsOnPage += (o, e) => {
                Pager?.ExecuteJavascript("*", "window.XPUB.clearSearchResults();");
            };


            // In the PubPlayer idiom a splash view covers the whole layout, using proportional
            // bounds 0,0,1,1.
            if (App.CurrentIdiom == App.Idiom.PubPlayer)
			{
				SplashView = new XReaderSplashView();

				AbsoluteLayout.SetLayoutFlags(SplashView, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(SplashView, new Rectangle(0, 0, 1, 1));

				MainLayout.Children.Add(SplashView);

				ViewModel.PageLoaded += async (sender, e) =>
				{
					// The field is cleared before the 300 ms fade is awaited. Later PageLoaded
					// events and SetSplashProgress calls therefore do nothing, even while the fade
					// is still running.
					if (SplashView == null)
						return;
					
					var fadingSplash = SplashView;
					SplashView = null;

					await fadingSplash.FadeTo(0, 300);
					MainLayout.RaiseChild(Pager);
					MainLayout.Children.Remove(fadingSplash);
				};
			}
		}

		#endregion


        
		#region Overrides

		/// <summary>
		/// Non-PubPlayer pages build their pager here. InitPager guards against a second call, so
		/// reappearing is harmless.
		/// </summary>
		protected override async void OnAppearing()
		{
            base.OnAppearing();

            if (App.CurrentIdiom != App.Idiom.PubPlayer)
                InitPager();
            
            // With the Forms toolbar, ShowTopPanel ignores animated requests, so the non-animated
            // call made here is the only one that takes effect.
            if (UIManager.Current.UseFormsToolbar)
                await ShowTopPanel(false);
        }

        /// <summary>
        /// The check uses the Width and Height properties rather than the parameters. The reader
        /// view is resized only when the size differs from the previous one, and never on the first
        /// allocation.
        /// </summary>
        protected override async void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Workaround for xPUB: the WebView sometimes fails to resize PDF to fit the container.
            // We fix it by explicitly resizing pdf.js viewer after a new page is loaded.
            // On iOS, this seems happen when we animate its children, so we fix it also here
            if (this._lastWidth != Width || this._lastHeight != Height)
            {
                if(_lastWidth != null || _lastHeight != null)
                    await ViewModel.UpdateReaderViewSize(width, height);

                this._lastWidth = Width;
                this._lastHeight = Height;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // The returned task is not awaited; returning true tells the platform the back press
            // has been handled.
            CloseViewer();
            return true;
        }

        private void OnAppBackgrounded(object sender, EventArgs e)
        {
            // Saves user data when the app goes to the background; the save is not awaited.
            Pager?.SaveUserData();
        }

        private void OnAppResume(object sender, EventArgs e)
        {
            // Restores immersive mode when the app resumes; CloseViewer turns immersive mode off
            // again.
            DeviceManager.SetImmersiveMode(true);
        }

        #endregion


        
        #region Interface Public Methods

        public void SetSplashProgress(double value)
		{
            // Does nothing once the splash has faded, or in idioms that never create one.
            SplashView?.SetProgress(value);
		}

		/// <summary>
		/// On a load failure, shows an alert with the exception message and returns false, leaving
		/// the page unchanged. On success, applies the document's background colour and orientation
		/// limits, then makes sure the menus are hidden without animation.
		/// </summary>
		public async Task<Boolean> InitReader(string itemId, string xpubPayloadPath, string xpubPayloadUrl, string resourcesUrl)
		{
			XReaderResourcesUrl = resourcesUrl;
			
			try
			{
                await ViewModel.LoadDocument(itemId, xpubPayloadPath, xpubPayloadUrl);
            }
			catch(Exception e)
			{
				UIManager.Current.DisplayAlert("Cannot open XPUB", e.Message);
                return false;
			}

            BackgroundColor = ViewModel.Document.BackgroundColor;

            DeviceManager.SetTemporarySupportedInterfaceOrientations(ViewModel.Document.SupportsPortraitOrientation, ViewModel.Document.SupportsLandscapeOrientation);

            // Returns at once when no menu is showing.
            await SetMenuVisibility(false, false);

            return true;
		}

		/// <summary>
		/// Must run after InitReader so the resources URL and ItemId are available. Taps on the
		/// pager reach OnUserToggledMenuVisibility through ToggleMenuCommand; the other commands go
		/// straight to the view model.
		/// </summary>
		public void InitPager()
		{
            // Guard against multiple calls
            if (Pager != null)
                return;

            Pager = new XReaderPagerViewJS(XReaderResourcesUrl, ViewModel.ItemId)
            {
                GoToPageCommand = ViewModel.GoToPageCommand,
                GoToInitialPageCommand = ViewModel.GoToInitialPageCommand,
                UpdateReaderViewSizeCommand = ViewModel.UpdateReaderViewSizeCommand,
                ToggleMenuCommand = new Command(async () => await OnUserToggledMenuVisibility()),
                HandleXPUBMessageCommand = ViewModel.HandleXPUBMessageCommand
            };
			PagerViewContainer.Content = Pager;

			// These bindings have no explicit source, so they resolve against the view model that
			// the pager inherits as its binding context through the page.
			Pager.SetBinding(XReaderPagerView.IsFacingPagesProperty, new Binding("IsFacingPages"));
			Pager.SetBinding(XReaderPagerView.IsRightToLeftProperty, new Binding("Document.Current.IsRightToLeft"));
			Pager.SetBinding(XReaderPagerView.DocumentProperty, new Binding("Document"));
        }

        public async Task CloseViewer()
		{
			// Re-entry guard. The flag is never reset, so a page can only be closed once.
			if (_closingViewer)
				return;

			_closingViewer = true; 

			App.Resumed -= OnAppResume;
			App.Backgrounded -= OnAppBackgrounded;

			// User data is saved before the popups are closed and before the pager is disposed.
			if (Pager != null)
				await Pager.SaveUserData();

			// Delegate to current viewer adapter to close this viewer
			// It is possible that n > 0 popups are on the UI 
			await UIManager.Current.PopAllPopups(true);

            Pager?.Dispose();
			ViewModel?.Dispose();
            // After this, OnNavigationChanged and other handlers find a null view model.
            ViewModel = null;

            // The order differs by platform: iOS clears the temporary orientation limits before
            // closing the viewer, while other platforms clear them after.
            if(Device.RuntimePlatform == Device.iOS)
            {
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
                await XReader.CloseViewer(this);
            }
            else
            {
                await XReader.CloseViewer(this);
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
            }

            DeviceManager.SetImmersiveMode(false);
		}

		#endregion


		#region UIViewModel events

		/// <summary>
		/// Moves the pager to the view model's current page and refreshes whichever menus are open.
		/// HideSidePanels is started here but not awaited.
		/// </summary>
		private void OnNavigationChanged(object sender, Boolean renditionChanged)
		{
			if (ViewModel == null)
				return;

			Pager?.GoToPage(ViewModel.CurrentPageNumber);
            UpdateUI(renditionChanged);

			// On smartphones we hide side panels once you tap a link or a toc/search result
			if (Device.Idiom == TargetIdiom.Phone)
					HideSidePanels();
		}

		/// <summary>
		/// Pushes the view model's playback state, current page and active element id to the pager.
		/// Exceptions are reported to analytics instead of escaping the event handler.
		/// </summary>
		private void OnMediaOverlayStatusChanged(object sender, EventArgs e)
		{
			if (Pager == null)
				return;
			
			try
			{
				Pager.ApplyMediaOverlay(ViewModel.MediaOverlayIsPlaying, ViewModel.MediaOverlayCurrentPage, ViewModel.MediaOverlayActiveDOMElementId);
			}
			catch (Exception err)
			{
				Analytics.Current.TrackError(err);
			}
		}

		/// <summary>
		/// Only a change to CurrentBookmarks refreshes the menus, and that refresh is marshalled
		/// onto the main thread before it touches any views.
		/// </summary>
		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "CurrentBookmarks")
				Device.BeginInvokeOnMainThread(() =>
				{
                    UpdateUI();
                });
		}
		#endregion


		#region Menu panels
		/// <summary>
		/// An open menu is always closed. Opening it requires the current document to enable
		/// touch-to-open and annotation mode to be inactive.
		/// </summary>
		protected async Task OnUserToggledMenuVisibility()
		{
			if (IsMenuVisible)
				await SetMenuVisibility(false, true);
			else if(ViewModel.Document?.Current?.UIEnableTouchToOpenAppMenu == true && !ViewModel.IsAnnotationModeActive)
				await SetMenuVisibility(true, true);
		}

		/// <summary>
		/// When hiding, side panels close first, then the top and bottom menus close together. When
		/// showing, the page takes focus and both menus slide in concurrently.
		/// </summary>
		protected async Task SetMenuVisibility(Boolean value, Boolean animated)
		{
			if (!value && !IsMenuVisible)
				return;
			
			if(value==true)
			{
                Focus();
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

		protected async Task ShowTopPanel(Boolean animated)
        {
			// With the Forms toolbar only non-animated calls proceed; a top menu that already
			// exists is never replaced.
			if (UIManager.Current.UseFormsToolbar && animated)
				return;
			
            if (TopMenuView != null)
                return;

			// On iOS the safe-area top is added, with a minimum of 20. For example, 47 plus an
			// inset of 44 gives 91, and an inset of 0 gives 67.
			Double panelHeight = UIManager.Current.UseFormsToolbar ? UIManager.Current.FormsToolbarHeight : 47;
            Double panelTotalHeight = panelHeight;
            Thickness contentPadding = new Thickness(0);

            if (Device.RuntimePlatform == Device.iOS) {
				Thickness sai = this.On<iOS>().SafeAreaInsets();
				sai.Top = Math.Max(20, sai.Top);

				panelTotalHeight = panelHeight + sai.Top;
                contentPadding = new Thickness(sai.Left, sai.Top, sai.Right, 0);
			}

			TopMenuView = new XReaderTopMenuView {                 
				BindingContext = ViewModel,

                HeightRequest = panelTotalHeight,
                TranslationY = animated ? -panelTotalHeight : 0,
                ContentPadding = contentPadding
            };

            var addingView = TopMenuView;

            AbsoluteLayout.SetLayoutFlags(addingView, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            // Position and width are proportional while the height is absolute, so the panel spans
            // the full width at the top and is panelTotalHeight points tall.
            AbsoluteLayout.SetLayoutBounds(addingView, new Rectangle(0, 0, 1, panelTotalHeight));

            MainLayout.Children.Add(addingView);

			await Task.Delay(100);

			// OnShowMenu fires 100 ms after the view is added and before any slide-in starts.
			OnShowMenu?.Invoke(this, EventArgs.Empty);

            if (animated)
    			await addingView.TranslateTo(0, 0, kMenuAnimationDuration, kMenuAnimationEasing);
        }

		protected async Task HideTopPanel(Boolean animated)
        {
            // The Forms toolbar top panel is never removed by this method.
            if (UIManager.Current.UseFormsToolbar)
                return;
			
            if (TopMenuView?.IsVisible != true)
                return;

            // Blocks concurrent hides so the same view is not animated and removed twice.
            if (_isHidingTopPanel)
                return;
            _isHidingTopPanel = true;

			var removingView = TopMenuView;

			// OnHideMenu is raised before the slide-out animation.
			OnHideMenu?.Invoke(this, EventArgs.Empty);

            if (animated) {
                await removingView.TranslateTo(0, -removingView.Height, kMenuAnimationDuration, kMenuAnimationEasing);
            }

			MainLayout.Children.Remove(removingView);
			TopMenuView = null;

            _isHidingTopPanel = false;
        }

        /// <summary>
        /// True only while a HideTopPanel call is in progress.
        /// </summary>
        Boolean _isHidingTopPanel = false;

        /// <summary>
        /// Never shown on macOS, and only shown when the current document enables the page
        /// switcher.
        /// </summary>
        protected async Task ShowBottomPanel(Boolean animated)
        {
            if (Device.RuntimePlatform == Device.macOS)
                return;
            
            if (BottomMenuView != null)
                return;

            if (ViewModel?.Document?.Current?.UIEnablePageSwitcher != true)
                return;

			Double panelHeight = 100;
            Double panelTotalHeight = panelHeight;
            Thickness contentPadding = new Thickness(0);

			if (Device.RuntimePlatform == Device.iOS)
			{
				Thickness sai = this.On<iOS>().SafeAreaInsets();
				// The safe-area bottom is added to the 100-point panel; an inset of 34 gives 134.
				panelTotalHeight = panelHeight + sai.Bottom;
				contentPadding = new Thickness(sai.Left, 0, sai.Right, sai.Bottom);
			}

			BottomMenuView = new XReaderBottomMenuView
			{
				BindingContext = null,

				HeightRequest = panelTotalHeight,
				TranslationY = animated ? panelTotalHeight : 0,
				ContentPadding = contentPadding
            };

			var addingView = BottomMenuView;

			AbsoluteLayout.SetLayoutFlags(addingView, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
			// A proportional y of 1 anchors the panel to the bottom edge.
			AbsoluteLayout.SetLayoutBounds(addingView, new Rectangle(0, 1, 1, panelTotalHeight));

			MainLayout.Children.Add(addingView);

			await Task.Delay(100);

			// Dirty trick to circumvent "SetBinding can't be used anymore cause we are bound already" runtime exception
			addingView.BindingContext = ViewModel;

			if (animated)
				await addingView.TranslateTo(0, 0, kMenuAnimationDuration, kMenuAnimationEasing);
		}

        protected async Task HideBottomPanel(Boolean animated)
        {
			if (BottomMenuView?.IsVisible != true)
				return;
		
            if (_isHidingBottomPanel)
                return;
            _isHidingBottomPanel = true;

			var removingView = BottomMenuView;

            if (animated) {
				await removingView.TranslateTo(0, removingView.Height, kMenuAnimationDuration, kMenuAnimationEasing);
            }

			// The binding context is detached before the view leaves the layout.
			removingView.BindingContext = null;
			MainLayout.Children.Remove(removingView);
			BottomMenuView = null;

            _isHidingBottomPanel = false;
        }

        Boolean _isHidingBottomPanel = false;

		/// <summary>
		/// The panel starts off-screen at minus SidePanelsWidth and invisible. It is added, shown
		/// after a 100 ms delay, and then slid in while the dismisser fades in.
		/// </summary>
		protected async Task ShowLeftPanel()
		{
			if (LeftMenuView?.IsVisible ?? false)
				return;
			
			OnShowSidePanel?.Invoke(this, EventArgs.Empty);

			Thickness contentPadding = new Thickness(0);
			
			if (Device.RuntimePlatform == Device.iOS) {
				Thickness sai = this.On<iOS>().SafeAreaInsets();
				sai.Top = Math.Max(20, sai.Top);
				contentPadding = new Thickness(sai.Left, sai.Top, 0, sai.Bottom);
			}

            // The OS overlay padding is added to the top on every platform, on iOS on top of a
            // safe-area top of at least 20.
            contentPadding = new Thickness(
                contentPadding.Left,
				contentPadding.Top + UIManager.Current.OsOverlaysPadding.Top,
                contentPadding.Right,
                contentPadding.Bottom
                );
            
            LeftMenuView = new XReaderLeftMenuView
			{
				TranslationX = -SidePanelsWidth,
				ContentPadding = contentPadding,
                IsVisible = false
			};

			AbsoluteLayout.SetLayoutBounds(LeftMenuView, new Rectangle(0, 0, SidePanelsWidth, 1));

			// The dismisser is reset to transparent only when it is hidden, so opening a panel
			// while another is open keeps its current opacity.
			if (!DismisserView.IsVisible)
            {
	            DismisserView.Opacity = 0;
	            DismisserView.IsVisible = true;
            }

			MainLayout.Children.Add(LeftMenuView);

			// Add a little delay here to make sure the left menu view has been measured
            // Otherwise on Android, TranslateTo will animate the menu into a wrong location
			await Task.Delay(100);
			LeftMenuView.IsVisible = true;

			await Task.WhenAll(
				DismisserView.FadeTo(1, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
				LeftMenuView.TranslateTo(0, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
			);
		}

        /// <summary>
        /// Slides the panel out while fading the dismisser. It then hides the dismisser, removes
        /// the panel, and raises OnHideSidePanel.
        /// </summary>
        protected async Task HideLeftPanel()
        {
			if (LeftMenuView?.IsVisible != true)
				return;

			await Task.WhenAll(
				DismisserView.FadeTo(0, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
				LeftMenuView?.TranslateTo(-SidePanelsWidth, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
			);

			DismisserView.IsVisible = false;

			if(LeftMenuView != null) {
				MainLayout.Children.Remove(LeftMenuView);
				LeftMenuView = null;
			}
            
            OnHideSidePanel?.Invoke(this, EventArgs.Empty);
        }

		/// <summary>
		/// Mirrors ShowLeftPanel from the right edge. It uses the right safe-area inset and no OS
		/// overlay padding.
		/// </summary>
		protected async Task ShowRightPanel()
		{
			if (RightMenuView?.IsVisible ?? false)
				return;

			OnShowSidePanel?.Invoke(this, EventArgs.Empty);

			Thickness contentPadding = new Thickness(0);
			
			if (Device.RuntimePlatform == Device.iOS) {
				Thickness sai = this.On<iOS>().SafeAreaInsets();
				sai.Top = Math.Max(20, sai.Top);
				contentPadding = new Thickness(0, sai.Top, sai.Right, sai.Bottom);
			}

            RightMenuView = new XReaderRightMenuView
			{
				TranslationX = SidePanelsWidth,
				ContentPadding = contentPadding,
                IsVisible = false
            };

			AbsoluteLayout.SetLayoutBounds(RightMenuView, new Rectangle(1, 0, SidePanelsWidth, 1));

            if (!DismisserView.IsVisible)
            {
	            DismisserView.Opacity = 0;
	            DismisserView.IsVisible = true;
            }

			MainLayout.Children.Add(RightMenuView);

			// Add a little delay here to make sure the right menu view has been measured
			// Otherwise on Android, TranslateTo will animate the menu into a wrong location
			await Task.Delay(100);
			RightMenuView.IsVisible = true;

			// If not already searching, this has to be the first time showing the search panel.
            // Show keyboard and give it focus, so that the user can type the search pattern

            if (String.IsNullOrEmpty(ViewModel.CurrentSearchPattern))
                RightMenuView.ShowKeyboard();

            await Task.WhenAll(
				DismisserView.FadeTo(1, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
				RightMenuView.TranslateTo(0, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
			);
		}

        protected async Task HideRightPanel()
        {
			if (RightMenuView?.IsVisible != true)
				return;

			// Hide keyboard while closing this panel
            RightMenuView?.HideKeyboard();

			await Task.WhenAll(
				DismisserView.FadeTo(0, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
				RightMenuView?.TranslateTo(SidePanelsWidth, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
			);

			DismisserView.IsVisible = false;

			if (RightMenuView != null) {
				MainLayout.Children.Remove(RightMenuView);
				RightMenuView = null;
			}

            OnHideSidePanel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both panels hide concurrently; either call returns at once if its panel is not visible.
        /// </summary>
        protected async Task HideSidePanels()
        {
            await Task.WhenAll(
                HideLeftPanel(),
                HideRightPanel()
            );
        }


        /// <summary>
        /// The popup is capped at 480 by 500 points or the screen minus margins; for example, a
        /// screen 375 points wide gives a width of 325. It slides in and out from the top over 300
        /// ms, and the background animation is disabled on UWP.
        /// </summary>
        private async Task ShowAudioSettings()
		{
            var settingsPage = new PopupPage()
            {
                Content = new XReaderAudioSettingsView(ViewModel)
                {
                    WidthRequest = Math.Min(480, DeviceManager.ScreenWidthPoints - 50),
                    HeightRequest = Math.Min(500, DeviceManager.ScreenHeightPoints - 80),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
            settingsPage.Animation = new MoveAnimation()
            {
                PositionIn = MoveAnimationOptions.Top,
                PositionOut = MoveAnimationOptions.Top,
                DurationIn = 300,
                DurationOut = 300,
                HasBackgroundAnimation = Device.RuntimePlatform != "UWP"
            };
            await PopupNavigation.Instance.PushAsync(settingsPage);
        }
        
        /// <summary>
        /// Only the width is limited here, to 320 or the screen width minus 50. The height follows
        /// the content.
        /// </summary>
        private async Task ShowLocalizationSettings()
        {
            var settingsPage = new PopupPage()
            {
                Content = new XReaderLanguageSettingsView(ViewModel)
                {
                    WidthRequest = Math.Min(320, DeviceManager.ScreenWidthPoints - 50),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
            settingsPage.Animation = new MoveAnimation()
            {
                PositionIn = MoveAnimationOptions.Top,
                PositionOut = MoveAnimationOptions.Top,
                DurationIn = 300,
                DurationOut = 300,
                HasBackgroundAnimation = Device.RuntimePlatform != "UWP"
            };
            await PopupNavigation.Instance.PushAsync(settingsPage);
        }

        #endregion


        #region UI Methods
        /// <summary>
        /// Does nothing until the view model has a current page. Otherwise it forwards the
        /// rendition flag to every menu view that currently exists.
        /// </summary>
        protected void UpdateUI(Boolean renditionChanged = false)
        {
            if (ViewModel.CurrentPage == null)
                return;

            TopMenuView?.UpdateUI(renditionChanged);
            LeftMenuView?.UpdateUI(renditionChanged);
            RightMenuView?.UpdateUI(renditionChanged);
            BottomMenuView?.UpdateUI(renditionChanged);
        }
        #endregion
    }
}
