/*
 * Builds a themed sign-in screen and runs the email and password login flow, finishing by closing
 * itself and publishing a true or false result. The constructor lays out a scrolling six-row grid:
 * a toolbar, an optional logo and a form column. The form holds optional sign-up, the credential
 * entries, forgot-password, the login button and any alternative login buttons. The enter key, the
 * login button and callers all go through DoLogin, which validates input, calls the classic login
 * manager and reports success, redirect or failure. Every successful path sends LoginStatusChanged
 * and then CloseModalWithResult(true), which pops the popup before setting LoginCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lanvaria.Utils;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using PelreRel;
using Device = Xamarin.Forms.Device;

namespace ValroVan
{
	/// <summary>
	/// Login page with a fixed grid and form layout, whose colours, fonts, visual style and logo
	/// come from Theme keys and whose sign-up and alternative-login sections come from App
	/// configuration.
	/// </summary>
	public class ShelfLoginPage : LoginPage
	{
		/// <summary>
		/// The entry and button fields are shared between the constructor's event handlers and
		/// DoLogin, which reads and may overwrite the entries' text.
		/// </summary>
		Entry UserNameEntry;
		Entry PasswordEntry;
		/// <summary>
		/// Assigned after the password entry's Completed handler is attached, but that handler only
		/// runs on user input after construction, so the field is set by then.
		/// </summary>
		Button LoginButton;

		public ShelfLoginPage()
		{
			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			// Only the exact theme value "material" selects the Material visual; that choice also
			// makes both entries use HeightRequest -1 instead of the fixed 48.
			IVisual visual = (Theme.GetString("login.visual").Equals("material")) ? VisualMarker.Material : VisualMarker.Default;
			// Only the exact string "true" counts. When it is set, Title stays unset, so the
			// toolbar header label built below gets no text.
			var hidesNavigationBar = Theme.GetString("login.navigationbar.transparent") == "true";
			if (!hidesNavigationBar)
			{
				Title = LocalizedStrings.Login;
				NavigationPage.SetBackButtonTitle(this, "");
			}
			int maxSidePoints = DeviceManager.ScreenMaxSidePoints;

			BackgroundColor = Theme.GetColor(new string[] { "login.background.primary.color", "detail.background.primary.color" });
			bool logoSet = Theme.GetPicture("login.logo.picture") != null;


			Grid grid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				ColumnSpacing = 0,
				RowSpacing = 0,
				Margin = 0,
				Padding = 0,
			};
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
			// Row layout: 0 toolbar, 1 spacer, 2 logo, 3 spacer, 4 form, 5 spacer. With a logo on
			// a phone, rows 1 and 3 share the spare height and row 5 collapses, so the form sits
			// at the bottom. Without a logo, rows 1 and 5 share it and the logo and form rows are
			// Auto, so the form is vertically centred.
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = logoSet ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = logoSet && Device.Idiom == TargetIdiom.Phone ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
			
			// The two star columns around the Auto middle column keep the header centred whatever
			// the width of the close button in column 2.
			Grid toolbarRoot = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(){ Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition(){ Width = GridLength.Auto },
					new ColumnDefinition(){ Width = new GridLength(1, GridUnitType.Star) }
				},
				HeightRequest = UIManager.Current.UseFormsToolbar ? -1 : 50,
				Margin = new Thickness(0, UIManager.Current.OsOverlaysPadding.Top, 0, 0),
				Padding = Device.Idiom == TargetIdiom.Desktop ? new Thickness(15, 0) : new Thickness(0),
				RowSpacing = 0,
			};

			if (Device.Idiom != TargetIdiom.Desktop)
			{ 
				Label header = new Label
				{
					Text = Title,
					StyleClass = new List<string> { "NavBarFont" },
					TextColor = Theme.GetColor(new string[] { "navigationbar.text.color" }),
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
				};
				toolbarRoot.Children.Add(header, 1, 0);
			}

			if (!LoginManager.Mandatory)
			{
				// The first tap while an entry has focus only unfocuses it, which dismisses the
				// keyboard. Only a tap with nothing focused closes the page with a false result.
				Action closeAction = async () =>
				{
					if (UserNameEntry.IsFocused)
					{
						UserNameEntry.Unfocus();
						return;
					}
					if (PasswordEntry.IsFocused)
					{
						PasswordEntry.Unfocus();
						return;
					}

					await CloseModalWithResult(false);
				};

				var closeButton = new Button
				{
					Text = LocalizedStrings.Cancel,
					StyleClass = new List<string> { "NavBarFont" },
					TextColor = Theme.GetColor(new string[] { "navigationbar.text.color" }),
					VerticalOptions = LayoutOptions.Fill,
					HorizontalOptions = LayoutOptions.EndAndExpand,
					Margin = new Thickness(0),
					Padding = new Thickness(0, 0),
					BackgroundColor = Color.Transparent,
					Command = new Command(closeAction)
				};
				toolbarRoot.Children.Add(
					new StackLayout() {
						Orientation = StackOrientation.Horizontal,
						Padding = Device.RuntimePlatform == Device.Android ? new Thickness(0): new Thickness(15, 0),
						Children = { closeButton }
					} 
				, 2, 0);
			}
			else
			{
				if(hidesNavigationBar && Device.RuntimePlatform == Device.iOS)
				{
					// With login mandatory there is no close button, so on iOS with a transparent
					// navigation bar the toolbar row is collapsed to zero height.
					toolbarRoot.HeightRequest = 0;
				}
			}

			grid.Children.Add(toolbarRoot, 0, 0);

			StackLayout formRoot = new StackLayout
			{
				VerticalOptions = LayoutOptions.Center
			};
			// Compact spacing applies to every non-iOS phone and to iOS phones whose longest side
			// is under 736 points. For example, an iOS phone at 667 gets padding 10 and spacing 8,
			// and one at 736 gets 15 and 15.
			if (Device.Idiom == TargetIdiom.Phone && (Device.OS != TargetPlatform.iOS || maxSidePoints < 736))
			{
				formRoot.Padding = 10;
				formRoot.Spacing = 8;
			}
			else
			{
				formRoot.Padding = 15;
				formRoot.Spacing = 15;
			}

			var headerHorizontalOptions = LayoutOptions.StartAndExpand;
			var headerVerticalOptions = LayoutOptions.Start;
			var signUpHeaderColor = Theme.GetColor(new string[] { "login.heading.text.color", "detail.section.title.text.color" });
			var headerFont = Theme.GetString("detail.title.font.family");
			var headerFontSize = Theme.GetFloat("detail.title.font.size");
			var headerFontAttributes = Theme.GetFontAttributes("detail.title.font.attributes");
			var labelHorizontalOptions = LayoutOptions.StartAndExpand;
			var labelVerticalOptions = LayoutOptions.Start;
			var labelColor = Theme.GetColor(new string[] { "login.text.color", "detail.section.field.text.color" });
			var labelFont = Theme.GetString("detail.section.field.font.family");
			var labelFontSize = Theme.GetFloat("detail.section.field.font.size");
			var labelFontAttributes = Theme.GetFontAttributes("detail.section.field.font.attributes");
			var entryBackgroundColor = Theme.GetColor(new string[] { "login.entry.background.color" });
			var entryTextColor = Theme.GetColor(new string[] { "login.entry.text.color", "detail.section.field.text.color" });
			var entryPlaceholderColor = Theme.GetColor(new string[] { "login.entry.placeholder.color" });
			var entryHeight = 48;

			Image logo = null;

			// A logo is shown if one is themed and there is room: on tablets and desktops, on
			// phones with a longest side of at least 568 points, or on any phone when sign-up is
			// off. Size: 160 unless it is a phone under 667 points, then 90. For example, a phone
			// at 568 gets 90 and one at 667 gets 160.
			if (logoSet && (Device.Idiom != TargetIdiom.Phone || maxSidePoints >= 568 || !App.Config.Shelf.Auth.Signup.Enabled))
			{
				int size = (Device.Idiom != TargetIdiom.Phone || maxSidePoints >= 667) ? 160 : 90;
				logo = new Image
				{
					Source =

								(!string.IsNullOrEmpty(Theme.GetPicture("login.logo.picture")) ?
								FileManager.ReadLocalImage(Theme.GetPicture("login.logo.picture")) :
								ImageSource.FromResource("appIcon.png", System.Reflection.Assembly.GetExecutingAssembly())),
					WidthRequest = size,
					HeightRequest = size,
					HorizontalOptions = LayoutOptions.Center,
				};
				// The logo is marked as outside the accessibility tree.
				AutomationProperties.SetIsInAccessibleTree(logo, false);
			}

			// Sign-up section: header, optional explanation, a button that pushes ShelfSignupPage
			// as a popup with this page passed in, then a transparent spacer whose height is the
			// theme's layout padding.
			if (App.Config.Shelf.Auth.Signup.Enabled)
			{
				Label signUpHeader = new Label
				{
					HorizontalOptions = headerHorizontalOptions,
					VerticalOptions = headerVerticalOptions,
					Text = LocalizedStrings.LoginWinCreateAccountTitle,
					FontFamily = headerFont,
					FontSize = headerFontSize,
					FontAttributes = headerFontAttributes,
					TextColor = signUpHeaderColor,
				};
				formRoot.Children.Add(signUpHeader);

				// The explanation label is added only when the localized text has non-whitespace
				// content.
				if (!string.IsNullOrWhiteSpace(LocalizedStrings.LoginWinCreateAccountExplanation))
				{
					Label signUpLabel = new Label
					{
						HorizontalOptions = labelHorizontalOptions,
						VerticalOptions = labelVerticalOptions,
						Text = LocalizedStrings.LoginWinCreateAccountExplanation,
						FontFamily = labelFont,
						FontSize = labelFontSize,
						FontAttributes = labelFontAttributes,
						TextColor = labelColor,
					};
					formRoot.Children.Add(signUpLabel);
				}

				var signUpButton = new Button
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Text = LocalizedStrings.LoginWinCreateAccountButtonCaption,
					BackgroundColor = Theme.GetColor(new string[] { "login.signup.button.background.color", "detail.actionbutton.success.background.color" }),
					FontFamily = Theme.GetString("detail.actionbutton.font.family"),
					FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
					FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
					TextColor = Theme.GetColor(new string[] { "login.signup.button.text.color", "detail.actionbutton.success.text.color" }),
					StyleClass = new List<string> { "Action" },
				};
				signUpButton.Clicked += async (o, e) =>
				{
					var signupPopup = new ShelfSignupPage(this);
					await PopupNavigation.Instance.PushAsync(signupPopup);
				};
				formRoot.Children.Add(signUpButton);
				formRoot.Children.Add(new BoxView
				{
					BackgroundColor = Color.Transparent,
					HeightRequest = Theme.GetInteger("detail.layout.padding")
				});
			}

			var loginHeader = new Label
			{
				HorizontalOptions = headerHorizontalOptions,
				VerticalOptions = headerVerticalOptions,
				Text = LocalizedStrings.LoginWinSignInTitle,
				FontFamily = headerFont,
				FontSize = headerFontSize,
				FontAttributes = headerFontAttributes,
				TextColor = signUpHeaderColor,
			};
			formRoot.Children.Add(loginHeader);

			UserNameEntry = new Entry
			{
				Visual = visual,
				IsTextPredictionEnabled = false,
				IsSpellCheckEnabled = false,
				Placeholder = LocalizedStrings.LoginWinEmailPlaceholder,
				FontFamily = labelFont,
				FontSize = labelFontSize,
				FontAttributes = labelFontAttributes,
				Keyboard = Keyboard.Email,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = entryTextColor,
				BackgroundColor = entryBackgroundColor,
				PlaceholderColor = entryPlaceholderColor,
				HeightRequest = visual == VisualMarker.Material || Device.RuntimePlatform == Device.macOS ? -1 : entryHeight
			};
			// Enter in the user name field moves focus to the password field only when something
			// was typed; with an empty field focus stays put.
			UserNameEntry.Completed += (o, a) =>
			{
				if (string.IsNullOrEmpty(UserNameEntry.Text))
					return;

				PasswordEntry.Focus();
			};
			UserNameEntry.Effects.Add(new AutofillEffect { Type = AutofillContentType.Username });
			formRoot.Children.Add(UserNameEntry);

			PasswordEntry = new Entry
			{
				Visual = visual,
				IsTextPredictionEnabled = false,
				IsSpellCheckEnabled = false,
				Placeholder = LocalizedStrings.LoginWinPasswordPlaceholder,
				FontFamily = labelFont,
				FontSize = labelFontSize,
				FontAttributes = labelFontAttributes,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = entryTextColor,
				BackgroundColor = entryBackgroundColor,
				PlaceholderColor = entryPlaceholderColor,
				HeightRequest = visual == VisualMarker.Material || Device.RuntimePlatform == Device.macOS ? -1 : entryHeight,
				IsPassword = true,
			};
			// The login button is disabled for the delay and the whole DoLogin call, so a tap
			// cannot start a second login while this one runs. It is enabled again whatever
			// DoLogin returns.
			PasswordEntry.Completed += async (o, a) =>
			{
				if (string.IsNullOrEmpty(PasswordEntry.Text))
					return;

				LoginButton.IsEnabled = false;
				await Task.Delay(800); // prevent loginbutton hidden by keyboard while login in with login info
				await DoLogin();
				LoginButton.IsEnabled = true;
			};
			PasswordEntry.Effects.Add(new AutofillEffect { Type = AutofillContentType.Password });
			// The entry is wrapped in a ShowHidePasswordEntryContainer, and that container is what
			// goes into the form.
			formRoot.Children.Add(new ShowHidePasswordEntryContainer(PasswordEntry));

			var forgotPasswordLabel = new Label
			{
				HorizontalOptions = LayoutOptions.End,
				Margin = new Thickness(0, 4 - formRoot.Spacing, 0, 0),
				Text = LocalizedStrings.LoginWinForgotPasswordLabel,
				BackgroundColor = Color.Transparent,
				FontFamily = labelFont,
				FontSize = 12, // this is an exception as we currently do not have this config entry in the UI settings, also this is one step less in hierachy below headers, but increased for iOS
				FontAttributes = labelFontAttributes,
				TextColor = labelColor,
			};
			forgotPasswordLabel.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(async () =>
					{
						// Passes whatever is in the user name field, which may be null or empty,
						// and casts the current login manager to IClassicLoginManager.
						await ((IClassicLoginManager) LoginManager.Current).StartForgotPasswordProcedure(UserNameEntry.Text);
					})
			});
			formRoot.Children.Add(forgotPasswordLabel);

			LoginButton = new Button
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text = LocalizedStrings.Login,
				BackgroundColor = Theme.GetColor(new string[] { "login.signin.button.background.color", "detail.actionbutton.background.color" }),
				FontFamily = Theme.GetString("detail.actionbutton.font.family"),
				FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
				FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
				TextColor = Theme.GetColor(new string[] { "login.signin.button.text.color", "detail.actionbutton.text.color" }),
				StyleClass = new List<string> { "Action" },
			};
			// A direct click calls DoLogin without the 800 ms delay or the button disabling that
			// the enter-key path uses.
			LoginButton.Clicked += async (o, a) => { await DoLogin(); };
			formRoot.Children.Add(LoginButton);

			if (Device.Idiom == TargetIdiom.Phone)
			{
				formRoot.HorizontalOptions = LayoutOptions.FillAndExpand;
			}
			else
			{
				formRoot.WidthRequest = 480;
				formRoot.HorizontalOptions = LayoutOptions.Center;
			}

			// Each alternative method is a localization key for the button caption plus the
			// command to run. The section is built only when the hook is set and returns at least
			// one entry.
			Func<List<(string innerLoginMethod, AsyncCommand innerCommand)>> getAlternativeLoginMethods = App.CustomActions.GetAlternativeLoginMethods;
			if (getAlternativeLoginMethods != null)
			{
				var alternativeLoginMethods = getAlternativeLoginMethods();
				if (alternativeLoginMethods?.Count > 0)
				{
					var alternativeLoginHeader = new Label
					{
						HorizontalOptions = LayoutOptions.Center,
						Text = LocalizedStrings.AlternativeLoginsHeader,
						BackgroundColor = Color.Transparent,
						FontFamily = labelFont,
						FontSize = labelFontSize,
						FontAttributes = labelFontAttributes,
						TextColor = labelColor,
						Margin = new Thickness(0, 5, 0, 5),
					};
					formRoot.Children.Add(alternativeLoginHeader);

					foreach (var item in alternativeLoginMethods)
					{
						var altButton = new Button
						{
							HorizontalOptions = LayoutOptions.FillAndExpand,
							Text = LocalizedStrings.GetValue(item.innerLoginMethod),
							BackgroundColor = Theme.GetColor(new string[] {"detail.actionbutton.background.color"}),
							FontFamily = Theme.GetString("detail.actionbutton.font.family"),
							FontSize = Theme.GetFloat("detail.actionbutton.font.size"),
							FontAttributes = Theme.GetFontAttributes("detail.actionbutton.font.attributes"),
							TextColor = Theme.GetColor(new string[] { "detail.actionbutton.text.color" }),
							StyleClass = new List<string> {"Action"},
						};
						// After the external command finishes, the restorables list is refreshed
						// under a loading indicator. The page closes with true only if the login
						// manager then reports a logged-in user; otherwise it stays open without a
						// message. Any exception from these steps is shown as an error alert.
						altButton.Command = new Command(async () =>
						{
							try
							{
							await item.innerCommand.ExecuteAsync(null);

							// The using block disposes the loading handle even if the refresh
							// throws.
							using (UIManager.Current.Loading(""))
							{
								await CatalogManager.UpdateRestorablesList();
							}

							if (LoginManager.Current.IsLoggedIn())
							{
								Notifications.SendMessage(Notifications.Message.LoginStatusChanged, this, Notifications.MessageParameters.Empty);
								await CloseModalWithResult(true);
							}
							}
							catch (Exception ex)
							{
								await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, ex.Message, LocalizedStrings.OK);
							}
						});
						formRoot.Children.Add(altButton);
					}
				}
			}

			if (Device.Idiom == TargetIdiom.Phone)
			{
				formRoot.HorizontalOptions = LayoutOptions.FillAndExpand;
			}
			else
			{
				formRoot.WidthRequest = 480;
				formRoot.HorizontalOptions = LayoutOptions.Center;
			}

			
			// The logo goes in grid row 2 and the form in row 4, matching the row heights chosen
			// above.
			if (logo != null)
				grid.Children.Add(logo, 0, 2);
			grid.Children.Add(formRoot, 0, 4);
			
			Padding = 0;
			// The grid is wrapped in a ScrollView so the content can scroll when it is taller than
			// the page.
			ScrollView scrollView = new ScrollView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = grid,
				Padding = 0,
				Margin = 0
			};

			Content = scrollView;
		}



		protected override bool OnBackButtonPressed()
		{
			// do not react on back press
			if (LoginManager.Mandatory)
				return true;

			// When login is optional, back-button handling is left to the base page.
			return base.OnBackButtonPressed();
		}


		/// <summary>
		/// Returns true only when the login state is Successful. No connection, invalid email,
		/// empty password, any exception, a redirect and a rejected login all return false after
		/// showing a message. Checks run in that order, so offline users never see validation
		/// errors.
		/// </summary>
		public async Task<bool> DoLogin(string customUserName = null, string customPassword = null)
		{
			// Custom credentials replace the entry text only when both are non-empty. The rest of
			// the method always reads from the entries.
			if (!string.IsNullOrEmpty(customUserName) && !string.IsNullOrEmpty(customPassword))
			{
				UserNameEntry.Text = customUserName;
				PasswordEntry.Text = customPassword;
			}

			if (!DeviceManager.InternetAvailable)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return false;
			}

			// The user name is trimmed before validation and login, but the password is used
			// exactly as typed.
			string userName = UserNameEntry.Text?.Trim();
			bool isMatch = false;
			if (!string.IsNullOrEmpty(userName))
			{
				string pattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";
				// The 250 ms timeout makes a pathological input throw RegexMatchTimeoutException
				// instead of hanging the UI thread. That exception is caught here and the input is
				// treated as an invalid email.
				try
				{
					isMatch = Regex.IsMatch(userName, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
				}
				catch (RegexMatchTimeoutException)
				{
					isMatch = false;
				}
			}

			if (!isMatch)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, LocalizedStrings.PleaseUseValidEmailAddress, LocalizedStrings.OK);
				return false;
			}

			string password = PasswordEntry.Text;
			if (string.IsNullOrEmpty(password))
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, LocalizedStrings.PleaseEnterPassword, LocalizedStrings.OK);
				return false;
			}

			LoginResult loginResult = new LoginResult(LoginResultState.Failed);
			try
			{
				// The loading indicator is disposed when the block exits, before any result alert
				// below is shown.
				using (UIManager.Current.Loading(LocalizedStrings.LoggingInEllipsis))
				{
					await Task.Delay(1000); // prevent loginbutton hidden by keyboard while login in with login info
					loginResult = await ((IClassicLoginManager)LoginManager.Current).Login(userName, password);
					if (loginResult.State == LoginResultState.Successful)
					{
						// If Login succeeds but this refresh throws, the catch shows the error and
						// returns false, so the page stays open even though the login itself went
						// through.
						await CatalogManager.UpdateRestorablesList();
					}
				}
			}
			catch (Exception ex)
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, ex.Message, LocalizedStrings.OK);
				return false;
			}

			if (loginResult.State == LoginResultState.Successful)
			{
				Notifications.SendMessage(Notifications.Message.LoginStatusChanged, this, Notifications.MessageParameters.Empty);
				await CloseModalWithResult(true);
			}
			else if (loginResult.State == LoginResultState.Redirect)
			{
				// For a redirect, the user is told an external login is needed, then the redirect
				// URL opens in the browser and the page stays open.
				await UIManager.Current.DisplayAlertAsync(string.Format(LocalizedStrings.ExternalLoginRequired, LocalizedStrings.AppTitle));
				await UIManager.Current.LaunchBrowser(loginResult.RedirectUrl);
				return false;
			}
			else
			{
				// A Failed state, or any state other than Successful or Redirect, ends here with
				// the incorrect-login alert.
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, LocalizedStrings.LoginIncorrect, LocalizedStrings.OK);
			}

			return (loginResult.State == LoginResultState.Successful);
		}

		/// <summary>
		/// Pops the top popup, waits 250 ms, then completes LoginCompletionSource, so a caller
		/// awaiting it resumes only after the pop call has finished.
		/// </summary>
		private async Task CloseModalWithResult(bool result)
		{
			try
			{
				await PopupNavigation.Instance.PopAsync();
				await Task.Delay(250);
				// SetResult throws if the completion source was already completed, for example
				// after a second close or a double tap. The catch swallows that, so the
				// first result is the one the waiting caller sees; if the pop itself throws, the
				// result is still published.
				LoginCompletionSource.SetResult(result);
			}
			catch (Exception)
			{
				LoginCompletionSource.TrySetResult(result);
			}
		}
	}
}
