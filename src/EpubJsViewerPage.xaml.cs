/*
 * Hosts an EPUB reader page that shows the book in a web view and slides menu bars and side panels
 * over it. InitReader loads the document through the view model and must run before InitPager,
 * which builds the web view from the stored resources URL when the page appears. The constructor
 * subscribes to view model events, so the view model drives the page: it asks for menus, the table
 * of contents, search, settings, script execution and closing. The top and bottom bars share one
 * menu state keyed on the top bar, the left and right panels share one dismisser overlay, and each
 * panel view is created when shown and removed from the layout and nulled when hidden. CloseViewer
 * tears the page down once and leaves the view model null, which later event handlers check.
 */
using System;
using System.Collections.Generic;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System.Threading.Tasks;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EpubJsViewerPage : ContentPage, IViewer, IPageWithMenus
    {
        #region Public Properties

        /// <summary>
        /// Backing field for ViewModel; set to null by CloseViewer, after which OnNavigationChanged
        /// does nothing.
        /// </summary>
        private EpubJsViewerPageViewModel _viewModel;
        public EpubJsViewerPageViewModel ViewModel {
            get => _viewModel;
            private set {
                if (Equals(_viewModel, value)) return;  // no changes, return
                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }
        /// <summary>
        /// Created lazily by InitPager; stays null until the page first appears, so every call
        /// through it uses a null check.
        /// </summary>
        public EpubJsWebView WebView;

        #endregion

        #region Private Properties

        /// <summary>
        /// Set by InitReader and read by InitPager to locate index.html; Path.Combine throws if
        /// InitPager runs while this is still null.
        /// </summary>
        private string EpubJsResourcesUrl;
        
        /// <summary>
        /// Each panel field is non-null only while that panel is in MainLayout; the Show methods
        /// create the view and the Hide methods remove it and reset the field.
        /// </summary>
        private EpubJsTopMenuView TopMenuView;
        private EpubJsLeftMenuView LeftMenuView;
        private EpubJsRightMenuView RightMenuView;
        private EpubJsBottomMenuView BottomMenuView;
        private double? _lastWidth = null;
        private double? _lastHeight = null;
        /// <summary>
        /// Side panel width in points, capped at 360 and kept 60 points under the screen's shorter
        /// side; for example, a 375-point side gives Math.Min(360, 315) = 315.
        /// </summary>
        private int SidePanelsWidth = Math.Min(360, DeviceManager.ScreenMinSidePoints - 60);
        /// <summary>
        /// Latches on the first CloseViewer call and is never reset, so teardown runs at most once.
        /// </summary>
        private bool _closingViewer = false;
        
        private Easing kMenuAnimationEasing = Easing.CubicOut;
        /// <summary>
        /// Durations are in milliseconds, as the animation extension methods expect.
        /// </summary>
        private const uint kMenuAnimationDuration = 500;

        private Easing kSidePanelAnimationEasing = Easing.CubicOut;
        private const uint kSidePanelAnimationDuration = 350;

        /// <summary>
        /// Set while a hide animation runs, because the panel field is cleared only after the
        /// animation, and a second hide call in that window would otherwise animate and remove the
        /// same view again.
        /// </summary>
        private bool _isHidingTopPanel = false;
        private bool _isHidingBottomPanel = false;
        
        public string ViewerIdentifier => "EpubJsViewer";
        public event EventHandler OnShowMenu;
        public event EventHandler OnHideMenu;
        public event EventHandler OnShowSidePanel;
        public event EventHandler OnHideSidePanel;

        /// <summary>
        /// Menu visibility depends only on the top bar; the bottom bar is assumed to follow it.
        /// </summary>
        protected bool IsMenuVisible => TopMenuView?.IsVisible ?? false;

        #endregion

        #region Initialization

        public EpubJsViewerPage() {
            InitializeComponent();

            App.Backgrounded += OnAppBackgrounded;
            App.Resumed += OnAppResume;
            
            this.Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
            
            ViewModel = new EpubJsViewerPageViewModel();
            BindingContext = ViewModel;

            // Tapping the overlay behind a side panel closes both side panels together; each hide
            // returns early if its panel is not shown.
            DismisserView.GestureRecognizers.Add(new TapGestureRecognizer {
                Command = new Command(async _ => {
                    await Task.WhenAll(
                        HideLeftPanel(),
                        HideRightPanel()
                    );
                })
            });
            // Swipe direction picks the panel: a right swipe pushes the right panel off to the
            // right, and a left swipe pushes the left panel off to the left.
            DismisserView.Effects.Add(new Lanvaria.Utils.SwipeRecognizerEffect {
                SwipeRightCommand = new Command(async _ => await HideRightPanel()),
                SwipeLeftCommand = new Command(async _ => await HideLeftPanel())
            });

            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ViewModel.ReaderShouldClose += async (o, e) => await CloseViewer();
            ViewModel.NavigationChanged += OnNavigationChanged;
            // The event argument is a pair whose second item is the script text; it is dropped if
            // the web view has not been built yet.
            ViewModel.ShouldExecuteJavascriptOnPage += (o, e) => WebView?.ExecuteJavaScript(e.Item2);
            ViewModel.DisplayMainMenu += async (o, e) => await SetMenuVisibility(true, true);
            ViewModel.HideMainMenu += async (o, e) => await SetMenuVisibility(false, true);
            ViewModel.DisplayToc += async (o, e) => await ShowLeftPanel();
            ViewModel.DisplaySearch += async (o, e) => await ShowRightPanel();
            ViewModel.DisplaySettings += async (o, e) => await ShowSettings();
            ViewModel.ClearSearchResultsOnPage += (o, e) => WebView?.ExecuteJavaScript("ValroVan.clearSearchResults();");
        }

        #endregion

        #region UI Updates

        protected override async void OnAppearing() {
            base.OnAppearing();
            // The web view is built on appearing for every idiom except PubPlayer; InitPager's
            // null guard makes repeated appearances harmless.
            if (App.CurrentIdiom != App.Idiom.PubPlayer) InitPager();
        }

        protected override bool OnBackButtonPressed() {
            // Back is always consumed, and closing goes through CloseViewer so that popups, the
            // view model and orientation settings are cleaned up first.
            this.CloseViewer();
            return true; // Prevents the back navigation
        }

        private void OnAppBackgrounded(object sender, EventArgs e) {
            
        }

        private void OnAppResume(object sender, EventArgs e) {
            // Immersive mode is turned back on after resume; CloseViewer unsubscribes this handler
            // before turning the mode off.
            DeviceManager.SetImmersiveMode(true);
        }

        #endregion

        #region Reader Functions

        /// <summary>
        /// Returns false after showing an alert if loading throws, and then skips the background,
        /// orientation and menu setup; returns true once the page is ready.
        /// </summary>
        public async Task<bool> InitReader(string itemId, string epubPayloadPath, string epubPayloadUrl, string resourcesUrl) {
            EpubJsResourcesUrl = resourcesUrl;
            try {
                await ViewModel.LoadDocument(itemId, epubPayloadPath, epubPayloadUrl);
            } catch (System.Exception e) {
                UIManager.Current.DisplayAlert("Cannot open EPUB", e.Message, null);
                return false;
            }

            BackgroundColor = Color.White;
            DeviceManager.SetTemporarySupportedInterfaceOrientations(true, false);
            // Starts with the menu hidden; when no top bar exists yet, this call returns at once.
            await SetMenuVisibility(false, false);
            return true;
        }

        public void InitPager() {
            if (WebView != null) return;
            
            // The web view passes its load and script-message commands through to the view model,
            // while taps toggle the menu on the page.
            WebView = new EpubJsWebView(Path.Combine(EpubJsResourcesUrl, "index.html"), ViewModel.ItemId) {
                LoadEpubCommand = ViewModel.LoadEpubCommand,
                ToggleMenuCommand = new Command(async _ => await OnUserToggledMenuVisibility()),
                HandleJavascriptMessageCommand = ViewModel.HandleJavascriptMessageCommand
            };
            
            AbsoluteLayout.SetLayoutFlags(WebView, (AbsoluteLayoutFlags.All));
            AbsoluteLayout.SetLayoutBounds(WebView, new Rectangle(0f, 0f, 1f, 1f));
            // Inserted at index 0 so it sits beneath the menus, dismisser and loader that are
            // added to MainLayout afterwards.
            MainLayout.Children.Insert(0, WebView);
        }
        
        private async Task ShowSettings() {
            // The popup fits the screen with margins; for example, a 400 × 700 point screen gives
            // 350 × 360.
            var popupPage = new PopupPage {
                Content = new EpubJsSettingsView(ViewModel) {
                    WidthRequest = Math.Min(480, DeviceManager.ScreenWidthPoints - 50),
                    HeightRequest = Math.Min(360, DeviceManager.ScreenHeightPoints - 80),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                },
                Animation = new MoveAnimation {
                    PositionIn = MoveAnimationOptions.Right,
                    PositionOut = MoveAnimationOptions.Right,
                    DurationIn = 300,
                    DurationOut = 300,
                    HasBackgroundAnimation = Device.RuntimePlatform != Device.UWP
                }
            };

            await PopupNavigation.Instance.PushAsync(popupPage);
        }

        public async Task CloseViewer() {
            if (_closingViewer) return;
            _closingViewer = true;
            
            App.Resumed -= OnAppResume;
            App.Backgrounded -= OnAppBackgrounded;
            // Popups go first so the settings popup, which holds the view model, is closed before
            // that view model is disposed.
            await UIManager.Current.PopAllPopups(true);
            ViewModel?.Dispose();
            ViewModel = null;
            // On iOS the temporary orientation limits are cleared before the viewer is closed; on
            // other platforms they are cleared after it closes.
            if (Device.RuntimePlatform == "iOS") {
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
                await EpubJsViewer.CloseViewer(this);
            } else {
                await EpubJsViewer.CloseViewer(this);
                DeviceManager.ClearTemporarySupportedInterfaceOrientations();
            }
            DeviceManager.SetImmersiveMode(false);
        }
        
        #endregion

        #region Events

        /// <summary>
        /// Runs after each navigation: panels refresh, phones close any open side panel, and the
        /// first call fades out the loading overlay.
        /// </summary>
        async void OnNavigationChanged(object sender, bool renditionChanged) {
            if (ViewModel == null) return;
            UpdateUI(renditionChanged);
            if (Device.Idiom == TargetIdiom.Phone) HideSidePanels();

            // The loader is hidden only after the fade finishes, so later navigations see
            // IsVisible false and skip this block.
            if (InitialLoader.IsVisible) {
                await InitialLoader.FadeTo(0, 300, Easing.CubicOut);
                InitialLoaderIndicator.IsRunning = false;
                InitialLoader.IsVisible = false;
            }
        }

        void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Only bookmark changes refresh the panels, and the refresh is posted to the main
            // thread because the event may be raised off it.
            if (e.PropertyName == nameof(ViewModel.Bookmarks)) {
                Device.BeginInvokeOnMainThread(() => UpdateUI());
            }
        }

        #endregion

        #region Menu Functions

        protected async Task OnUserToggledMenuVisibility() {
            if (IsMenuVisible) {
                await SetMenuVisibility(false, true);
            } else {
                await SetMenuVisibility(true, true);
            }
        }
        
        /// <summary>
        /// Hiding first closes any side panel, then slides both bars out in parallel; showing
        /// relies on each Show method's own guard when a bar already exists.
        /// </summary>
        protected async Task SetMenuVisibility(bool value, bool animated) {
            if (!value && !IsMenuVisible) return;

            if (value) {
                await Task.WhenAll(
                    ShowTopPanel(animated),
                    ShowBottomPanel(animated)
                );
            } else {
                await HideSidePanels();
                await Task.WhenAll(
                    HideTopPanel(animated),
                    HideBottomPanel(animated)
                );
            }
        }

        // TOP
        protected async Task ShowTopPanel(bool animated) {
            if (TopMenuView != null) return;
            
            // On iOS the bar is 47 points plus the top safe inset, with the inset at least 20; for
            // example, an inset of 44 gives 91, and an inset of 0 gives 67. Elsewhere the bar is
            // 60 points with no padding.
            double baseHeight = Device.RuntimePlatform == Device.iOS ? 47 : 60;
            double barHeight = baseHeight;
            Thickness padding = new Thickness(0);

            if (Device.RuntimePlatform == Device.iOS) {
                Thickness safeAreaInsets = this.On<iOS>().SafeAreaInsets();
                safeAreaInsets.Top = Math.Max(20, safeAreaInsets.Top);
                barHeight = baseHeight + safeAreaInsets.Top;
                padding = new Thickness(safeAreaInsets.Left, safeAreaInsets.Top, safeAreaInsets.Right, 0);
            }
                
            TopMenuView = new EpubJsTopMenuView {
                BindingContext = ViewModel,
                HeightRequest = barHeight,
                TranslationY = animated ? -barHeight : 0,
                ContentPadding = padding
            };

            EpubJsTopMenuView addingView = TopMenuView;
            AbsoluteLayout.SetLayoutFlags(addingView, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            // X and width are proportional, filling the full width at the top, while the height
            // stays absolute in points.
            AbsoluteLayout.SetLayoutBounds(addingView, new Rectangle(0f, 0f, 1f, barHeight));
            MainLayout.Children.Add(addingView);
            // The short delay lets the layout place the new view before the show event and the
            // slide animation.
            await Task.Delay(100);
            
            OnShowMenu?.Invoke(this, EventArgs.Empty);
            if (animated) {
                await addingView.TranslateTo(0, 0, kMenuAnimationDuration, kMenuAnimationEasing);
            }
        }
        
        protected async Task HideTopPanel(bool animated) {
            if (TopMenuView?.IsVisible != true) return;
            if (_isHidingTopPanel) return;
            _isHidingTopPanel = true;

            EpubJsTopMenuView removingView = TopMenuView;
            // The hide event is raised before the slide-out, while the show event is raised after
            // the view is added.
            OnHideMenu?.Invoke(this, EventArgs.Empty);
            if (animated) {
                // Slides up by the bar's measured height, so the bar leaves the screen whatever
                // its inset-based height was.
                await removingView.TranslateTo(0, -removingView.Height, kMenuAnimationDuration, kMenuAnimationEasing);
            }
            MainLayout.Children.Remove(removingView);
            TopMenuView = null;
            
            _isHidingTopPanel = false;
        }

        // BOTTOM
        protected async Task ShowBottomPanel(bool animated) {
            if (BottomMenuView != null) return;
            // The bottom bar is 70 points plus the bottom safe inset on iOS; for example, an inset
            // of 34 gives 104.
            double baseHeight = 70;
            double barHeight = baseHeight;
            Thickness padding = new Thickness(0, 0, 0, 10);

            if (Device.RuntimePlatform == Device.iOS) {
                Thickness safeAreaInsets = this.On<iOS>().SafeAreaInsets();
                barHeight = baseHeight + safeAreaInsets.Bottom;
                padding = new Thickness(safeAreaInsets.Left, 0, safeAreaInsets.Right, safeAreaInsets.Bottom);
            }
                
            // The binding context stays null until the view is in the layout; it is assigned after
            // the delay, together with the one-way percentage binding.
            BottomMenuView = new EpubJsBottomMenuView {
                BindingContext = null,
                HeightRequest = barHeight,
                TranslationY = animated ? barHeight : 0,
                Padding = padding
            };

            EpubJsBottomMenuView addingView = BottomMenuView;
            AbsoluteLayout.SetLayoutFlags(addingView, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            // A proportional Y of 1 anchors the bar to the bottom edge.
            AbsoluteLayout.SetLayoutBounds(addingView, new Rectangle(0f, 1f, 1f, barHeight));
            MainLayout.Children.Add(addingView);
            await Task.Delay(100);
            
            addingView.BindingContext = ViewModel;
            addingView.SetBinding(EpubJsBottomMenuView.LocationPercentageProperty, "CurrentLocation.Percentage", BindingMode.OneWay);
            if (animated) {
                await addingView.TranslateTo(0, 0, kMenuAnimationDuration, kMenuAnimationEasing);
            }
        }

        protected async Task HideBottomPanel(bool animated) {
            if (BottomMenuView?.IsVisible != true) return;
            if (_isHidingBottomPanel) return;
            _isHidingBottomPanel = true;
            
            var removingView = BottomMenuView;
            // Slides down by the bar's own height before it is removed.
            if (animated) await removingView.TranslateTo(0, removingView.Height, kMenuAnimationDuration, kMenuAnimationEasing);
            removingView.BindingContext = null; // Important to avoid memory leaks!
            MainLayout.Children.Remove(removingView);
            BottomMenuView = null;
            
            _isHidingBottomPanel = false;
        }

        // SIDES
        protected async Task ShowLeftPanel() {
            // Returns if the panel is already shown, so repeated requests do not stack views.
            if (LeftMenuView?.IsVisible ?? false) return;
            OnShowSidePanel?.Invoke(this, EventArgs.Empty);
            Thickness padding = new Thickness(0);
            if (Device.RuntimePlatform == Device.iOS) {
                Thickness safeAreaInsets = this.On<iOS>().SafeAreaInsets();
                safeAreaInsets.Top = Math.Max(20, safeAreaInsets.Top);
                padding = new Thickness(safeAreaInsets.Left, safeAreaInsets.Top, 0, safeAreaInsets.Bottom);
            }
            
            // Starts shifted left by its full width and slides to 0 after it is added.
            LeftMenuView = new EpubJsLeftMenuView {
                TranslationX = -SidePanelsWidth,
                ContentPadding = padding
            };
            // Only LayoutBounds are set; the flags come from EpubJsLeftMenuView.xaml (position and
            // height proportional), so the width is SidePanelsWidth points and the height is full.
            AbsoluteLayout.SetLayoutBounds(LeftMenuView, new Rectangle(0f, 0f, SidePanelsWidth, 1f));

            // The shared overlay is made visible at opacity 0 so it can fade in together with the
            // panel; if the other panel already made it visible, it is left as it is.
            if (!DismisserView.IsVisible) {
                DismisserView.Opacity = 0;
                DismisserView.IsVisible = true;
            }
            MainLayout.Children.Add(LeftMenuView);
            await Task.Delay(100);
            
            await Task.WhenAll(
                DismisserView.FadeTo(1, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
                LeftMenuView.TranslateTo(0, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
            );
        }
        /// <summary>
        /// Fades the overlay and slides the panel off the left edge together, then removes the
        /// panel and raises the hide event last.
        /// </summary>
        protected async Task HideLeftPanel() {
            if (LeftMenuView?.IsVisible != true) return;
            await Task.WhenAll(
                DismisserView.FadeTo(0, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
                LeftMenuView.TranslateTo(-SidePanelsWidth, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
            );
            // The overlay stays in the layout but stops receiving taps once it is invisible.
            DismisserView.IsVisible = false;
            MainLayout.Children.Remove(LeftMenuView);
            LeftMenuView = null;
            OnHideSidePanel?.Invoke(this, EventArgs.Empty);
        }
        
        protected async Task ShowRightPanel() {
            if (RightMenuView?.IsVisible ?? false) return;
            OnShowSidePanel?.Invoke(this, EventArgs.Empty);

            Thickness padding = new Thickness(0);
            if (Device.RuntimePlatform == Device.iOS) {
                Thickness safeAreaInsets = this.On<iOS>().SafeAreaInsets();
                safeAreaInsets.Top = Math.Max(20, safeAreaInsets.Top);
                padding = new Thickness(0, safeAreaInsets.Top, safeAreaInsets.Right, safeAreaInsets.Bottom);
            }
            
            RightMenuView = new EpubJsRightMenuView {
                TranslationX = SidePanelsWidth,
                ContentPadding = padding
            };
            // The same bounds as the left panel, but anchored at X 1 instead of 0.
            AbsoluteLayout.SetLayoutBounds(RightMenuView, new Rectangle(1f, 0f, SidePanelsWidth, 1f));

            if (!DismisserView.IsVisible) {
                DismisserView.Opacity = 0;
                DismisserView.IsVisible = true;
            }
            MainLayout.Children.Add(RightMenuView);
            await Task.Delay(100);
            
            // The keyboard opens only when no search pattern is set, so returning to existing
            // results leaves the list uncovered.
            if (string.IsNullOrEmpty(ViewModel.CurrentSearchPattern)) RightMenuView.ShowKeyboard();
            await Task.WhenAll(
                DismisserView.FadeTo(1, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
                RightMenuView.TranslateTo(0, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
            );
        }
        protected async Task HideRightPanel() {
            if (RightMenuView?.IsVisible != true) return;
            // The keyboard is dismissed before the slide-out starts.
            RightMenuView.HideKeyboard();
            await Task.WhenAll(
                DismisserView.FadeTo(0, kSidePanelAnimationDuration, kSidePanelAnimationEasing),
                RightMenuView.TranslateTo(SidePanelsWidth, 0, kSidePanelAnimationDuration, kSidePanelAnimationEasing)
            );
            DismisserView.IsVisible = false;
            MainLayout.Children.Remove(RightMenuView);
            RightMenuView = null;
            OnHideSidePanel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both hides run at once; a panel that is not shown returns at once.
        /// </summary>
        protected async Task HideSidePanels() {
            await Task.WhenAll(
                HideLeftPanel(),
                HideRightPanel()
            );
        }
        
        #endregion

        #region Helper Functions
        
        /// <summary>
        /// Passes the rendition flag on to whichever panels exist; views that are not shown are
        /// skipped through the null checks.
        /// </summary>
        protected void UpdateUI(bool renditionChanged = false) {
            TopMenuView?.UpdateUI(renditionChanged);
            LeftMenuView?.UpdateUI(renditionChanged);
            RightMenuView?.UpdateUI(renditionChanged);
            BottomMenuView?.UpdateUI(renditionChanged);
        }

        #endregion
    }
}
