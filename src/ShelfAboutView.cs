using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using ValroVan.Views.Controls;

namespace ValroVan
{
	public class ShelfAboutView : ContentView, IPresentableDismissableView, IScrollableView
	{
		private readonly Image AppIconImage;
        private readonly Image AppPublisherLogoImage;
        private readonly Label TitleLabel;
		private readonly Label VersionLabel;
		private readonly Label DescriptionLabel;
		private readonly Label CopyrightLabel;
		/// <summary>
		/// A WeakReference does not keep its target alive, so this view does not extend the parent
		/// page's lifetime.
		/// </summary>
		private readonly WeakReference _parentShelfPage;
        /// <summary>
        /// Returns null whenever Content is not a ScrollView; the constructor sets Content to one,
        /// so after construction this is the scroll view built there.
        /// </summary>
        public ScrollView MainScrollView
        {
			get => Content as ScrollView;
        }

		protected ShelfPage ShelfPage {
			// Yields null if no page was given or the page has already been collected, so callers
			// must handle null.
			get => _parentShelfPage != null && _parentShelfPage.IsAlive ? _parentShelfPage.Target as ShelfPage : null;
		}

		protected ThemeManager Theme => ThemeManager.DefaultTheme;

		public ShelfAboutView (ShelfPage parentPage)
		{
            // Flow direction is set first so that every child created below inherits the app's
            // reading direction.
            FlowDirection = App.CurrentFlowDirection;

			_parentShelfPage = new WeakReference (parentPage);

			BackgroundColor = Theme.GetColor ("detail.background.primary.color");

			AppIconImage = new Image() {
				Source = ImageSource.FromResource ("appIcon.png", Assembly.GetExecutingAssembly ()),
				WidthRequest = 160,
				HeightRequest = 160,
				HorizontalOptions = LayoutOptions.Center
            };

			// Disable Icon from the accessibility tree. Rationale: 1) it is not actionable, and 2) since we have the title, we don't need to announce
			// the icon, so it will be more efficient. This will have to be revisited if we start making this dialog a list of actionable links, in which
			// case the focus starting on this dialog will be on a link rather than on the Icon.
			AutomationProperties.SetIsInAccessibleTree (AppIconImage, false);
            // This double-tap is the only way into the debug menu; it still works even though the
            // icon is hidden from accessibility services.
            AppIconImage.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command (DisplayDebugMenu),
				NumberOfTapsRequired = 2
			});

			TitleLabel = new Label() {
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Text = LocalizedStrings.AppTitle,
				FontFamily = Theme.GetString ("detail.title.font.family"),
				FontSize = Theme.GetFloat ("detail.title.font.size"),
				FontAttributes = Theme.GetFontAttributes ("detail.title.font.attributes"),
				TextColor = Theme.GetColor ("detail.title.text.color"),
				HorizontalTextAlignment = TextAlignment.Center,
			};

			var versionHorizontalOptions = LayoutOptions.CenterAndExpand;
			var sectionFieldTextColor = Theme.GetColor ("detail.section.field.text.color");
            var sectionFieldFontFamily = Theme.GetString ("detail.section.field.font.family");
            var sectionFieldFontSize = Theme.GetFloat ("detail.section.field.font.size");
            var sectionFieldFontAttributes = Theme.GetFontAttributes ("detail.section.field.font.attributes");
			CopyrightLabel = new AutodetectLinksLabel() {
				StyleClass = new List<string> { "SectionField" },
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Start,
				Text = LocalizedStrings.AppCopyright,
				FontFamily = sectionFieldFontFamily,
				FontSize = sectionFieldFontSize,
				FontAttributes = sectionFieldFontAttributes,
				TextColor = sectionFieldTextColor,
                LinkColor = Theme.GetColor("text.link.color"),
                HorizontalTextAlignment = TextAlignment.Center,
			};

			// The themed line height is used only when it is positive; otherwise -1 is assigned,
			// so a zero or missing theme value never forces a line height.
			DescriptionLabel = new AutodetectLinksLabel {
                StyleClass = new List<string> { "SectionField" },
				VerticalTextAlignment = TextAlignment.Start,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
                Text = LocalizedStrings.AppDescription,
				FontFamily = sectionFieldFontFamily,
				FontSize = sectionFieldFontSize,
				FontAttributes = sectionFieldFontAttributes,
				TextColor = sectionFieldTextColor,
				LinkColor = Theme.GetColor ("text.link.color"),
				LineHeight = Theme.GetFloat ("detail.section.field.text.lineHeight") > 0 ? Theme.GetFloat ("detail.section.field.text.lineHeight") : -1
            };

			// check if logo exists
			var assembly = typeof(App).GetTypeInfo().Assembly;
			ManifestResourceInfo logoFound = null;
			// The publisher logo is optional; if the resource is absent, AppPublisherLogoImage
			// stays null, and the same null check below keeps it out of the layout.
			logoFound = assembly.GetManifestResourceInfo("appPublisherLogo.png");

			if (logoFound != null) {
				AppPublisherLogoImage = new Image()
				{
					Source = ImageSource.FromResource ("appPublisherLogo.png", assembly),
					HeightRequest = 100,
					HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.End,
					Aspect = Aspect.AspectFit
				};
			}

			var versionString = Xamarin.Essentials.AppInfo.VersionString;
			var buildString = Xamarin.Essentials.AppInfo.BuildString;
			var assemblyName = new AssemblyName(assembly.FullName);
			// On Android in a 64-bit process the short version gets "/64" appended, so "5.2"
			// becomes "5.2/64".
			var rovVersion = App.Version.Short;

			if (Device.RuntimePlatform == Device.Android)
            {
				if (Environment.Is64BitProcess)
					rovVersion += "/64";
			}

			// Two lines: the localized version text, then a fixed tagline. Off UWP the inserted
			// value is "version (build - short)", e.g. "1.4 (57 - 5.2/64)". On UWP the build is
			// left out, giving "1.4 (5.2)".
			VersionLabel = new Label() {
                HorizontalOptions = versionHorizontalOptions,
				VerticalOptions = LayoutOptions.End,
				Text = string.Format("{0}\n{1}", 
                                     string.Format(LocalizedStrings.VersionX, (Device.RuntimePlatform != Device.UWP ? $"{versionString} ({buildString} - {rovVersion})" : $"{versionString} ({rovVersion})")),
                                     "Powered by ElraTia"),
				FontFamily = sectionFieldFontFamily,
				FontSize = sectionFieldFontSize,
				FontAttributes = sectionFieldFontAttributes,
				TextColor = sectionFieldTextColor,
				HorizontalTextAlignment = TextAlignment.Center
			};

			// Tapping the version line opens a fixed address in the app's modal web browser.
			VersionLabel.GestureRecognizers.Add (new TapGestureRecognizer () {
                Command = new Command (async () =>
        {
            await UIManager.Current.PushModalWebBrowser("http://shelf.elratia.com/");
        })
			});

			// The grid places its children in the same single cell, so a close button added below
			// overlays the top corner of the header stack.
			var grid = new Grid ();

			var appDescriptionView = new StackLayout {
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.Fill,
				BackgroundColor = Theme.GetColor ("detail.background.secondary.color"),
				Orientation = StackOrientation.Vertical,
				Padding = Theme.GetInteger("detail.layout.padding"),
				Spacing = Theme.GetInteger("detail.layout.padding"),
				Children = {
					AppIconImage,
					TitleLabel,
					CopyrightLabel
				}
			};
			grid.Children.Add (appDescriptionView);

			// Add a close button on macOS and on devices other than phones.
			if (Device.RuntimePlatform == Device.macOS) {
				var closeButton = new Image () {
					BackgroundColor = Color.Transparent,
					HeightRequest = 26,
					WidthRequest = 26,
					Margin = 18,
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.Start,
					Source = FileManager.GetImagePath ("xr_X.png")
				};
				closeButton.GestureRecognizers.Add (new TapGestureRecognizer () {
					Command = new Command (async () => await this.PopParentPageAsync ())
				});
				AutomationProperties.SetName (closeButton, LocalizedStrings.Close);
				grid.Children.Add (closeButton);
			} else if (Device.Idiom != TargetIdiom.Phone) {
				var closeButton = new ImageButton () {
					BackgroundColor = Color.Transparent,
					HeightRequest = 42,
					WidthRequest = 42,
					Padding = 10,
					Command = new Command (async () => await this.PopParentPageAsync ()),
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.End,
					Source = FileManager.GetImagePath ("xr_X.png")
				};
				AutomationProperties.SetName (closeButton, LocalizedStrings.Close);
				grid.Children.Add (closeButton);
			}

			// This spacer's height is the page's top padding minus the stack spacing, so spacer
			// plus spacing adds up to the padding. For example, 60 - 10 gives a 50 high box and 60
			// in total.
			if (Device.Idiom == TargetIdiom.Phone) {
				appDescriptionView.Children.Insert (0, new BoxView () {
					BackgroundColor = Color.Transparent,
					HeightRequest = ShelfPage.ContentViewContentTopPadding - appDescriptionView.Spacing
				});
			}

			var shelfDescriptionView = new StackLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.Fill,
				Orientation = StackOrientation.Vertical,
				Padding = Theme.GetInteger("detail.layout.padding"),
				Children = {
					DescriptionLabel
				}
			};
			if (logoFound != null) {
				// These 1-unit transparent boxes add one extra spacing gap before the logo and
				// before the version label.
				shelfDescriptionView.Children.Add (new BoxView () {
					BackgroundColor = Color.Transparent,
					HeightRequest = 1
				});
				shelfDescriptionView.Children.Add(AppPublisherLogoImage);
			}
			shelfDescriptionView.Children.Add (new BoxView () {
				BackgroundColor = Color.Transparent,
				HeightRequest = 1
			});
			shelfDescriptionView.Children.Add(VersionLabel);

            // Scroll order is the header grid first, then the description section. The
            // FillAndExpand options let the description section stretch to push the logo and
            // version toward the bottom.
            var mainScrollView = new ScrollView() {
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = new StackLayout {
					VerticalOptions = LayoutOptions.FillAndExpand,
					Children = {
						grid,
						shelfDescriptionView
					}
				}
			};

			Content = mainScrollView;

			// On macOS the margin goes from 0 to 1 after 0.1 s and back to 0 after another 0.1 s.
			// Each callback returns false, so each timer fires only once.
			if (Device.RuntimePlatform == Device.macOS) {
				Device.StartTimer (TimeSpan.FromSeconds (0.1), () => {
					Content.Margin = new Thickness (1);
					Device.StartTimer (TimeSpan.FromSeconds (0.1), () => {
						Content.Margin = new Thickness (0);
						return false;
					});
					return false;
				});
			}
		}

        /// <summary>
        /// Builds the option list each time it opens, then shows it. Each option's labels and
        /// captured values are fixed when the sheet is built, and its action runs only when the
        /// user picks it.
        /// </summary>
        async void DisplayDebugMenu()
        {
			var options = new List<Acr.UserDialogs.ActionSheetOption> {
				new Acr.UserDialogs.ActionSheetOption ("Turn Authoring Mode " + (App.AuthoringMode ? "OFF" : "ON"), async () => {
					App.AuthoringMode = !App.AuthoringMode;

                    if (App.AuthoringMode)
                    {
                        TitleLabel.Text = "Authoring Mode ON";

                        var wifiName = DeviceManager.WiFiSsid;
                        // An SSID reported as "0x" is treated like no SSID, so the user is told to
                        // connect to Wi-Fi.
                        if (wifiName == "0x")
                            wifiName = null;
                        if (string.IsNullOrEmpty(wifiName))
                            CopyrightLabel.Text = string.Format(LocalizedStrings.PubCommConnectToWiFiToBeSeenAsX, App.GetDeviceName());
                        else
                            CopyrightLabel.Text = string.Format(LocalizedStrings.PubCommNowVisibleAsXonWiFiNetworkY, App.GetDeviceName(), wifiName);
                    }
                    else
                    {
                        TitleLabel.Text = "Authoring Mode OFF";
                        CopyrightLabel.Text = LocalizedStrings.PubCommNowInvisible;
                    }
                    CopyrightLabel.FontAttributes = FontAttributes.Bold;

                    // Six 250 ms fades alternate the opacity 0,1,0,1,0,1. That makes three blinks
                    // over about 1.5 s, ending fully visible.
                    for(var i = 0; i < 6; i++) {
                        var opacity = (i % 2 == 0 ? 0 : 1);
                        await Task.WhenAll (
                            AppIconImage.FadeTo(opacity, 250),
                            TitleLabel.FadeTo(opacity, 250),
                            CopyrightLabel.FadeTo(opacity, 250)
                        );
                    }
				}, null)
			};

			// The catalog switch is offered only for this backend and only when a metadata key
			// with that name exists. That key's localized name serves as the password.
			if (CatalogManager.RemoteCatalog is ShelfCmsBackend) {
        		var catalog = CatalogManager.RemoteCatalog as ShelfCmsBackend;
                var itemKeys = catalog.GetItemMetadataKeys ();
                if (itemKeys.Any (k => k.Name.Equals ("test-password"))) {
                    var pwd = itemKeys.First (k => k.Name.Equals ("test-password")).LocalizedName;

                    options.Add (new Acr.UserDialogs.ActionSheetOption ("Switch to " + (catalog.UseTestCatalog ? "PRODUCTION" : "TEST") + " catalog", async () => {
                        // A password is asked for only when switching to the test catalog. Going
                        // back to production needs no prompt.
                        if (!catalog.UseTestCatalog) {
                            var result = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(new Acr.UserDialogs.PromptConfig { Title = "PASSWORD", InputType = Acr.UserDialogs.InputType.NumericPassword });
                            // A cancelled prompt or a mismatched entry leaves the catalog
                            // unchanged.
                            if (!result.Ok)
                                return;
                            if (!pwd.Equals(result.Text)) {
                                UIManager.Current.DisplayAlert ("ERROR", "WRONG PASSWORD");
                                return;
                            }
                        }

                        // The flag is flipped before the reload so that the reload picks up the
                        // newly selected catalog.
                        catalog.UseTestCatalog = !catalog.UseTestCatalog;
                        await UIManager.Current.ReloadCatalogAndRootPage (true);
                    }));
                }
            }

			// The token option appears only when push notifications are enabled in the app
			// configuration.
			if (App.Config.Shelf.PushNotifications.Enabled) {
				options.Add (new Acr.UserDialogs.ActionSheetOption ("Get Push Notifications Token", async () => {
					if (string.IsNullOrWhiteSpace (PushNotificationsManager.Token)) {
						await Acr.UserDialogs.UserDialogs.Instance.AlertAsync ("No Push Notifications Token Available", "The app did not get a token from the OS, probably permission was denied by user.");
						return;
					}

					// ConfirmAsync returns true only for the "Copy Token" button. "Close" or
					// dismissal returns without touching the clipboard.
					if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync (PushNotificationsManager.Token, "Push Notifications Token", "Copy Token", "Close"))
						return;

					await Xamarin.Essentials.Clipboard.SetTextAsync (PushNotificationsManager.Token);
				}, null));
			}

			// Same confirm-then-copy pattern as the push token, using the device ID.
			options.Add(new Acr.UserDialogs.ActionSheetOption ("Get Device ID", async () => {
				if (!await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync (DeviceManager.DeviceId, "Device ID", "Copy ID", "Close")) 
					return;

				await Xamarin.Essentials.Clipboard.SetTextAsync (DeviceManager.DeviceId);
			}));

			options.Add(new Acr.UserDialogs.ActionSheetOption ("Reset Walkthroughs", () => {
				// Clears the record of shown walkthroughs, so they can appear again.
				WalkthroughsManager.Current.ForgetDisplayedWalkthroughs();
			}));

            options.Add(new Acr.UserDialogs.ActionSheetOption("Request Review", async () =>
            {
                // On platforms where the store review plugin is unsupported, an alert is shown
                // instead of calling it.
                if(!Plugin.StoreReview.CrossStoreReview.IsSupported)
                {
					UIManager.Current.DisplayAlert("Not supported");
                    return;
                }

                await Plugin.StoreReview.CrossStoreReview.Current.RequestReview(false);
			}));

			// Android only. A loading indicator stays up while the page is popped, then after a 1
			// s wait the parent page's viewer is told to load the crash address. The using
			// declaration disposes the indicator when the lambda ends.
			if (Device.RuntimePlatform == Device.Android) {
				options.Add (new Acr.UserDialogs.ActionSheetOption ("Simulate WebView Crash", async () => {
					using var prog = UIManager.Current.Loading ("");
					await this.PopParentPageAsync ();
					await Task.Delay (1000);
					// The null-conditional calls make this a no-op if the parent page was
					// collected or has no viewer.
					ShelfPage?.PageViewer?.LoadContentFrom ("chrome://crash");
				}));
			}

			// The sheet title includes the package name. The cancel option has no action.
			Acr.UserDialogs.UserDialogs.Instance.ActionSheet (new Acr.UserDialogs.ActionSheetConfig {
				Title = "DEBUG MENU - " + Xamarin.Essentials.AppInfo.PackageName,
				Options = options,
				Cancel = new Acr.UserDialogs.ActionSheetOption (LocalizedStrings.Cancel)
			});
		}

		#region IPresentation implementation

		/// <summary>
		/// Presentation callbacks required by IPresentableDismissableView; this view does nothing
		/// on present or dismiss.
		/// </summary>
		public void Presented ()
		{
		}

		public void Dismissed ()
		{
		}

		#endregion

		/// <summary>
		/// Only forwards to the base implementation, adding no layout logic.
		/// </summary>
		protected override void OnSizeAllocated (double width, double height)
		{
			base.OnSizeAllocated (width, height);
		}
	}
}
