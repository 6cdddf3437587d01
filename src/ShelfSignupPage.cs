/*
 * Builds a popup signup form over the login page and, when the user submits, checks the input and
 * creates the account. The constructor reads theme values, screen size, app config and the signup
 * meta list from App.CustomActions. From these it lays out the fixed fields, extra text or number
 * fields, a privacy switch, an optional consent switch and one switch per boolean meta item.
 * Entries and switches that carry meta values are kept in two lists and tagged with their meta key
 * in AutomationId, which DoSignup uses to map input back to keys. DoSignup runs its checks in a
 * fixed order and stops at the first failure with an alert; when all pass it signs up through the
 * login manager, logs in through the parent page and closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace ValroVan
{
    /// <summary>
    /// A Rg.Plugins.Popup page, so it is shown and dismissed through PopupNavigation.Instance
    /// rather than a Xamarin.Forms navigation stack.
    /// </summary>
    public class ShelfSignupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        
        /// <summary>
        /// Entries whose text is sent as signup meta: name and surname when the profile option is
        /// on, then one entry per String or Number meta item. Each is keyed by its AutomationId
        /// when DoSignup builds the values dictionary.
        /// </summary>
        private List<Entry> _signupMetaEntries = new List<Entry>();
        /// <summary>
        /// Switches created for Boolean meta items only. The privacy and optional consent switches
        /// are kept apart in their own properties and are not sent as meta.
        /// </summary>
        private List<Switch> _signupMetaSwitches = new List<Switch>();
        
        /// <summary>
        /// Each private control property below follows one pattern: it skips the assignment when
        /// the new reference equals the stored one, and otherwise stores it and raises a property
        /// change notification named after the property.
        /// </summary>
        private List<Entry> SignupMetaEntries
        {
            get => _signupMetaEntries;
            set
            {
                if (Equals(_signupMetaEntries, value)) return;
                _signupMetaEntries = value;
                OnPropertyChanged();
            }
        }

        private List<Switch> SignupMetaSwitches
        {
            get => _signupMetaSwitches;
            set
            {
                if (Equals(_signupMetaSwitches, value)) return;
                _signupMetaSwitches = value;
                OnPropertyChanged();
            }
        }

        private Entry _nameEntry;
        /// <summary>
        /// Set only when the signup profile option is enabled. DoSignup reads it only under the
        /// same condition.
        /// </summary>
        private Entry NameEntry
        {
            get => _nameEntry;
            set
            {
                if (Equals(_nameEntry, value)) return;
                _nameEntry = value;
                OnPropertyChanged();
            }
        }
        
        private Entry _surnameEntry;
        private Entry SurnameEntry
        {
            get => _surnameEntry;
            set
            {
                if (Equals(_surnameEntry, value)) return;
                _surnameEntry = value;
                OnPropertyChanged();
            }
        }

        private Entry _userNameEntry;
        private Entry UserNameEntry
        {
            get => _userNameEntry;
            set
            {
                if (Equals(_userNameEntry, value)) return;
                _userNameEntry = value;
                OnPropertyChanged();
            }
        }

        private Entry _passwordEntry;
        /// <summary>
        /// Wrapped in a ShowHidePasswordEntryContainer when added to the layout, so the entry's
        /// parent is that container and not contentArea.
        /// </summary>
        private Entry PasswordEntry
        {
            get => _passwordEntry;
            set
            {
                if (Equals(_passwordEntry, value)) return;
                _passwordEntry = value;
                OnPropertyChanged();
            }
        }

        private Entry _passwordConfirmEntry;
        /// <summary>
        /// Created only when the profile option is on; DoSignup compares it with PasswordEntry
        /// under the same condition.
        /// </summary>
        private Entry PasswordConfirmEntry
        {
            get => _passwordConfirmEntry;
            set
            {
                if (Equals(_passwordConfirmEntry, value)) return;
                _passwordConfirmEntry = value;
                OnPropertyChanged();
            }
        }

        private Switch _privacyCheck;
        /// <summary>
        /// Required consent switch: DoSignup refuses to continue while it is off.
        /// </summary>
        private Switch PrivacyCheck
        {
            get => _privacyCheck;
            set
            {
                if (Equals(_privacyCheck, value)) return;
                _privacyCheck = value;
                OnPropertyChanged();
            }
        }
        
        private Switch _privacyOptionalCheck;
        /// <summary>
        /// Assigned only when PrivacyOptionalConsent is enabled in config; otherwise it stays null
        /// and DoSignup sends false for the optional consent.
        /// </summary>
        private Switch PrivacyOptionalCheck
        {
            get => _privacyOptionalCheck;
            set
            {
                if (Equals(_privacyOptionalCheck, value)) return;
                _privacyOptionalCheck = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Holds the login page weakly, so this popup does not keep it alive on its own.
        /// </summary>
        readonly WeakReference _parentShelfLoginPage;
        
        public ThemeManager Theme => ThemeManager.DefaultTheme;
        
        /// <summary>
        /// Returns null when no reference was stored or the target has been collected; otherwise
        /// the stored target cast to ShelfLoginPage.
        /// </summary>
        protected ShelfLoginPage ShelfLoginPage
        {
            get
            {
                if (_parentShelfLoginPage == null || !_parentShelfLoginPage.IsAlive) return null;
                return _parentShelfLoginPage.Target as ShelfLoginPage;
            }
        }
                    
        /// <summary>
        /// The whole layout is built here in one pass, and controls are stored in the properties
        /// that DoSignup later reads. The parent page is needed only for the login step after a
        /// successful signup.
        /// </summary>
        public ShelfSignupPage(ShelfLoginPage parentPage)
        {
            _parentShelfLoginPage = new WeakReference(parentPage);

            // The stylesheet is added before any view is built, so style classes such as
            // NavBarFont and Action used below can resolve against it.
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
            
            // Tapping outside the popup does not close it; only the cancel button or a finished
            // signup pops it.
            CloseWhenBackgroundIsClicked = false;

            Animation = new ScaleAnimation
            {
                PositionIn = MoveAnimationOptions.Center,
                PositionOut = MoveAnimationOptions.Center,
                DurationIn = 150,
                DurationOut = 150,
                EasingIn = Easing.SinOut,
                EasingOut = Easing.SinIn,
                HasBackgroundAnimation = false
            };

            // Material visual is chosen only when the theme string is exactly "material"; any
            // other value gives the default visual.
            var vis = Theme.GetString("login.visual").Equals("material") ? VisualMarker.Material : VisualMarker.Default;
            // The title is set only when the navigation bar is not marked transparent; otherwise
            // Title stays unset and the custom bar's title label below shows no text.
            if (Theme.GetString("login.navigationbar.transparent") != "true")
            {
                Title = LocalizedStrings.Signup;
                NavigationPage.SetBackButtonTitle(this, "");
            }
            
            // The longer screen side in points; it drives the compact-phone thresholds used below
            // (568, 667 and 736).
            var maxSidePoints = DeviceManager.ScreenMaxSidePoints;

            BackgroundColor = Theme.GetColor("login.background.primary.color", "detail.background.primary.color");

            // The logo row is reserved whenever the theme defines a logo picture, even if the logo
            // is later hidden on very small phones.
            var hasTopImage = Theme.GetPicture("login.logo.picture") != null;
            
            // Six rows: 0 navigation bar, 1 spacer, 2 logo, 3 spacer, 4 form, 5 spacer. With a
            // logo on a phone, rows 1 and 3 split the spare height and row 5 is auto and empty, so
            // the form sits at the bottom. Without a logo, rows 1 and 5 split it and row 3
            // collapses, so the form is centred. With a logo on a tablet, rows 1, 3 and 5 each
            // take a third.
            Grid containerGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                Margin = 0,
                Padding = 0,
                RowDefinitions =
                    {
                        new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                        new RowDefinition
                        {
                            Height = new GridLength(1, GridUnitType.Star)
                        },
                        new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                        new RowDefinition
                        {
                            Height = hasTopImage ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                        },
                        new RowDefinition
                        {
                            Height = GridLength.Auto
                        },
                        new RowDefinition
                        {
                            Height = (hasTopImage && Device.Idiom == TargetIdiom.Phone) ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
                        }
                    }
            };
            
            // Three columns, star, auto, star: the title goes in the auto middle column and the
            // cancel button in the right column. The top margin keeps the bar below OS overlays,
            // and a height of -1 leaves sizing to the layout when the Forms toolbar is used.
            var customNavBar = new Grid
            {
                HeightRequest = UIManager.Current.UseFormsToolbar ? -1 : 50,
                Margin = new Thickness(0, UIManager.Current.OsOverlaysPadding.Top, 0, 0),
                Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 0) : 0,
                ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        },
                        new ColumnDefinition
                        {
                            Width = GridLength.Auto
                        },
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        },
                    },
                RowSpacing = 0
            };

            // Tablets get no title label in the custom bar; only the cancel button is shown there.
            if (Device.Idiom != TargetIdiom.Tablet)
            {
                
                var navBarTitle = new Label
                {
                    Text = Title,
                    StyleClass = new List<string>{ "NavBarFont" },
                    TextColor = Theme.GetColor("navigationbar.text.color"),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                customNavBar.Children.Add(navBarTitle, 1, 0);
                
            }
            
            // Cancel pops the top popup, which is this page, without any checks or saving.
            var navBarCancelButton = new Button
            {
                Text = LocalizedStrings.Cancel,
                StyleClass = new List<string>{ "NavBarFont" },
                TextColor = Theme.GetColor("navigationbar.text.color"),
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = 0,
                Padding = 0,
                BackgroundColor = Color.Transparent,
                Command = new Command(async () => 
                {
                    await PopupNavigation.Instance.PopAsync();
                })
            };
            
            // Android gets no side padding around the cancel button; other platforms get 15 points
            // on each side.
            customNavBar.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Padding = Device.RuntimePlatform == "Android" ? new Thickness() : new Thickness(15, 0), Children = { navBarCancelButton } }, 2, 0);

            containerGrid.Children.Add(customNavBar, 0, 0);

            var contentArea = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };

            // Phones whose longer side is under 736 points get a tighter form: for example 667
            // gives padding and spacing of 10, while 736 or a tablet gives 15.
            if (Device.Idiom == TargetIdiom.Phone && maxSidePoints < 736)
            {
                contentArea.Padding = 10;
                contentArea.Spacing = 10;
            }
            else
            {
                contentArea.Padding = 15;
                contentArea.Spacing = 15;   
            }
            
            LayoutOptions horizontalOptionsStartAndExpand = LayoutOptions.StartAndExpand;
            LayoutOptions verticalOptionsStart = LayoutOptions.Start;

            // Heading
            Color headingLabelColor = Theme.GetColor("login.heading.text.color", "detail.section.title.text.color");
            string headingLabelFontName = Theme.GetString("detail.title.font.family");
            double headingLabelSize = Theme.GetFloat("detail.title.font.size");
            FontAttributes headingLabelFontAttributes = Theme.GetFontAttributes("detail.title.font.attributes");
            
            LayoutOptions descriptionHorizontalOptions = LayoutOptions.StartAndExpand;
            LayoutOptions descriptionVerticalOptions = LayoutOptions.Start;

            // Field
            Color fieldLabelColor = Theme.GetColor("login.text.color", "detail.section.field.text.color");
            string fieldLabelFontName = Theme.GetString("detail.section.field.font.family");
            double fieldLabelFontSize = Theme.GetFloat("detail.section.field.font.size");
            FontAttributes fieldLabelFontAttributes = Theme.GetFontAttributes("detail.section.field.font.attributes");
            Color fieldBackgroundColor = Theme.GetColor("login.entry.background.color");
            Color fieldTextColor = Theme.GetColor("login.entry.text.color", "detail.section.field.text.color");
            Color fieldPlaceholderColor = Theme.GetColor("login.entry.placeholder.color");
            
            // A null delegate yields an empty list, so every later loop over meta simply adds
            // nothing.
            var meta = App.CustomActions.GetSignupMeta?.Invoke() ?? new List<SignupMeta>();
            
            // Stays null when there is no logo or the phone is very small; it is then never added
            // to the container grid.
            View logoImage = null;
            // Logo
            if (hasTopImage && !(Device.Idiom == TargetIdiom.Phone && maxSidePoints < 568))
            {
                // For example, a phone with 600 points uses 90 and skips the spacer below, while a
                // phone with 736 points uses 160 and gets the 15-point spacer.
                var imageSize = Device.Idiom == TargetIdiom.Phone && maxSidePoints < 667 ? 90 : 160;
                logoImage = new Image
                {
                    Source = !string.IsNullOrEmpty(Theme.GetPicture("login.logo.picture")) ? FileManager.ReadLocalImage(Theme.GetPicture("login.logo.picture")) : ImageSource.FromResource("appIcon.png", Assembly.GetExecutingAssembly()),
                    WidthRequest = imageSize,
                    HeightRequest = imageSize,
                    HorizontalOptions = LayoutOptions.Center
                };
                // The logo is decorative, so it is hidden from screen readers.
                AutomationProperties.SetIsInAccessibleTree(logoImage, false);

                // Spacer
                if (Device.Idiom != TargetIdiom.Phone || maxSidePoints >= 667)
                    contentArea.Children.Add(new BoxView
                    { BackgroundColor = Color.Transparent, HeightRequest = 15 });
            }

            var headingLabel = new Label
            {
                HorizontalOptions = horizontalOptionsStartAndExpand,
                VerticalOptions = verticalOptionsStart,
                Text = LocalizedStrings.LoginWinCreateAccountTitle,
                FontFamily = headingLabelFontName,
                FontSize = headingLabelSize,
                FontAttributes = headingLabelFontAttributes,
                TextColor = headingLabelColor
            };
            contentArea.Children.Add(headingLabel);

            // The explanation label is added only when the localized text has visible characters.
            if (!String.IsNullOrWhiteSpace(LocalizedStrings.LoginWinCreateAccountExplanation))
            {
                var descLabel = new Label
                {
                    HorizontalOptions = descriptionHorizontalOptions,
                    VerticalOptions = descriptionVerticalOptions,
                    Text = LocalizedStrings.LoginWinCreateAccountExplanation,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldLabelColor
                };
                contentArea.Children.Add(descLabel);   
            }

            // Fixed entry height used on non-Material, non-macOS platforms; a value of -1 leaves
            // the height to the platform renderer.
            var fieldHeight = 48;

            // Name and surname placeholders come from meta items keyed "name" and "surname" when
            // present, otherwise from localized defaults. The AutomationId set here is the key
            // DoSignup stores their text under.
            if (App.Config.Shelf.Auth.Signup.Profile.Enabled)
            {
                
                // Name
                NameEntry = new Entry
                {
                    Visual = vis,
                    IsTextPredictionEnabled = false,
                    IsSpellCheckEnabled = false,
                    Placeholder = meta.FirstOrDefault(m => m.Key == "name")?.Label ?? LocalizedStrings.Name,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldTextColor,
                    BackgroundColor = fieldBackgroundColor,
                    PlaceholderColor = fieldPlaceholderColor,
                    HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight,
                    AutomationId = "name"
                };
                
                contentArea.Children.Add(NameEntry);
                // Added to the meta list, so its text is sent under the key "name" whether or not
                // meta has a matching item.
                SignupMetaEntries.Add(NameEntry);
            
                // Surname
                SurnameEntry = new Entry
                {
                    Visual = vis,
                    IsTextPredictionEnabled = false,
                    IsSpellCheckEnabled = false,
                    Placeholder = meta.FirstOrDefault(m => m.Key == "surname")?.Label ?? LocalizedStrings.Surname,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldTextColor,
                    BackgroundColor = fieldBackgroundColor,
                    PlaceholderColor = fieldPlaceholderColor,
                    HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight,
                    AutomationId = "surname"
                };
                
                contentArea.Children.Add(SurnameEntry);
                SignupMetaEntries.Add(SurnameEntry);
            }
            
            // The email entry is not in SignupMetaEntries; its text is passed to the login manager
            // as the user name.
            UserNameEntry = new Entry
            {
                Visual = vis,
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                Placeholder = LocalizedStrings.LoginWinEmailPlaceholder,
                Keyboard = Keyboard.Email,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontFamily = fieldLabelFontName,
                FontSize = fieldLabelFontSize,
                FontAttributes = fieldLabelFontAttributes,
                TextColor = fieldTextColor,
                BackgroundColor = fieldBackgroundColor,
                PlaceholderColor = fieldPlaceholderColor,
                HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight
            };
            contentArea.Children.Add(UserNameEntry);

            PasswordEntry = new Entry
            {
                Visual = vis,
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                Placeholder = LocalizedStrings.LoginWinPasswordPlaceholder,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsPassword = true,
                FontFamily = fieldLabelFontName,
                FontSize = fieldLabelFontSize,
                FontAttributes = fieldLabelFontAttributes,
                TextColor = fieldTextColor,
                BackgroundColor = fieldBackgroundColor,
                PlaceholderColor = fieldPlaceholderColor,
                HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight
            };
            // The password entry is placed inside a show/hide container rather than added
            // directly.
            contentArea.Children.Add(new ShowHidePasswordEntryContainer(PasswordEntry));

            // The confirmation field is not a meta entry; it is used only for the equality check
            // in DoSignup.
            if (App.Config.Shelf.Auth.Signup.Profile.Enabled)
            {
                // Confirm Password
                PasswordConfirmEntry = new Entry
                {
                    Visual = vis,
                    IsTextPredictionEnabled = false,
                    IsSpellCheckEnabled = false,
                    Placeholder = LocalizedStrings.RetypePassword,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    IsPassword = true,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldTextColor,
                    BackgroundColor = fieldBackgroundColor,
                    PlaceholderColor = fieldPlaceholderColor,
                    HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight
                };
                contentArea.Children.Add(PasswordConfirmEntry);
            }
            
            // First pass over meta: builds text entries for String and Number items, in meta
            // order, below the password fields.
            foreach (var m in meta)
            {
                // Boolean items are skipped here and get switches in the second pass further down.
                if (m.Kind != SignupMeta.MetaKind.String && m.Kind != SignupMeta.MetaKind.Number) continue;
                
                // With the profile option on, name and surname already have dedicated entries, so
                // their meta items must not create a second entry with the same AutomationId.
                if (App.Config.Shelf.Auth.Signup.Profile.Enabled && m.Key == "name") continue;
                if (App.Config.Shelf.Auth.Signup.Profile.Enabled && m.Key == "surname") continue;
                
                // A non-null group label adds a heading with 15 points of top margin above this
                // field, which starts a visual group.
                if (m.GroupLabel != null)
                {
                    var groupLabelLabel = new Label
                    {
                        HorizontalOptions = horizontalOptionsStartAndExpand,
                        VerticalOptions = verticalOptionsStart,
                        Text = m.GroupLabel,
                        FontFamily = fieldLabelFontName,
                        FontSize = fieldLabelFontSize,
                        FontAttributes = fieldLabelFontAttributes,
                        TextColor = fieldLabelColor,
                        Margin = new Thickness(0, 15, 0, 0)
                    };
                    contentArea.Children.Add(groupLabelLabel);   
                }
                
                // The keyboard comes from the meta item when it sets one; otherwise Number items
                // get the numeric keyboard and String items the default one.
                var metaEntry = new Entry
                {
                    Visual = vis,
                    IsTextPredictionEnabled = false,
                    IsSpellCheckEnabled = false,
                    Keyboard = m.Keyboard ?? (m.Kind == SignupMeta.MetaKind.Number ? Keyboard.Numeric : Keyboard.Default),
                    Placeholder = m.Label,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldTextColor,
                    BackgroundColor = fieldBackgroundColor,
                    PlaceholderColor = fieldPlaceholderColor,
                    HeightRequest = (vis == VisualMarker.Material || Device.RuntimePlatform == "macOS") ? -1 : fieldHeight,
                    AutomationId = m.Key
                };
                contentArea.Children.Add(metaEntry);
                // The meta key in AutomationId is the only link between this entry and its meta
                // item in DoSignup.
                SignupMetaEntries.Add(metaEntry);
            }
            
            // Consent and boolean grid: column 0 holds right-aligned labels and column 1 holds the
            // switches. It starts with one auto row, and a new row is added for each further
            // switch.
            var signupMetaGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        Height = GridLength.Auto
                    }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = GridLength.Auto
                    },
                }
            };

            // Index of the last used grid row. It is shared by the optional consent row and the
            // boolean meta loop, so rows stay in order: for example, with optional consent and two
            // boolean items, the rows are 0 to 3.
            var row = 0;

            var privacyPolicyUrl = LocalizedStrings.AppPrivacyPolicyUrl;
            var privacyPolicyStringFmt = new FormattedString();
            privacyPolicyStringFmt.Spans.Add(new Span
            {
                Text = LocalizedStrings.IAgreeToThe,
                FontFamily = fieldLabelFontName,
                FontSize = fieldLabelFontSize,
                FontAttributes = fieldLabelFontAttributes,
                ForegroundColor = fieldLabelColor
            });
            // When a policy URL exists, this span uses the section title font in bold to mark the
            // tappable part; without a URL it matches the first span.
            privacyPolicyStringFmt.Spans.Add(new Span
            {
                Text = "Privacy Policy",
                FontFamily = String.IsNullOrEmpty(privacyPolicyUrl) ? fieldLabelFontName : Theme.GetString("detail.section.title.font.family"),
                FontSize = fieldLabelFontSize,
                FontAttributes = String.IsNullOrEmpty(privacyPolicyUrl) ? FontAttributes.None : FontAttributes.Bold,
                ForegroundColor = fieldLabelColor
            });
            
            var privacyPolicyLabel = new Label
            {
                FormattedText = privacyPolicyStringFmt,
                VerticalOptions = LayoutOptions.Fill,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.End,
                FontFamily = fieldLabelFontName,
                FontSize = fieldLabelFontSize,
                FontAttributes = fieldLabelFontAttributes,
                TextColor = fieldLabelColor,
                Opacity = 0.9
            };
            
            // With a URL, tapping the whole label opens the policy in a modal web browser, and the
            // label gets an accessible name.
            if (!String.IsNullOrEmpty(privacyPolicyUrl))
            {
                privacyPolicyLabel.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(async () => { 
                        await UIManager.Current.PushModalWebBrowser(privacyPolicyUrl);
                    })
                });
                AutomationProperties.SetName(privacyPolicyLabel, "Privacy Policy");
            }
            else
            {
                // Without a URL the label is hidden from screen readers, and the switch's
                // accessible name carries the agreement text instead.
                AutomationProperties.SetIsInAccessibleTree(privacyPolicyLabel, false);
            }
            signupMetaGrid.Children.Add(privacyPolicyLabel, 0, row);
            
            // Every consent switch starts off, so the user must turn it on before signup
            // continues.
            var privacyCheck = new Switch
            {
                IsToggled = false
            };
            signupMetaGrid.Children.Add(privacyCheck, 1, row);
            PrivacyCheck = privacyCheck;
            PrivacyCheck.OnColor = Theme.GetColor("detail.actionbutton.success.background.color");
            AutomationProperties.SetName(PrivacyCheck, $"{LocalizedStrings.IAgreeToThe} privacy policy");

            // The optional third-party consent row exists only when config enables it; otherwise
            // PrivacyOptionalCheck stays null.
            if (App.Config.Shelf.Auth.Signup.PrivacyOptionalConsent)
            {
                row++;
                signupMetaGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
                
                var privacyOptionalConsentLabel = new Label
                {
                    Text = LocalizedStrings.Privacy3rdConsentCheckLabel,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.End,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldLabelColor,
                    Opacity = 0.9
                };
                signupMetaGrid.Children.Add(privacyOptionalConsentLabel, 0, row);
                AutomationProperties.SetIsInAccessibleTree(privacyOptionalConsentLabel, false);
                
                var privacyOptionalCheck = new Switch
                    {
                        IsToggled = false
                    };

                signupMetaGrid.Children.Add(privacyOptionalCheck, 1, row);
                PrivacyOptionalCheck = privacyOptionalCheck;
                PrivacyOptionalCheck.OnColor = Theme.GetColor("detail.actionbutton.success.background.color");
                AutomationProperties.SetName(PrivacyOptionalCheck, LocalizedStrings.Privacy3rdConsentCheckLabel);
            }
            
            // The grid is added to the form before its boolean rows are filled in; the rows added
            // in the next loop still appear because the same grid instance is changed.
            contentArea.Children.Add(signupMetaGrid);

            // Second pass over meta: one label and switch row per Boolean item, continuing from
            // the current value of row.
            foreach (var m in meta)
            {
                if (m.Kind != SignupMeta.MetaKind.Boolean) continue;

                // Each boolean item takes the next row, and a matching auto row definition is
                // added so the grid has a row for it.
                row++;
                
                signupMetaGrid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });

                var metaLabel = new Label
                {
                    Text = m.Label,
                    VerticalOptions = LayoutOptions.Fill,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.End,
                    FontFamily = fieldLabelFontName,
                    FontSize = fieldLabelFontSize,
                    FontAttributes = fieldLabelFontAttributes,
                    TextColor = fieldLabelColor,
                    Opacity = 0.9
                };
                signupMetaGrid.Children.Add(metaLabel, 0, row);
                AutomationProperties.SetIsInAccessibleTree(metaLabel, false);

                // As with entries, AutomationId holds the meta key that DoSignup uses to find
                // whether this switch is mandatory.
                var mySwitch = new Switch { IsToggled = false, AutomationId = m.Key };
                signupMetaGrid.Children.Add(mySwitch, 1, row);
                SignupMetaSwitches.Add(mySwitch);
                mySwitch.OnColor = Theme.GetColor("detail.actionbutton.success.background.color");
                AutomationProperties.SetName(mySwitch, m.Label);
            }
            
            var signupButton = new Button
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = LocalizedStrings.LoginWinCreateAccountButtonCaption,
                FontFamily = Theme.GetString("detail.actionbutton.font.family"),
                FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
                FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
                StyleClass = new List<string>{ "Action" },
                BackgroundColor = Theme.GetColor("login.signup.button.background.color", "detail.actionbutton.success.background.color"),
                TextColor = Theme.GetColor("login.signup.button.text.color", "detail.actionbutton.success.text.color")
            };
            // The handler discards the result of async void DoSignup, so the button stays enabled
            // while a signup runs.
            signupButton.Clicked += (o, e) => { DoSignup(); };
            contentArea.Children.Add(signupButton);

            // Phones stretch the form to full width; other idioms fix it at 480 points and centre
            // it.
            if (Device.Idiom == TargetIdiom.Phone)
            {
                contentArea.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
            else
            {
                contentArea.WidthRequest = 480;
                contentArea.HorizontalOptions = LayoutOptions.Center;
            }
            
            // The logo goes in grid row 2, between the two spacer rows described at the grid
            // definition.
            if (logoImage != null) containerGrid.Children.Add(logoImage, 0, 2);
            
            // The form goes in row 4, so its vertical position depends on which rows are
            // star-sized.
            containerGrid.Children.Add(contentArea, 0, 4);

            Padding = 0;
            // Wrapped in a ScrollView so the form can still be reached when the keyboard or a
            // small screen leaves too little height.
            Content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = containerGrid
            };
            
            
        }

        /// <summary>
        /// Runs each check in order and returns after showing an alert at the first failure:
        /// internet, privacy consent, name and surname, email format, password, password
        /// confirmation, mandatory meta fields, then validation by the login manager. The signup
        /// call comes last, then login through the parent page.
        /// </summary>
        async void DoSignup()
        {
            // No network: an alert is shown and nothing is sent.
            if (!DeviceManager.InternetAvailable)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
                return;
            }
            
            // The null check only matters if the switch was never created; once created, it must
            // be toggled on.
            if (PrivacyCheck is not null && !PrivacyCheck.IsToggled)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.YouMustAcceptPrivacyPolicy, null, LocalizedStrings.OK);
                return;
            }

            // False when the optional consent switch does not exist, so a config without optional
            // consent always sends false.
            var privacyOptionalConsent = PrivacyOptionalCheck is not null && PrivacyOptionalCheck.IsToggled;
            
            // With the profile option on, whitespace-only name or surname counts as empty and
            // stops signup.
            if (App.Config.Shelf.Auth.Signup.Profile.Enabled)
            {
                if (string.IsNullOrWhiteSpace(NameEntry.Text) || string.IsNullOrWhiteSpace(SurnameEntry.Text))
                {
                    await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PleaseCompleteAllRequiredFields, null, LocalizedStrings.OK);
                    return;
                }
            }

            // The email entry's text is the user name. A null or empty value is invalid without
            // running the regex.
            var userName = UserNameEntry.Text;
            var userNameIsValid = !string.IsNullOrEmpty(userName);
            if (userNameIsValid)
            {
                try
                {
                    userNameIsValid = Regex.IsMatch(userName,
                        @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                        RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
                }
                catch (RegexMatchTimeoutException)
                {
                    // A match that runs past the 250 ms limit is treated as invalid, not as an
                    // error.
                    userNameIsValid = false;
                }
            }
            if (!userNameIsValid)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PleaseUseValidEmailAddress, null, LocalizedStrings.OK);
                return;
            }
            
            var password = PasswordEntry.Text;
            // Only an empty or null password is rejected; whitespace passes this check.
            if (string.IsNullOrEmpty(password))
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PleaseEnterPassword, null, LocalizedStrings.OK);
                return;
            }
            
            // Ordinal string comparison: an empty confirmation field never matches a non-empty
            // password.
            if (App.Config.Shelf.Auth.Signup.Profile.Enabled && PasswordEntry.Text != PasswordConfirmEntry.Text)
            {
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PasswordsDoNotMatch, null, LocalizedStrings.OK);
                return;
            }

            // Meta is fetched again rather than reused from the constructor, and entries are
            // matched to items by key, not by position.
            var meta = App.CustomActions.GetSignupMeta?.Invoke() ?? new List<SignupMeta>();
            
            // Validate entries for non user name/password.
            var signupMetaValues = new Dictionary<string, string>();

            if (meta != null)
            {
                // Strings.
                foreach (var entry in SignupMetaEntries)
                {
                    // Entries with no matching meta item, such as "name" when meta has no such
                    // key, skip the mandatory check but are still sent.
                    var m = meta.FirstOrDefault(m => m.Key == entry.AutomationId);
                    if (m != null)
                    {
                        if (m.Mandatory && string.IsNullOrWhiteSpace(entry.Text))
                        {
                            await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PleaseCompleteAllRequiredFields, null, LocalizedStrings.OK);
                            return;
                        }   
                    }
                    
                    // Dictionary.Add throws on a repeated key, so every AutomationId in both lists
                    // must be distinct. This runs outside the try block below.
                    signupMetaValues.Add(entry.AutomationId, entry.Text);
                }
                
                // Booleans.
                foreach(var myswitch in SignupMetaSwitches) {
                    var m = meta.FirstOrDefault(m => m.Key == myswitch.AutomationId);
                    if (m != null)
                    {
                        if (m.Mandatory && !myswitch.IsToggled)
                        {
                            await UIManager.Current.DisplayAlertAsync(LocalizedStrings.PleaseAcceptAllMandatoryConditions, null, LocalizedStrings.OK);
                            return;
                        }
                    }
                    
                    // bool.ToString gives "True" or "False", so values are sent as "true" or
                    // "false".
                    signupMetaValues.Add(myswitch.AutomationId, myswitch.IsToggled.ToString().ToLowerInvariant());
                }
            }
            
            // A false result ends signup here without an alert from this page.
            if (!await ((IClassicLoginManager)LoginManager.Current).ValidateSignupData(userName, password, privacyOptionalConsent, signupMetaValues))
            {
                return;
            }

            // Stays false if Signup returns false; any exception is handled separately below.
            var signupSuccess = false;
            try
            {
                using (UIManager.Current.Loading(LocalizedStrings.SigningUpEllipsis))
                {
                    // Give time for the UI to render.
                    await System.Threading.Tasks.Task.Delay(1000);
                    signupSuccess = await ((IClassicLoginManager)LoginManager.Current).Signup(userName, password, privacyOptionalConsent,
                        signupMetaValues);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the loading overlay, the delay or Signup is shown with its
                // message, and the popup stays open.
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, ex.Message, LocalizedStrings.OK);
                return;
            }

            // A false result from Signup is reported as an existing account; no other cause is
            // told apart here.
            if (signupSuccess)
            {
                // Login goes through the parent login page with the same credentials, before this
                // popup is closed.
                await ShelfLoginPage.DoLogin(userName, password);
                
                // Give time for the login page to appear.
                await System.Threading.Tasks.Task.Delay(250);
                
                // Pops the top popup, expected to be this page, after login and the short delay.
                await PopupNavigation.Instance.PopAsync();
            }
            else
            {
                // The form stays open with its input kept, so the user can change the email and
                // try again.
                await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, LocalizedStrings.SignUpAccountAlreadyExists, LocalizedStrings.OK);
            }
        }
    }
}
