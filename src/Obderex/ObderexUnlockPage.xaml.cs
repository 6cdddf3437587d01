/*
 * View model for the unlock screen of a locked catalog item. It exposes theme colours, a logo, the
 * login state and three commands, and raises ClosingRequest so the host closes the screen once the
 * item is no longer locked. Calls to OnViewPresented and OnViewDismissed are meant to be paired:
 * presenting subscribes to catalog status and progress notifications, and dismissing unsubscribes
 * from both. Logging in goes through CheckLoginAndReroute, which dismisses and re-presents around
 * the login page. A dismissal made while a user is logged in makes the next presentation first
 * refresh the restorables list under a loading dialog.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Acr.UserDialogs;
using PropertyChanged;
using Xamarin.Forms;

namespace ValroVan.Obderex
{
	public class ObderexUnlockViewModel : INotifyPropertyChanged
	{
		CatalogItem item;

		public CatalogItem Item
		{
			get => item;
			set
			{
				if (Equals(item, value))
					return;

				item = value;
				OnPropertyChanged(nameof(Item));
			}
		}

		/// <summary>
		/// Held weakly so the view model does not keep the parent page alive. ParentPage turns null
		/// once the page is collected, and Theme then falls back to ThemeManager.DefaultTheme.
		/// </summary>
		WeakReference<ShelfPage> _parentPage;
		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler ClosingRequest;

		protected ShelfPage ParentPage => _parentPage != null && _parentPage.TryGetTarget(out ShelfPage target) ? target : null;
		ThemeManager Theme => ParentPage?.Theme ?? ThemeManager.DefaultTheme;

		#region Properties

		Color accentColor;

		public Color AccentColor
		{
			get => accentColor;
			set
			{
				if (accentColor == value)
					return;

				accentColor = value;
				OnPropertyChanged(nameof(AccentColor));
			}
		}

		Color primaryBackgroundColor;

		public Color PrimaryBackgroundColor
		{
			get => primaryBackgroundColor;
			set
			{
				if (primaryBackgroundColor == value)
					return;

				primaryBackgroundColor = value;
				OnPropertyChanged(nameof(PrimaryBackgroundColor));
			}
		}

		Color secondaryBackgroundColor;

		public Color SecondaryBackgroundColor
		{
			get => secondaryBackgroundColor;
			set
			{
				if (secondaryBackgroundColor == value)
					return;

				secondaryBackgroundColor = value;
				OnPropertyChanged(nameof(SecondaryBackgroundColor));
			}
		}

		ImageSource logo;

		public ImageSource Logo
		{
			get => logo;
			set
			{
				if (Equals(logo, value))
					return;

				logo = value;
				OnPropertyChanged(nameof(Logo));
			}
		}

		bool isLoggedIn;

		public bool IsLoggedIn
		{
			get => isLoggedIn;
			set
			{
				if (isLoggedIn == value)
					return;

				isLoggedIn = value;
				OnPropertyChanged(nameof(IsLoggedIn));
			}
		}

		Command closeViewCommand;

		public Command CloseViewCommand
		{
			get => closeViewCommand;
			set
			{
				if (Equals(closeViewCommand, value))
					return;

				closeViewCommand = value;
				OnPropertyChanged(nameof(CloseViewCommand));
			}
		}

		Command becomeAMemberCommand;

		public Command BecomeAMemberCommand
		{
			get => becomeAMemberCommand;
			set
			{
				if (Equals(becomeAMemberCommand, value))
					return;

				becomeAMemberCommand = value;
				OnPropertyChanged(nameof(BecomeAMemberCommand));
			}
		}

		Command loginCommand;

		public Command LoginCommand
		{
			get => loginCommand;
			set
			{
				if (Equals(loginCommand, value))
					return;

				loginCommand = value;
				OnPropertyChanged(nameof(LoginCommand));
			}
		}

		#endregion

		#region Construction & Initialization

		/// <summary>
		/// Leaves Item, the parent page and all three commands unset.
		/// </summary>
		public ObderexUnlockViewModel()
		{
		}

		public ObderexUnlockViewModel(CatalogItem item, ShelfPage parentPage)
		{
			Item = item;
			_parentPage = new WeakReference<ShelfPage>(parentPage);

			CloseViewCommand = new Command(CloseView);
			// On iOS, OnViewPresented runs again once the modal browser returns, which re-checks
			// the item status and subscribes again.
			BecomeAMemberCommand = new Command(async () =>
			{
				await UIManager.Current.PushModalWebBrowser("https://www.club.example/associati", true);

				if (Device.RuntimePlatform == Device.iOS)
					OnViewPresented();
			});
			LoginCommand = new Command(async () =>
			{
				var (intervened, acceptedPurchase) = await CheckLoginAndReroute();
				acceptedPurchase?.LoginCommand?.Execute(this);
			});

			// Colours and logo are read once at construction and are not refreshed if the theme
			// changes later.
			AccentColor = Theme.GetColor("text.link.color");
			PrimaryBackgroundColor = Theme.GetColor("detail.background.primary.color");
			SecondaryBackgroundColor = Theme.GetColor("detail.background.secondary.color");
			Logo = FileManager.ReadLocalImage(Theme.GetPicture("obderex.logo.picture"));

			// The status check runs once here with the given item as the cached copy, so
			// IsLoggedIn is set before the view first binds.
			OnItemUpdated(item.Id, cachedItem: item);
		}

		/// <summary>
		/// Any status other than Locked raises ClosingRequest. Otherwise IsLoggedIn is refreshed
		/// from whether CurrentUser is non-empty.
		/// </summary>
		void OnItemUpdated(string itemid, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
		{
			var status = CatalogManager.GetItemStatus(itemid, cachedItem);

			if (status != CatalogItem.Status.Locked)
			{
				CloseView();
				return;
			}

			IsLoggedIn = !string.IsNullOrEmpty(LoginManager.CurrentUser);
		}

		void CloseView() => ClosingRequest?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Set by OnViewDismissed when a user is logged in, and cleared after the refresh in
		/// OnViewPresented.
		/// </summary>
		bool UpdateRestorableItemsOnPresentation;

		public async void OnViewPresented(View view = null)
		{
			if (UpdateRestorableItemsOnPresentation)
			{
				// This is potentially way to drawn-out of an operation to do everytime - mixed in with a process that is already async and slow.
				using (UserDialogs.Instance.Loading())
				{
					await CatalogManager.UpdateRestorablesList();
				}

				UpdateRestorableItemsOnPresentation = false;
			}

			OnItemUpdated(Item.Id);

			// Ignores any sender that is not a non-empty string equal to Item.Id. Exceptions from
			// the status check are swallowed.
			Notifications.Subscribe(this, Notifications.Message.CatalogItemStatusChanged, null, (o, args) =>
			{
				if (!(o is string itemid) || string.IsNullOrEmpty(itemid) || itemid != Item.Id)
					return;

				try
				{
					OnItemUpdated(Item.Id);
				}
				catch (Exception)
				{
					// Probably already completed the purchase
				}
			}, true);

			// Only fetch operations for this item pass the filter, and the current Item is reused
			// as the cached copy.
			Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, null, (o, args) =>
			{
				if (!(o is CatalogOperationFetchItemBase op) || Item == null || op.CatalogItemId != Item.Id)
					return;

				try
				{
					OnItemUpdated(Item.Id, cachedItem: Item, cachedOperation: op);
				}
				catch (Exception)
				{
					// Probably already completed the purchase
				}
			}, true);
		}

		/// <summary>
		/// The flag is set only when a user is logged in, so a dismissal with no user never
		/// schedules a refresh.
		/// </summary>
		public void OnViewDismissed(View view = null)
		{
			if (!string.IsNullOrEmpty(LoginManager.CurrentUser))
				UpdateRestorableItemsOnPresentation = true;

			Notifications.Unsubscribe(this, Notifications.Message.CatalogItemStatusChanged);
			Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns intervened true when there is no internet or the login is cancelled;
		/// acceptedPurchase is null on every path. An already logged-in user goes straight through
		/// with intervened false.
		/// </summary>
		protected async Task<(bool intervened, ObderexPurchaseViewModel acceptedPurchase)> CheckLoginAndReroute()
		{
			if (!DeviceManager.InternetAvailable)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return (intervened: true, null);
			}

			if (!string.IsNullOrEmpty(LoginManager.CurrentUser))
				return (intervened: false, acceptedPurchase: null);

			// Notifications are stopped while the login page is shown and restored afterwards.
			// CurrentUser is empty here, so the dismissal does not set the refresh flag.
			// OnViewPresented is not awaited, so the result check below runs without waiting for
			// it.
			OnViewDismissed();
			var result = await LoginManager.Current.DisplayLoginPageAsync();
			OnViewPresented();

			if (!result) // Not logged in
				return (intervened: true, null);

			return (intervened: false, null);
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
