/*
 * Runs a web logout inside a popup and reports whether it finished through a
 * TaskCompletionSource<bool> that callers await. Presented loads the logout address into a hidden
 * WebView while a centered spinner runs. Each Navigating event hides the page and restarts the
 * spinner. Navigated events are ignored until one lands on the return host; then the popup is
 * popped and the task gets true, or false if popping throws.
 */
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace ValroVan.CyleDor
{
	public class MivomexLogoutView : ContentView, IPresentableDismissableView
	{
		#region Variables

		private readonly WebView WebView;
		private readonly ActivityIndicator ActivityIndicator;
		/// <summary>
		/// Set on the first accepted final redirect, so later Navigated events for the return host
		/// are ignored.
		/// </summary>
		private bool finalRedirectManaged;

		#endregion

		// ---------------------------------------------------------------------------- //

		#region Properties

		private TaskCompletionSource<bool> _logoutCompletionSource;
		public TaskCompletionSource<bool> LogoutCompletionSource {
			get => _logoutCompletionSource;
			private set {
				if (Equals (_logoutCompletionSource, value)) {
					return;
				}
				_logoutCompletionSource = value;
				OnPropertyChanged (nameof (LogoutCompletionSource));
			}
		}

		#endregion

		// ---------------------------------------------------------------------------- //

		#region Constructor

		public MivomexLogoutView ()
		{
			// Created in the constructor so callers can await its Task before Presented starts
			// loading.
			LogoutCompletionSource = new TaskCompletionSource<bool> ();

			HorizontalOptions = LayoutOptions.Center;
			VerticalOptions = LayoutOptions.Center;
			WidthRequest = 100;
			HeightRequest = 100;

			BackgroundColor = Xamarin.Forms.Color.White;
			WebView = new WebView {
				IsVisible = false,
			};
			AbsoluteLayout.SetLayoutFlags (
				WebView,
				AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds (WebView, new Rectangle (0, 0, 1, 1));

			ActivityIndicator = new ActivityIndicator {
				IsVisible = true,
				IsRunning = true,
			};
			AbsoluteLayout.SetLayoutFlags (
				ActivityIndicator,
				AbsoluteLayoutFlags.PositionProportional);
			// With position-only proportional flags, this centers a fixed 50x50 box.
			AbsoluteLayout.SetLayoutBounds (ActivityIndicator, new Rectangle (.5, .5, 50, 50));


			Content = new AbsoluteLayout {
					Children = {
					WebView,
					ActivityIndicator,
				},
			};

			// We want to know when the WebView finishes redirecting us and intercept the last redirection.
			WebView.Navigating += (sender, e) => OnWebViewStartedLoading (e.Url);
			WebView.Navigated += (sender, e) => OnWebViewFinishedLoading (e.Url);
		}

		#endregion

		// ---------------------------------------------------------------------------- //

		#region Service Methods - Interface

		public void Presented ()
		{
			WebView.Source = new UrlWebViewSource {
				Url = "https://users.publisher.example/#/user/logout?force_return=true&url=https://ereaders.publisher.example",
			};
		}

		public void Dismissed ()
		{
		}

		#endregion

		// ---------------------------------------------------------------------------- //

		#region WebView Logic

		private async void OnWebViewFinishedLoading (string url)
		{
			// Logout-page steps are intermediate; only a URL starting with the return host means
			// logout completed.
			if (url.StartsWith ("https://users.publisher.example/#/user/logout")) return;
			if (!url.StartsWith ("https://ereaders.publisher.example")) return;
			try {
				if (finalRedirectManaged) {
					return;
				}
				// Set before awaiting, so a Navigated event that fires while the popup closes
				// returns early.
				finalRedirectManaged = true;
				await CloseModalWithResult (true);
			} catch (System.Exception) {
				// If the first close fails, try again with false; if that also fails, complete the
				// task directly so awaiting callers still resume.
				try {
					await CloseModalWithResult (false);
				} catch (System.Exception) {
					// TrySetResult leaves an already-set result unchanged instead of throwing.
					LogoutCompletionSource.TrySetResult (false);
				}
			}
		}

		private void OnWebViewStartedLoading (string url)
		{
			WebView.IsVisible = false;
			ActivityIndicator.IsVisible = true;
			ActivityIndicator.IsRunning = true;
		}

		private async Task CloseModalWithResult (bool result)
		{
			await Navigation.PopPopupAsync ();
			// The result is set only after the popup is removed, so callers resume with the popup
			// already gone.
			LogoutCompletionSource.SetResult (result);
		}

		#endregion
	}
}
