/*
 * Shows a settings table whose only section, an Account section, offers Login or Logout depending
 * on whether LoginManager reports a current user. The parent ShelfPage is held through a weak
 * reference, and the theme falls back to the default once that page is gone. The whole content is
 * rebuilt after a login or logout action and, between Presented and Dismissed, whenever a
 * LoginStatusChanged notification arrives.
 */
using System;
using Xamarin.Forms;

namespace ValroVan
{
	public class ShelfSettingsView : ContentView, IPresentableDismissableView
	{
		/// <summary>
		/// Returns null when no page was given or the page has been collected, so callers must
		/// handle a missing parent.
		/// </summary>
		protected ShelfPage ShelfPage
		{
			get
			{
				if (_parentShelfPage == null || !_parentShelfPage.IsAlive)
					return null;
				return _parentShelfPage.Target as ShelfPage;
			}
		}
		protected ThemeManager Theme
		{
			get
			{
				if (ShelfPage == null)
					return ThemeManager.DefaultTheme;
				return ShelfPage.Theme;
			}
		}

		/// <summary>
		/// Replaced on every GetContent call, so it always refers to the table currently shown.
		/// </summary>
		TableView TableView;
		readonly WeakReference _parentShelfPage;

		public ShelfSettingsView (ShelfPage parentPage)
		{
			_parentShelfPage = new WeakReference(parentPage);
			BackgroundColor = Color.White;
			Content = GetContent();
		}

		/// <summary>
		/// Builds a new table and layout each time; with no LoginManager the root has no sections
		/// at all.
		/// </summary>
		View GetContent()
		{
			TableView = new TableView
			{
				Intent = TableIntent.Settings
			};

			var root = new TableRoot(LocalizedStrings.Settings);

			if (LoginManager.Current != null)
			{
				// Login/Logout
                if (String.IsNullOrEmpty(LoginManager.CurrentUser))
                {
					TableSection loginSection = new TableSection(LocalizedStrings.Account);
					ImageCell loginCell = new ImageCell
                    {
						ImageSource = FileManager.ReadLocalImage(Theme.GetPicture("menu.login.picture")),
                        Text = LocalizedStrings.Login,
                        Command = new Command(async () => {
							// On tablets the parent page is popped before the login page is shown,
							// and no rebuild follows; on other idioms the content is rebuilt after
							// the login page task completes.
							if (Device.Idiom == TargetIdiom.Tablet)
                            {
                                await this.PopParentPageAsync();
                                await LoginManager.Current.DisplayLoginPageAsync();
							}
							else
                            {
								await LoginManager.Current.DisplayLoginPageAsync();
								RefreshSettings();
							}
                        })
                    };
					loginSection.Add(loginCell);
					root.Add(loginSection);
				}
				else
                {
					TableSection accountActionsSection = new TableSection(LocalizedStrings.Account);
					ImageCell accountActionsCell = new ImageCell
					{
						ImageSource = FileManager.ReadLocalImage(Theme.GetPicture("menu.logout.picture")),
						Text = LocalizedStrings.Logout,
						Command = new Command(async () => {
							await LoginManager.Current?.DisplayLogoutPageAsync();
							RefreshSettings();
						})
					};
					accountActionsSection.Add(accountActionsCell);
					root.Add(accountActionsSection);
                }
			}

			TableView.Root = root;

            var ret = new StackLayout
            {
				Padding = 0,
				Spacing = 0,
                Children =
                {
                    TableView
                }
			};
			// Only phones get a transparent spacer above the table, sized by
			// ContentViewContentTopPadding.
			if (Device.Idiom == TargetIdiom.Phone)
				ret.Children.Insert(0, new BoxView { BackgroundColor = Color.Transparent, HeightRequest = ShelfPage.ContentViewContentTopPadding });
			return ret;
		}

        void RefreshSettings()
        {
			Content = GetContent();
        }

		public void Presented()
        {
			// Must be paired with Dismissed, which removes this subscription.
			Notifications.Subscribe(this, Notifications.Message.LoginStatusChanged, null, (o, args) => RefreshSettings(), true);
		}

		public void Dismissed()
		{
			Notifications.Unsubscribe(this, Notifications.Message.LoginStatusChanged, null);
		}

	}
}
