/*
 * Renders the reader in an XReaderWebView loaded from index-hybrid.html, with two 34-unit arrow
 * images overlaid at the left and right edges. Events from the web view are routed to the base
 * navigation helpers or to the host-assigned commands. GoToPage clamps the requested page and
 * compares it with the pages around the current spread to pick a turn animation. It then builds a
 * ValroVan.load script with page and loading-image URLs and runs it in the web view. On Android
 * with major version 4 or lower, screen rotation is pushed into the script on each navigation and
 * on orientation change. Dispose undoes the subscriptions made in the constructor.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Threading.Tasks;
using Path = System.IO.Path;
using System.IO;
using ValroVan.Views;
using ValroVan;
using ValroVan.Droid;
using Lanvaria.Utils;

namespace ValroVan
{
	public class XReaderPagerViewJS : XReaderPagerView
	{
		/// <summary>
		/// When true, the next GoToPage call clears the flag and reloads instead of navigating.
		/// </summary>
		bool _shouldReloadOnNextGoToPage = false;

        private XReaderWebView _webview;
		private Image _leftNavButton;
		private Image _rightNavButton;

		public XReaderWebView WebView
		{
			get { return _webview; }
			set
			{
				if (object.Equals(_webview, value)) return;
				_webview = value;
				OnPropertyChanged();
			}
		}

		public Image LeftNavButton
		{
			get { return _leftNavButton; }
			set
			{
				if (object.Equals(_leftNavButton, value)) return;
				_leftNavButton = value;
				OnPropertyChanged();
			}
		}

		public Image RightNavButton
		{
			get { return _rightNavButton; }
			set
			{
				if (object.Equals(_rightNavButton, value)) return;
				_rightNavButton = value;
				OnPropertyChanged();
			}
		}

		public XReaderPagerViewJS(string resourcesUrl, string itemId)
		{
			// Path.Combine can insert backslashes, which would break a URL, so they are turned
			// into forward slashes.
			var webviewIndexUrl = Path.Combine(resourcesUrl, "index-hybrid.html").Replace("\\", "/");
			WebView = new XReaderWebView(webviewIndexUrl, itemId);

			// Every handler attached here is detached in Dispose; the two lists must stay in step.
			WebView.OnInited += OnInited;
			WebView.OnGoToPageAtRight += OnGoToPageAtRight;
			WebView.OnGoToPageAtLeft += OnGoToPageAtLeft;
			WebView.OnWindowResize += OnWindowResize;
			WebView.OnToggleMenu += OnToggleMenu;
			WebView.OnReceivedXPUBMessage += OnReceivedXPUBMessage;

			// Proportional bounds of 0,0,1,1 with AbsoluteLayoutFlags.All make the web view fill
			// the whole layout.
			SetLayoutBounds(WebView, new Rectangle(0, 0, 1, 1));
			SetLayoutFlags(WebView, AbsoluteLayoutFlags.All);
			Children.Add(WebView);
			WebView.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);

			var leftNavButton = new Image
			{
				Source = ImageSource.FromResource("nav-left-btn-img", System.Reflection.Assembly.GetExecutingAssembly()),
				WidthRequest = 34,
				HeightRequest = 34
			};
			// A tap calls the base helper, which clamps the target and goes through
			// GoToPageCommand.
			leftNavButton.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(GoToPageAtLeft)
			});
			// Both arrows start hidden; GoToPage shows them only on desktop with swipe navigation
			// enabled.
			leftNavButton.IsVisible = false;
			LeftNavButton = leftNavButton;

			var rightNavButton = new Image
			{
				Source = ImageSource.FromResource("nav-right-btn-img", System.Reflection.Assembly.GetExecutingAssembly()),
				WidthRequest = 34,
				HeightRequest = 34
			};
			rightNavButton.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(GoToPageAtRight)
			});
			rightNavButton.IsVisible = false;
			RightNavButton = rightNavButton;

			// With PositionProportional, x of 0 or 1 pins an arrow to the left or right edge, y of
			// 0.5 centres it vertically, and the 34x34 size stays absolute.
			SetLayoutBounds(LeftNavButton, new Rectangle(0, 0.5, 34, 34));
			SetLayoutFlags(LeftNavButton, AbsoluteLayoutFlags.PositionProportional);
			SetLayoutBounds(RightNavButton, new Rectangle(1, 0.5, 34, 34));
			SetLayoutFlags(RightNavButton, AbsoluteLayoutFlags.PositionProportional);

			Children.Add(LeftNavButton);
			Children.Add(RightNavButton);

			// This condition must match the one in Dispose and the one in GoToPage, or the handler
			// stays attached or the rotation is never sent.
			if (Device.RuntimePlatform == "Android" && Xamarin.Essentials.DeviceInfo.Version.Major <= 4)
                DeviceManager.ScreenOrientationChanged += DeviceManager_ScreenOrientationChanged;
		}

		/// <summary>
		/// Loading about:blank after detaching the handlers leaves the web view with no page still
		/// running.
		/// </summary>
		public override void Dispose()
		{
			if (Device.RuntimePlatform == "Android" && Xamarin.Essentials.DeviceInfo.Version.Major <= 4)
                DeviceManager.ScreenOrientationChanged -= DeviceManager_ScreenOrientationChanged;

            if (WebView != null)
            {
                WebView.OnInited -= OnInited;
                WebView.OnGoToPageAtRight -= OnGoToPageAtRight;
                WebView.OnGoToPageAtLeft -= OnGoToPageAtLeft;
                WebView.OnWindowResize -= OnWindowResize;
                WebView.OnToggleMenu -= OnToggleMenu;
                WebView.OnReceivedXPUBMessage -= OnReceivedXPUBMessage;
                WebView.LoadContentFrom("about:blank");
            }
		}

		/// <summary>
		/// User data is saved before the web view reloads. Setting the page number to -1 makes the
		/// next GoToPage treat nothing as shown, so it skips the animation and the same-spread
		/// shortcut.
		/// </summary>
		public override async Task Reload()
		{
			await SaveUserData();
			WebView.Reload();
			CurrentPageNumber = -1;
		}

		/// <summary>
		/// With no current document, it returns a completed task so callers such as Reload can
		/// still await it.
		/// </summary>
		public override Task SaveUserData()
		{
			if (Document?.Current == null)
				return Task.FromResult(true);
			return WebView?.SaveUserData(Document.Current.IndexedDBs);
		}

		public override async Task GoToPage(int pageNumber)
		{
			///
			// Reload the page if a reload is pending.
			///
			if (_shouldReloadOnNextGoToPage)
            {
				// The flag is cleared before reloading, and the requested pageNumber is not used
				// on this call.
				_shouldReloadOnNextGoToPage = false;
				await Reload();
				return;
			}

			// Ensure staying within boundary.
			if (pageNumber < 1)
				pageNumber = 1;
			// Clamping to 1..Count keeps every later Pages index computation within range.
			if (pageNumber > Document.Current.Pages.Count)
				pageNumber = Document.Current.Pages.Count;

			var enableDoublePage = IsFacingPages;
			var enableRightToLeft = IsRightToLeft;

			///
			// Determine transition animation.
			///
			string turnAnimationJs = null;
			// Animation and the same-spread shortcut only apply when a page is already shown.
			if (CurrentPageNumber > 0)
            {
				// Generate lists of current pages.
				var currentPages = new List<int>();
				var pagesAtRight = new List<int>();
				var pagesAtLeft = new List<int>();

				// An even page starts a spread. For example, current page 5 gives 4, so the
				// current spread is 4,5. In left-to-right mode pagesAtRight is 2,3 and pagesAtLeft
				// is 6,7.
				var currentCenterPageNumber = CurrentPageNumber % 2 == 0 ? CurrentPageNumber : CurrentPageNumber - 1;
				if (enableRightToLeft)
                {
					if (enableDoublePage)
                    {
						pagesAtLeft.Add(currentCenterPageNumber - 2);
						pagesAtLeft.Add(currentCenterPageNumber - 1);

						currentPages.Add(currentCenterPageNumber);
						currentPages.Add(currentCenterPageNumber + 1);

						pagesAtRight.Add(currentCenterPageNumber + 2);
						pagesAtRight.Add(currentCenterPageNumber + 3);
					}
					else
                    {
						pagesAtLeft.Add(CurrentPageNumber - 1);

						currentPages.Add(CurrentPageNumber);

						pagesAtRight.Add(CurrentPageNumber + 1);
					}
                }
				else
                {
					if (enableDoublePage)
                    {
						pagesAtRight.Add(currentCenterPageNumber - 2);
						pagesAtRight.Add(currentCenterPageNumber - 1);

						currentPages.Add(currentCenterPageNumber);
						currentPages.Add(currentCenterPageNumber + 1);

						pagesAtLeft.Add(currentCenterPageNumber + 2);
						pagesAtLeft.Add(currentCenterPageNumber + 3);
					}
					else
                    {
						pagesAtRight.Add(CurrentPageNumber - 1);

						currentPages.Add(CurrentPageNumber);

						pagesAtLeft.Add(CurrentPageNumber + 1);
					}
                }

				// Remove out of boundary pages.
				currentPages.RemoveAll(x => x < 1 || x > Document.Current.Pages.Count);
				// Neighbours beyond the first or last page are dropped, so they can never select
				// an animation.
				pagesAtLeft.RemoveAll(x => x < 1 || x > Document.Current.Pages.Count);
				pagesAtRight.RemoveAll(x => x < 1 || x > Document.Current.Pages.Count);

				// If the new page is already visible, no transition is needed.
				if (enableDoublePage)
                {
					// Moving within the visible spread, for example from 4 to 5, only updates the
					// number and cancels the switch in script; no reload happens.
					if (currentPages.Contains(pageNumber) && CurrentPageNumber != pageNumber)
                    {
						CurrentPageNumber = pageNumber;
						WebView.ExecuteJavaScript($"ValroVan.cancelPageSwitch(false);");
						return;
                    }
                }

				// A target outside the adjacent spread, or swipe navigation being disabled, leaves
				// turnAnimationJs null, so the page loads without a turn.
				if (pagesAtLeft.Contains(pageNumber) && Document.Current.UIEnableSwipeToNavigate)
                {
					turnAnimationJs = "ValroVan.turnPagesRightAnimated({0})";
                }
				else if (pagesAtRight.Contains(pageNumber) && Document.Current.UIEnableSwipeToNavigate)
                {
					turnAnimationJs = "ValroVan.turnPagesLeftAnimated({0})";
				}
            }

			// This is set before the URLs are built, so the Can* checks at the end see the new
			// page.
			CurrentPageNumber = pageNumber;

			///
			// Determine page URL and image URL.
			///
			var centerPageNumber = pageNumber - (enableDoublePage && pageNumber % 2 != 0 ? 2 : 1);

			// Far page at left.
			var pageIndex = centerPageNumber;
			// Index -1 yields empty strings, which the script receives as ''.
			var url = pageIndex >= 0 ? Document.Current.Pages[pageIndex].Url : "";
			var loadingImageUrl = pageIndex >= 0 ? Document.Current.Pages[pageIndex].LoadingImageUrl : "";

			// Actual page at left.
			var urlAtLeft = enableDoublePage && pageIndex + 1 < Document.Current.Pages.Count ? Document.Current.Pages[pageIndex+1].Url : "";

			// Best page to preload.
			// If left page is preloaded, preload right page. Preload at left page first.
			var bestPreloadPageAtLeft = urlAtLeft.Length > 0 ? pageIndex + 1 : pageIndex;

			// Each neighbour is range-checked and otherwise left empty. For double mode at index 3
			// (pages 4,5): atLeft is page 5, atRight is page 6, farRight is page 7, farLeft is
			// page 3 and farLeft2 is page 2.
			var loadingImageUrlAtLeft = enableDoublePage && (pageIndex + 1) < Document.Current.Pages.Count ? Document.Current.Pages[pageIndex + 1].LoadingImageUrl : "";
			var loadingImageUrlAtRight = (pageIndex + (enableDoublePage ? 2 : 1)) < Document.Current.Pages.Count ? Document.Current.Pages[pageIndex + (enableDoublePage ? 2 : 1)].LoadingImageUrl : "";
			var loadingImageUrlAtfarRight = enableDoublePage && (pageIndex + 3) < Document.Current.Pages.Count ? Document.Current.Pages[pageIndex + 3].LoadingImageUrl : "";
			var loadingImageUrlAtfarLeft = (pageIndex - 1) >= 0 ? Document.Current.Pages[pageIndex - 1].LoadingImageUrl : "";
			var loadingImageUrlAtfarLeft2 = enableDoublePage && (pageIndex - 2) >= 0 ? Document.Current.Pages[pageIndex - 2].LoadingImageUrl : "";

			if (enableDoublePage)
            {
				// After this swap, farLeft holds the farther page 2 and farLeft2 holds page 3.
				SharpUtils.Swap(ref loadingImageUrlAtfarLeft, ref loadingImageUrlAtfarLeft2);
			}

			// If right-to-left, above values can be seen as in a leftwards mirror from left to right.
			if (enableRightToLeft)
            {
				// Right-to-left reuses the left-to-right values by swapping each pair of mirror
				// positions.
				if (enableDoublePage)
                {
					SharpUtils.Swap(ref url, ref urlAtLeft);
					SharpUtils.Swap(ref loadingImageUrl, ref loadingImageUrlAtLeft);
					SharpUtils.Swap(ref loadingImageUrlAtfarLeft, ref loadingImageUrlAtfarRight);
					SharpUtils.Swap(ref loadingImageUrlAtfarLeft2, ref loadingImageUrlAtRight);
				}
				else
                {
					SharpUtils.Swap(ref loadingImageUrlAtfarLeft, ref loadingImageUrlAtRight);
				}
			}

			///
			// Display page.
			///
 			var options = "{EnableDoublePage: " + enableDoublePage.ToString().ToLower() +
				",EnableRightToLeft: " + enableRightToLeft.ToString().ToLower() +
				",EnableSwipeToNavigate: " + Document.Current.UIEnableSwipeToNavigate.ToString().ToLower() +
				",EnablePinchToZoom: " + Document.Current.UIEnablePinchToZoom.ToString().ToLower() +
				",EnableTouchToOpenAppMenu: " + Document.Current.UIEnableTouchToOpenAppMenu.ToString().ToLower() +
				",EnableTapToSeekReadaloud: " + ValroVan.App.Config.Reader.XReader.ReadAloud.TapToSeek.ToString().ToLower() +
				"," + $"WebViewWidth: {Math.Round(WebView.Width)}," +
				$"WebViewHeight: {Math.Round(WebView.Height)}" +
			"}";
			// The load arguments are the options object, the document width and height, then the
			// eight URLs in this fixed order.
			string js = $"ValroVan.load({options}," +
				$"{Document.Current.Width},{Document.Current.Height}," +
				$"'{url}','{urlAtLeft}','{loadingImageUrl}','{loadingImageUrlAtLeft}','{loadingImageUrlAtRight}','{loadingImageUrlAtfarRight}','{loadingImageUrlAtfarLeft}','{loadingImageUrlAtfarLeft2}'); ";

			if (enableRightToLeft)
            {
				// bestPreloadPageAtLeft < Count - 1 means a later page exists, and
				// centerPageNumber > 0 means an earlier one does. For example, with 10 pages in
				// double mode, page 10 gives index 9 with no page at left, so 9 < 9 is false.
				js += $"ValroVan.canDragPageRight = {((bestPreloadPageAtLeft < Document.Current.Pages.Count - 1) ? "true" : "false")}; " +
					$"ValroVan.canDragPageLeft = {((centerPageNumber > 0) ? "true" : "false")}; ";
			}
			else
            {
				js += $"ValroVan.canDragPageRight = {((centerPageNumber > 0) ? "true" : "false")}; " +
					$"ValroVan.canDragPageLeft = {((bestPreloadPageAtLeft < Document.Current.Pages.Count - 1) ? "true" : "false")}; ";
			}

			if (Device.RuntimePlatform == "Android" && Xamarin.Essentials.DeviceInfo.Version.Major <= 4)
				js += $"ValroVan.setOverriddenOrientation({DeviceManager.GetScreenRotation()}); ";

			if (!string.IsNullOrEmpty(turnAnimationJs))
			{
				// The load script becomes a callback passed as {0}, so it runs from the turn
				// animation. The braces in js are format arguments and are not parsed by
				// string.Format.
				js = $"function() {{ {js} }}";
				js = string.Format(turnAnimationJs, js);
			}

			WebView.ExecuteJavaScript(js);

			// Arrows are shown only on desktop, after CurrentPageNumber has been updated above.
			if (Device.Idiom == TargetIdiom.Desktop  && Document.Current.UIEnableSwipeToNavigate)
            {
				LeftNavButton.IsVisible = CanGoToPageAtLeft();
				RightNavButton.IsVisible = CanGoToPageAtRight();
			}
		}

		/// <summary>
		/// It only issues the script call and then waits a fixed 250 ms; the wait does not track
		/// the animation's own completion.
		/// </summary>
		public override async Task TurnPagesAnimated()
        {
			if (IsRightToLeft)
				WebView.ExecuteJavaScript("ValroVan.turnPagesLeftAnimated();");
			else
				WebView.ExecuteJavaScript("ValroVan.turnPagesRightAnimated();");
			await Task.Delay(250);
		}

		public override void ApplyMediaOverlay(bool mediaOverlayIsPlaying, XPUBPage mediaOverlayCurrentPage = null, string mediaOverlayActiveDOMElementId = null)
        {
			// The boolean is lowercased for script, and the URL and element id are double-quoted
			// or passed as the literal null.
			var mediaOverlayJs = "ValroVan.applyMediaOverlay(" + mediaOverlayIsPlaying.ToString().ToLowerInvariant() +
				", " + (mediaOverlayCurrentPage?.Url != null ? "\"" + mediaOverlayCurrentPage.Url + "\"" : "null") +
				", " + (mediaOverlayActiveDOMElementId != null ? "\"" + mediaOverlayActiveDOMElementId + "\"" : "null") +
				"); ";
			WebView.ExecuteJavaScript(mediaOverlayJs);
		}

		/// <summary>
		/// A pageUrl of "/" runs js unwrapped in the host page. An empty pageUrl targets all pages.
		/// Any other value wraps js so it runs against that page's window and document.
		/// </summary>
		public override void ExecuteJavascript(string pageUrl, string js)
		{
			if (string.IsNullOrEmpty(pageUrl))
                pageUrl = "*";
            if (pageUrl != "/")
                js = $"ValroVan.executeJavascript(\"{pageUrl}\", function ($, window, document) {{ {js}; }});";
			WebView?.ExecuteJavaScript(js);
		}

        /// <summary>
        /// Only attached under the Android version check in the constructor.
        /// </summary>
        private void DeviceManager_ScreenOrientationChanged(object sender, EventArgs e)
		{
			string js = $"ValroVan.setOverriddenOrientation({DeviceManager.GetScreenRotation()}); ";
			WebView?.ExecuteJavaScript(js);
		}

		/// <summary>
		/// The size command runs before the initial-page command, so any host state it sets is in
		/// place when navigation starts.
		/// </summary>
		private void OnInited(object o, (double width, double height) size)
        {
			// On macOS, fall back to the element's own size when the reported size is empty.
			if (Device.RuntimePlatform == Device.macOS && size.width <= 0 && size.height <= 0)
			{
				size.width = WebView.Width; size.height = WebView.Height;
				// Nudge the layout bounds to trigger a size change.
				AbsoluteLayout.SetLayoutBounds(WebView, new Rectangle(0, 0, 0.99, 0.99));
				AbsoluteLayout.SetLayoutBounds(WebView, new Rectangle(0, 0, 1.00, 1.00));
			}
			// The size passed on is either the reported size or, on macOS when the reported size
			// is empty, the element's own size.
			UpdateReaderViewSizeCommand?.Execute(size);
			GoToInitialPageCommand?.Execute(this);
        }

        /// <summary>
        /// Swipes from script reuse the same clamping helpers as the arrow taps.
        /// </summary>
        private void OnGoToPageAtLeft(object o, EventArgs e)
		{
			GoToPageAtLeft();
		}

		private void OnGoToPageAtRight(object o, EventArgs e)
		{
			GoToPageAtRight();
		}

        /// <summary>
        /// Resizes only forward the new size; no page is reloaded here.
        /// </summary>
        private void OnWindowResize(object o, (double width, double height) size)
        {
            UpdateReaderViewSizeCommand?.Execute(size);
        }

        /// <summary>
        /// The view itself is the command parameter.
        /// </summary>
        private void OnToggleMenu(object o, EventArgs e)
        {
            ToggleMenuCommand?.Execute(this);
        }

        /// <summary>
        /// Messages go to the host command unchanged; nothing happens if none is assigned.
        /// </summary>
        private void OnReceivedXPUBMessage(object sender, JsonRpcCall e)
        {
            HandleXPUBMessageCommand?.Execute(e);
        }
    }
}
