/*
 * Builds the slide-out side menu of a shelf page as a themed, scrollable column of tappable rows,
 * and turns each tap into one of the view's public events. The view holds only a weak link to its
 * page and reads colours, sizes and pictures from that page's theme, falling back to the default
 * theme once the page is gone. Update throws away the current column and rebuilds it in a fixed
 * order (account, home and library, LMS, custom hook, remote links, second hook, languages, app
 * actions), then puts it in the scroll view and scrolls to the top. A static flag lets only the
 * first tap through; WillShow clears it before the menu is shown again. Each row is a
 * ShelfMenuItem, a grid with an icon cell and a title cell that raises its own Tapped event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ValroVan.Views.Controls;

namespace ValroVan
{
    /// <summary>
    /// Gradient menu panel; the constructor only sets up an empty scroll view, so Update must be
    /// called before any items appear.
    /// </summary>
    public class ShelfMenuView : GradientContentView
    {
        /// <summary>
        /// Shared by every menu instance because it is static: the first handled tap sets it and
        /// blocks every later one until WillShow resets it. It is set only when the matching event
        /// has a subscriber, so taps on rows nobody listens to never lock the menu.
        /// </summary>
        private static bool buttonTappedFlag = false;

        /// <summary>
        /// Weak so that the menu does not keep its page alive; the ShelfPage property reads it on
        /// each access.
        /// </summary>
        private readonly WeakReference _parentShelfPage;

        /// <summary>
        /// Replaced by a new StackLayout on every Update; AddMenuItem and AddSectionSpacer always
        /// append to whatever instance this field holds at the time.
        /// </summary>
        private StackLayout MenuStack;
        private Xamarin.Forms.ScrollView MenuScroll;

        /// <summary>
        /// Raised with this view as sender and null event args; the link and language events
        /// instead carry the link URL or the language code as their argument.
        /// </summary>
        public event EventHandler TappedButtonLogin;
        public event EventHandler TappedButtonRestorePurchases;

        public event EventHandler TappedButtonRedeemCouponCode;

        public event EventHandler TappedButtonManageSubscription;

        public event EventHandler TappedButtonHome;

        public event EventHandler TappedButtonLibrary;

        public event EventHandler<string> TappedButtonLink;

        public event EventHandler TappedButtonAbout;

        public event EventHandler TappedButtonShare;

        public event EventHandler TappedButtonSettings;
        public event EventHandler TappedButtonAccount;
        public event EventHandler TappedButtonSync;

        public event EventHandler TappedButtonLogout;

        public event EventHandler<string> TappedButtonLocalization;

        public ShelfPage ShelfPage
        {
            get
            {
                // Returns null both when no page was given and when the page has been collected,
                // so callers must handle null.
                if (_parentShelfPage == null || !_parentShelfPage.IsAlive)
                {
                    return null;
                }
                return _parentShelfPage.Target as ShelfPage;
            }
        }

        public ThemeManager Theme
        {
            get
            {
                // Lets the view keep resolving theme values, for example while being built, even
                // after the page is gone.
                if (ShelfPage == null)
                {
                    return ThemeManager.DefaultTheme; // fallback to default theme
                }
                return this.ShelfPage.Theme;
            }
        }

        public ShelfMenuView(ShelfPage parentPage)
        {
            // Must come before the colour lookups below, because Theme reads the page through this
            // reference.
            _parentShelfPage = new WeakReference(parentPage);

            StartColor = Theme.GetColor("menu.background.color.start");
            EndColor = Theme.GetColor("menu.background.color.end");

            // Update later replaces this padding with the page's top content padding.
            this.Padding = 0;

            MenuStack = new StackLayout();
            MenuScroll = new Xamarin.Forms.ScrollView { Content = MenuStack };
            Content = MenuScroll;
        }

        public ShelfMenuItem AddMenuItem(string text, string iconPath, ShelfMenuView parent, Command command = null, bool tappable = true)
        {
            return AddMenuItemWithSubtitle(text, null, iconPath, parent, command, tappable);
        }

        public ShelfMenuItem AddMenuItemWithSubtitle(string title, string subtitle, string iconPath, ShelfMenuView parent, Command command = null, bool tappable = true)
        {
            // The parent's theme styles the row; parent is passed separately from this view,
            // though Update always passes this.
            var btn = new ShelfMenuItem(title, subtitle, iconPath, parent);

            // Rows built with tappable false get no highlight and never run the command, though
            // callers may still attach their own Tapped handlers.
            if (tappable)
            {
                // Subscribed before any handler the caller adds, so the highlight is applied first
                // and the command runs before those handlers. The highlight is never cleared; the
                // next Update builds fresh rows in the default colours.
                btn.Tapped += (sender, e) =>
                {
                    btn.BackgroundColor = parent.Theme.GetColor("menu.highlight.color");
                    btn.Title.TextColor = parent.Theme.GetColor("menu.text.highlighted.color");

                    // Subtitle stays null when the subtitle text was blank, so it has to be
                    // checked here.
                    if (btn.Subtitle != null)
                    {
                        btn.Subtitle.TextColor = parent.Theme.GetColor("menu.text.highlighted.color");
                    }

                    if (command != null)
                    {
                        // Inside this lambda, this is the menu view, not the row, so the command
                        // receives the ShelfMenuView as its parameter.
                        command.Execute(this);
                    }
                };
            }

            MenuStack.Children.Add(btn);

            return btn;
        }

        public void AddSectionSpacer(int customSize = -1)
        {
            // A non-negative customSize wins over the theme value. Example: AddSectionSpacer()
            // with a theme spacing of 12 adds a 12-unit transparent BoxView, while
            // AddSectionSpacer(0) adds nothing.
            var size = (customSize >= 0) ? customSize : Theme.GetFloat("menu.sections.spacing");

            if (size <= 0)
            {
                // no spacer
                return;
            }

            var views = MenuStack.Children;
            var spacer = new BoxView();
            spacer.BackgroundColor = Color.Transparent;
            spacer.HeightRequest = size;
            views.Add(spacer);
        }

        public void Update()
        {
            // Resets the old content to the top before it is replaced; the same scroll is done
            // again on a timer at the end.
            MenuScroll?.ScrollToAsync(0, 0, false);
            // Update expects the parent page to still be alive, since it reads its catalog below
            // and, on iOS, its safe-area insets.
            this.Padding = new Thickness(0, ShelfPage.ContentViewContentTopPadding, 0, 0);

            // A fresh stack, so every row added from here on goes into the new column; it only
            // becomes visible when it is given to MenuScroll at the end of Update.
            MenuStack = new StackLayout();
            MenuStack.Padding = new Thickness(Theme.GetFloat("menu.sections.padding.h"), Theme.GetFloat("menu.sections.padding.v"));
            MenuStack.Margin = 0;
            MenuStack.Spacing = Theme.GetFloat("menu.items.spacing");

            AddSectionSpacer();

            // account
            if (LoginManager.Current != null)
            {
                // With no signed-in user the account area is just a Login row; otherwise it shows
                // the user's display name.
                if (string.IsNullOrEmpty(LoginManager.CurrentUser))
                {
                    var btnLogin = AddMenuItem(LocalizedStrings.Login, Theme.GetPicture("menu.login.picture"), this, null, true);
                    btnLogin.Tapped += (sender, e) =>
                    {
                        if (!buttonTappedFlag && TappedButtonLogin != null)
                        {
                            buttonTappedFlag = true;
                            TappedButtonLogin(this, null);
                        }
                    };
                }
                else
                {
                    // current user
                    var currentUserDisplayName = (LoginManager.CurrentUserProfile?.DisplayName);
                    // A blank display name shows no account row at all, even for a signed-in user.
                    if (!String.IsNullOrWhiteSpace(currentUserDisplayName))
                    {
                        var tapUserHandler = new Command(() =>
                        {
                            if (LoginManager.Current?.HasUserProfilePage ?? false)
                            {
                                if (!buttonTappedFlag && TappedButtonAccount != null)
                                {
                                    buttonTappedFlag = true;
                                    TappedButtonAccount(this, null);
                                }
                            }
                        });

                        // account button
                        if (!String.IsNullOrEmpty("menu.account.picture.small"))
                        {
                            // The row is tappable, and so gets the highlight, only when the login
                            // provider offers a profile page; the account event is wired under the
                            // same condition.
                            var btnAccount = AddMenuItemWithSubtitle(LocalizedStrings.Account, (LoginManager.CurrentUserProfile?.DisplayName), Theme.GetPicture("menu.account.picture.small"), this, null, LoginManager.Current?.HasUserProfilePage ?? false);
                            if ((LoginManager.Current?.HasUserProfilePage ?? false))
                            {
                                btnAccount.Tapped += (sender, e) =>
                                {
                                    if (!buttonTappedFlag && TappedButtonAccount != null)
                                    {
                                        buttonTappedFlag = true;
                                        TappedButtonAccount(this, null);
                                    }
                                };
                            }

                        }
                        else
                        {
                            var imgCurrentUserPicture = new Image { Source = FileManager.ReadLocalImage(Theme.GetPicture("menu.account.picture")), WidthRequest = 48, HeightRequest = 48, VerticalOptions = LayoutOptions.Start };
                            AutomationProperties.SetIsInAccessibleTree(imgCurrentUserPicture, false);
                            var lblCurrentUser = new Label { Text = (LoginManager.CurrentUserProfile?.DisplayName), TextColor = Theme.GetColor("menu.text.color"), FontFamily = Theme.GetString("menu.font.family"), FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), FontAttributes = Theme.GetFontAttributes("menu.font.attributes"), VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.MiddleTruncation, Margin = new Thickness(0, 4, 0, 0) };

                            imgCurrentUserPicture.GestureRecognizers.Add(new TapGestureRecognizer()
                            {
                                Command = tapUserHandler
                            });

                            lblCurrentUser.GestureRecognizers.Add(new TapGestureRecognizer()
                            {
                                Command = tapUserHandler
                            });

                            MenuStack.Children.Add(imgCurrentUserPicture);
                            MenuStack.Children.Add(lblCurrentUser);
                        }
                    }
                }
            }

            //
            // Standard App Sections
            //

            if (App.Config.Shelf.Library.Enabled)
            {
                // Separates the account area from Home and Library only when an account area could
                // have been drawn.
                if (LoginManager.Current != null)
                {
                    AddSectionSpacer();
                }
                // home button
                var btnHome = AddMenuItem(LocalizedStrings.Home, Theme.GetPicture("menu.home.picture"), this, null, true);
                btnHome.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonHome != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonHome(this, null);
                    }
                };

                //library button
                var btnLibrary = AddMenuItem(LocalizedStrings.Library, Theme.GetPicture("menu.library.picture"), this, null, true);
                btnLibrary.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonLibrary != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonLibrary(this, null);
                    }
                };
            }

            if (App.Config.Shelf.LMS.Enabled)
            {
                // When Library is on, the LMS rows follow Home and Library with no spacer;
                // otherwise a spacer is added only if at least one LMS row will appear.
                if (!App.Config.Shelf.Library.Enabled)
                {
                    if (App.Config.Shelf.UI.Menu.Classes == true || App.Config.Shelf.UI.Menu.Stats == true)
                    {
                        AddSectionSpacer();
                    }
                }

                if (App.Config.Shelf.UI.Menu.Classes == true)
                {
                    // The command is run by the row's highlight handler, not by the shared tap
                    // flag, so it runs again on every tap.
                    var btnLMSClasses = AddMenuItem(LocalizedStrings.MyClasses, Theme.GetPicture("menu.lms.classes.picture"), this, new Command(async () =>
                    {
                        // Hides the menu before any login page, popup or redirect is shown.
                        await ShelfPage.SetPageMenuVisible(false, true, 100);

                        if (String.IsNullOrEmpty(LoginManager.CurrentUser))
                        {
                            await LoginManager.Current.DisplayLoginPageAsync();
                            // Checks again after the login page closes; if the user cancelled,
                            // nothing more happens.
                            if (String.IsNullOrEmpty(LoginManager.CurrentUser))
                            {
                                return;
                            }
                        }

                        // Both checks must yield false, so only a loaded profile without ADMIN and
                        // without TEACHER gets the in-app class list. With no profile, both sides
                        // are null, the comparison is false, and the user is sent to the web
                        // classes page.
                        if (LoginManager.CurrentUserProfile?.HasTag("ADMIN") == false && LoginManager.CurrentUserProfile?.HasTag("TEACHER") == false)
                        {
                            List<LMS.LmsClass> lmsClasses;
                            // The loading indicator is disposed, and so removed, as soon as the
                            // classes arrive and before the popup opens, even if fetching throws.
                            using (UIManager.Current.Loading(""))
                            {
                                lmsClasses = await LMS.LmsService.Current.GetClasses();
                            }
                            await UIManager.Current.PushPopup(new LMS.LmsClassesView(lmsClasses), LocalizedStrings.MyClasses, true, false, true);
                        }
                        else
                        {
                            await ShelfBackend.Current.RedirectToShelfWeb("/classes");
                        }
                    }), true);
                }

                if (App.Config.Shelf.UI.Menu.Stats == true)
                {
                    var btnLMSStats = AddMenuItem(LocalizedStrings.MyStatistics, Theme.GetPicture("menu.lms.stats.picture"), this, new Command(async () =>
                    {
                        await ShelfPage.SetPageMenuVisible(false, true, 100);

                        if (String.IsNullOrEmpty(LoginManager.CurrentUser))
                        {
                            await LoginManager.Current.DisplayLoginPageAsync();
                            if (String.IsNullOrEmpty(LoginManager.CurrentUser))
                            {
                                return;
                            }
                        }

                        // Same hide-then-login steps as the classes row, then the stats are shown
                        // for any signed-in user.
                        await LMS.LmsService.Current.DisplayUserStats();
                    }), true);
                }
            }


            // Hook for app-specific rows; anything it adds through AddMenuItem lands between the
            // standard sections and the remote links.
            App.CustomActions.ApplyPageMenuCustomization?.Execute(this);


            //
            // Downloadable sections
            //
            var links = CatalogManager.RemoteCatalog?.GetLinks();
            // A null or empty link list adds no spacer and no rows.
            if (links != null && links.Count > 0)
            {
                if (!App.Config.Shelf.Library.Enabled)
                {
                    AddSectionSpacer();
                }

                foreach (var link in links)
                {
                    // A link without a label falls back to the generic Link text; every link row
                    // shares the same picture.
                    var btnLink = AddMenuItem((String.IsNullOrEmpty(link.Label)) ? LocalizedStrings.Link : link.Label, Theme.GetPicture("menu.link.picture"), this, null, true);
                    btnLink.Tapped += (sender, e) =>
                    {
                        if (!buttonTappedFlag && TappedButtonLink != null)
                        {
                            buttonTappedFlag = true;
                            // Each pass of the foreach has its own link variable, so each row
                            // reports its own URL.
                            TappedButtonLink(this, link.Url);
                        }
                    };
                }
            }

            // Second hook; rows it adds go between the remote links and the language section.
            App.CustomActions.ApplyPageMenuCustomization2?.Execute(this);

            //
            // Localization section
            //
            var loclist = ShelfPage.Catalog.GetAvailableLocalizations();

            // A single language shows no section, since there would be nothing to switch to.
            if (loclist.Count > 1)
            {
                AddSectionSpacer();

                foreach (var loc in loclist)
                {
                    // The row for the catalog's current language starts with the checked picture
                    // and all others with the unchecked one.
                    var btLoc = AddMenuItem(loc.DisplayName, Theme.GetPicture(loc.Code == this.ShelfPage.Catalog.CurrentLocalization ? "menu.check.on.picture" : "menu.check.off.picture"), this, null, true);

                    // The tag lets the tap handler find all language rows among the other children
                    // of the stack.
                    btLoc.Tag = "locBtn";

                    btLoc.Tapped += (sender, e) =>
                    {
                        // The check marks are swapped locally at once, with no rebuild; if no one
                        // listens to the language event the marks still change but the flag stays
                        // clear.
                        if (!buttonTappedFlag)
                        {
                            (sender as ShelfMenuItem).SetIcon(Theme.GetPicture("menu.check.on.picture"));

                            // turn other loc btn off:
                            foreach (var view in MenuStack.Children.Where(view => view is ShelfMenuItem && view != sender && (view as ShelfMenuItem).Tag == "locBtn"))
                            {
                                (view as ShelfMenuItem).SetIcon(Theme.GetPicture("menu.check.off.picture"));
                            }

                            if (TappedButtonLocalization != null)
                            {
                                buttonTappedFlag = true;
                                TappedButtonLocalization(this, loc.Code);

                            }
                        }
                    };
                }
            }

            //
            // App/Library sections
            //

#pragma warning disable XFA001 // Xamarin.Forms API Problem
            AddSectionSpacer();

            // About, Sync and the closing spacer appear on every rebuild; the rows between them
            // depend on config and managers.
            var btnAbout = AddMenuItem(LocalizedStrings.About, Theme.GetPicture("menu.about.picture"), this, null, true);
            btnAbout.Tapped += (sender, e) =>
            {
                if (!buttonTappedFlag && TappedButtonAbout != null)
                {
                    buttonTappedFlag = true;
                    TappedButtonAbout(this, null);
                }
            };

            var metadataKeys = CatalogManager.RemoteCatalog?.GetItemMetadataKeys();
            var hasShareLink = false;
            if (Device.RuntimePlatform == Device.iOS)
            {
                // The share row appears only when the remote catalog defines the store-specific
                // key for this platform and that key has a localized name; a missing catalog or
                // key makes the chain null and hides the row.
                hasShareLink = metadataKeys?.FirstOrDefault(k => k.Name.Equals("sharelink-appstore"))?.LocalizedName != null;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                hasShareLink = metadataKeys?.FirstOrDefault(k => k.Name.Equals("sharelink-googleplay"))?.LocalizedName != null;
            }
            // On platforms other than iOS and Android the flag stays false, so there is no share
            // row.
            if (hasShareLink)
            {
                var btnShare = AddMenuItem(LocalizedStrings.ShareApp, Theme.GetPicture("menu.share.picture"), this, null, true);
                btnShare.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonShare != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonShare(this, null);
                    }
                };
            }

            if (CouponsManager.Enabled)
            {
                // If the theme has no coupon picture, the restore-purchases picture is used
                // instead.
                var btnCoupon = AddMenuItem(LocalizedStrings.RedeemCouponCode, Theme.GetPicture("menu.redeemcoupon.picture") ?? Theme.GetPicture("menu.restorepurchases.picture"), this, null, true);
                btnCoupon.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonRedeemCouponCode != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonRedeemCouponCode(this, null);
                    }
                };
            }

            if (SubscriptionsManager.Enabled)
            {
                var btnSubscription = AddMenuItem(LocalizedStrings.ManageSubscription, Theme.GetPicture("menu.subscription.picture"), this, null, true);
                btnSubscription.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonManageSubscription != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonManageSubscription(this, null);
                    }
                };
            }
            if (App.Config.Shelf.InAppPurchases.Enabled)
            {
                var btnRestore = AddMenuItem(LocalizedStrings.RestorePurchases, Theme.GetPicture("menu.restorepurchases.picture"), this, null, true);
                btnRestore.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonRestorePurchases != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonRestorePurchases(this, null);
                    }
                };
            }

            var btnSync = AddMenuItem(LocalizedStrings.SynchronizeCatalog, Theme.GetPicture("menu.sync.picture"), this, null, true);
            btnSync.Tapped += (sender, e) =>
            {
                if (!buttonTappedFlag && TappedButtonSync != null)
                {
                    buttonTappedFlag = true;
                    TappedButtonSync(this, null);
                }
            };
            // Logout is offered only with a login provider and a signed-in user, the same test
            // used for the Login row above.
            if (LoginManager.Current != null && !String.IsNullOrEmpty(LoginManager.CurrentUser))
            {
                var btnLogout = AddMenuItem(LocalizedStrings.Logout, Theme.GetPicture("menu.logout.picture"), this, null, true);
                btnLogout.Tapped += (sender, e) =>
                {
                    if (!buttonTappedFlag && TappedButtonLogout != null)
                    {
                        buttonTappedFlag = true;
                        TappedButtonLogout(this, null);
                    }
                };
            }

            AddSectionSpacer();
#pragma warning restore XFA001 // Xamarin.Forms API Problem

            // Only now does the rebuilt column replace the one that was shown.
            MenuScroll.Content = MenuStack;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Keeps the menu clear of the iOS status bar area, for example a top inset of
                // 47.33 becomes a 47-unit margin.
                var topInsets = (int)Math.Round(this.ShelfPage.On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets().Top);
                this.MenuScroll.Margin = new Thickness(0, topInsets, 0, 0);
            }

            // Runs once, 0.1 s later, since returning false stops the timer, so the scroll to the
            // top happens after the new column has been laid out; any error from the scroll is
            // ignored.
            Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
            {
                try
                {
                    MenuScroll?.ScrollToAsync(0, 0, false);
                }
                catch (Exception)
                {
                }
                return false;
            });


        }

        public void WillShow()
        {
            // Must be called each time the menu is about to be shown, otherwise every tap after
            // the first is ignored.
            buttonTappedFlag = false;
        }

        #region Menu Item Class

        /// <summary>
        /// One row: a fixed 48x48 icon cell and a title cell that takes the remaining width, with
        /// an optional subtitle in the same cell.
        /// </summary>
        public class ShelfMenuItem : Grid
        {
            private Image Image;

            /// <summary>
            /// Raised with the row itself as sender and null args; the language handler depends on
            /// that sender to find which row was tapped.
            /// </summary>
            public event EventHandler Tapped;

            private Label _Title;
            public Label Title
            {
                get { return _Title; }
                private set
                {
                    // Raises PropertyChanged only when a different label is set; the private
                    // setter is used once in the constructor.
                    if (Object.Equals(_Title, value))
                    {
                        return;
                    }
                    _Title = value;
                    this.OnPropertyChanged("Title");
                }
            }

            private Label _Subtitle;
            public Label Subtitle
            {
                get { return _Subtitle; }
                private set
                {
                    if (Object.Equals(_Subtitle, value))
                    {
                        return;
                    }
                    _Subtitle = value;
                    this.OnPropertyChanged("Subtitle");
                }
            }

            /// <summary>
            /// Empty by default; Update sets it to "locBtn" on language rows only.
            /// </summary>
            public string Tag = "";

            public ShelfMenuItem(string title, string subtitle, string iconPath, ShelfMenuView parent)
            {
                // define layout
                this.RowDefinitions.Add(new RowDefinition { Height = 48 });
                // One 48-unit row and a 48-unit icon column match the icon's fixed 48x48 size, so
                // each row has the same height.
                this.ColumnDefinitions.Add(new ColumnDefinition { Width = 48 });
                this.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                this.Padding = new Thickness(7, 0);
                this.Margin = 0;
                this.RowSpacing = 0;
                this.ColumnSpacing = 5;

                // add gesture recognizer
                var gr = new TapGestureRecognizer();
                // Turns the grid's tap gesture into the row's own Tapped event; nothing happens if
                // there are no subscribers.
                gr.Tapped += (sender, e) =>
                {
                    if (Tapped != null)
                    {
                        Tapped.Invoke(this, null);
                    }
                };
                this.GestureRecognizers.Add(gr);

                // add elements
                this.Children.Add(Image = new Image { Source = FileManager.ReadLocalImage(iconPath), HeightRequest = 48, MinimumHeightRequest = 48, WidthRequest = 48, MinimumWidthRequest = 48, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start }, 0, 0);
                AutomationProperties.SetIsInAccessibleTree(Image, false);

                Title = new Label { TextColor = parent.Theme.GetColor("menu.text.color"), FontFamily = parent.Theme.GetString("menu.font.family"), FontSize = parent.Theme.GetFloat("menu.font.size"), FontAttributes = parent.Theme.GetFontAttributes("menu.font.attributes"), VerticalOptions = LayoutOptions.Fill, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.StartAndExpand, LineBreakMode = LineBreakMode.TailTruncation };

                // The theme's menu.text.case value "upper" or "lower" changes the title case; any
                // other value keeps the title as given.
                if (parent.Theme.GetString("menu.text.case") == "upper")
                {
                    Title.Text = title.ToUpper();
                }
                else if (parent.Theme.GetString("menu.text.case") == "lower")
                {
                    Title.Text = title.ToLower();
                }
                else
                {
                    Title.Text = title;
                }
                this.Children.Add(Title, 1, 0);

                if (!String.IsNullOrWhiteSpace(subtitle))
                {
                    // Shares the title's cell but sits at its bottom edge, in a font 0.6 times the
                    // menu size, rounded: a size of 17 gives 10.2, then 10.
                    this.Children.Add(Subtitle = new Label { Text = subtitle, TextColor = parent.Theme.GetColor("menu.text.color"), FontFamily = parent.Theme.GetString("menu.font.family"), FontSize = Math.Round(parent.Theme.GetFloat("menu.font.size") * 0.6), VerticalOptions = LayoutOptions.End, VerticalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand, LineBreakMode = LineBreakMode.TailTruncation }, 1, 0);
                }
            }

            public void SetIcon(string iconPath)
            {
                // Image is set in the constructor, so this guard only matters if that step did not
                // complete.
                if (Image == null)
                {
                    return;
                }
                Image.Source = FileManager.ReadLocalImage(iconPath);
            }
        }
        #endregion
    }
}
