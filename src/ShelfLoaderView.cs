/*
 * Builds a full-size view that shows a spinning loader image. It is either a themed splash screen
 * with a background and logo, or a transparent overlay, depending on whether the parent page had a
 * bound page at creation. The constructor reads every picture, color, size and position from the
 * parent page's theme, or from the default theme, and places them in a RelativeLayout. Setting
 * loaderVisible starts or stops an async rotation loop tied to a fresh CancellationTokenSource. On
 * Android with energy saver on, it shows an ActivityIndicator in place of the image.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValroVan;
using ValroVan.Views.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
	public class ShelfLoaderView : GradientContentView
	{
		private Image loaderImage;
		private ActivityIndicator LoaderIndicator;
		/// <summary>
		/// Token source for the running rotation loop; a new one is created on each start and
		/// cancelled on each stop.
		/// </summary>
		CancellationTokenSource loaderCancellationTokenSource;

		// Track which ShelfPage this loader belongs to (weak reference to avoid retain cycles)
		private readonly WeakReference _parentShelfPage;
		/// <summary>
		/// Returns null once the page has been collected, which makes Theme fall back to the
		/// default theme.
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

		// Use the parent ShelfPage's theme
		protected ThemeManager Theme
		{
			get
			{
				// Fallback to default theme if parent is not set
				if (this.ShelfPage == null)
					return ThemeManager.DefaultTheme;
				return this.ShelfPage.Theme;
			}
		}

		public bool loaderVisible
		{
			// True when either the image or the fallback indicator is showing; false before the
			// constructor has built the image.
			get => loaderImage != null && (loaderImage.IsVisible || (LoaderIndicator != null && LoaderIndicator.IsVisible));
			set
			{
				// Setting the current value returns here, so no PropertyChanged is raised.
				if (loaderVisible == value) return;
				if (loaderImage == null) return;

				// In energy saver mode the rotation is cancelled and the image hidden, so only the
				// indicator reflects the requested value.
				if (Device.RuntimePlatform == Device.Android && Battery.EnergySaverStatus == EnergySaverStatus.On)
				{
					loaderCancellationTokenSource?.Cancel();
					loaderImage.CancelAnimations();
					loaderImage.IsVisible = false;
					LoaderIndicator.IsVisible = value;
					LoaderIndicator.IsRunning = value;
				}
				else if (value && !loaderImage.IsVisible)
				{
					loaderImage.IsVisible = true;

					// Each start gets its own token, so cancelling it ends only this loop.
					loaderCancellationTokenSource = new CancellationTokenSource();
					RotateElement(loaderImage, loaderCancellationTokenSource.Token);
				}
				else if (!value && loaderImage.IsVisible)
				{
					// CancelAnimations ends the in-flight RotateTo at once; the cancelled token
					// then stops the loop at its next check.
					loaderCancellationTokenSource?.Cancel();
					loaderImage.CancelAnimations();
					loaderImage.IsVisible = false;
				}
				OnPropertyChanged(nameof(loaderVisible));
			}
		}

		private bool _isSplash = true;
		public bool IsSplash
		{
			get => _isSplash;
			private set
			{
				if (_isSplash == value) return;
				_isSplash = value;
				OnPropertyChanged(nameof(IsSplash));
			}
		}

		public ShelfLoaderView(ShelfPage parentPage = null)
		{
			// IsSplash is fixed here because its setter is private and only the constructor sets
			// it. It is true only when a parent exists and its BoundPage is null.
			if (parentPage != null)
			{
				// Attach weak reference to parent page
				_parentShelfPage = new WeakReference(parentPage);

				// Determine splash state once at creation
				IsSplash = this.ShelfPage?.BoundPage == null;
			}
			else
			{
				IsSplash = false;
			}

			if (IsSplash)
			{
				this.StartColor = Theme.GetColor("splash.background.color.start");
				this.EndColor = Theme.GetColor("splash.background.color.end");
			}
			else
			{
				this.StartColor = Color.Transparent;
				this.EndColor = Color.Transparent;
			}

			var relativeLayout = new RelativeLayout()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			if (IsSplash)
			{
				// background picture (splash only) – expand to fill entire layout
				var background = Theme.GetPicture("splash.background.picture");
				// An empty picture name means no background image is added; the same rule applies
				// to the logo below.
				if (background.Length > 0)
				{
					var backgroundImage = new Image
					{
						Source = Device.RuntimePlatform == Device.Android
							? FileManager.ReadLocalImage(background)
							: background,
						VerticalOptions = LayoutOptions.FillAndExpand,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Aspect = Aspect.AspectFill
					};
					AutomationProperties.SetIsInAccessibleTree(backgroundImage, false);
					relativeLayout.Children.Add(
						backgroundImage,
						Constraint.Constant(0),
						Constraint.Constant(0),
						Constraint.RelativeToParent((parent) => parent.Width),
						Constraint.RelativeToParent((parent) => parent.Height)
					);
				}

				// logo (splash only)
				var logo = Theme.GetPicture("splash.logo.picture");
				if (logo.Length > 0)
				{
					var logoImage = new Image
					{
						Source = Device.RuntimePlatform == Device.Android
							? FileManager.ReadLocalImage(logo)
							: logo,
						VerticalOptions = LayoutOptions.Center,
						HorizontalOptions = LayoutOptions.Center
					};
					AutomationProperties.SetIsInAccessibleTree(logoImage, false);
					relativeLayout.Children.Add(
						logoImage,
						Constraint.Constant(0),
						Constraint.Constant(0),
						Constraint.RelativeToParent((parent) => parent.Width),
						Constraint.RelativeToParent((parent) => parent.Height)
					);
				}
			}

			// The relative values place the loader's center as a fraction of the layout size. For
			// example, x.rel 0.5 in a 1000-wide layout with a 64-wide loader gives a left edge of
			// 500 - 32 = 468.
			var loaderRelativeLeft = Theme.GetFloat(IsSplash ? "splash.loader.position.x.rel" : "loader.position.x.rel");
			var loaderRelativeTop = Theme.GetFloat(IsSplash ? "splash.loader.position.y.rel" : "loader.position.y.rel");
			var loaderWidth = Theme.GetInteger(IsSplash ? "splash.loader.size.w" : "loader.size.w");
			var loaderHeight = Theme.GetInteger(IsSplash ? "splash.loader.size.h" : "loader.size.h");

			// Loader
			loaderImage = new Image
			{
				Source = FileManager.ReadLocalImage(Theme.GetPicture(IsSplash ? "splash.loader.picture" : "loader.picture")),
				WidthRequest = loaderWidth,
				HeightRequest = loaderHeight,
				IsVisible = false
			};
			AutomationProperties.SetIsInAccessibleTree(loaderImage, false);
			relativeLayout.Children.Add(
				loaderImage,
				Constraint.RelativeToParent((parent) => parent.Width * loaderRelativeLeft - loaderWidth / 2),
				Constraint.RelativeToParent((parent) => parent.Height * loaderRelativeTop - loaderHeight / 2),
				Constraint.Constant(loaderWidth),
				Constraint.Constant(loaderHeight)
			);

			// Loader Fallback
			LoaderIndicator = new ActivityIndicator
			{
				Color = Theme.GetColor(IsSplash ? "splash.loader.fallback.color" : "loader.fallback.color"),
				WidthRequest = loaderWidth,
				HeightRequest = loaderHeight,
				IsVisible = false,
				IsRunning = false
			};
			AutomationProperties.SetIsInAccessibleTree(LoaderIndicator, false);
			// The fallback uses the same frame as the image, so switching between them does not
			// move the loader.
			relativeLayout.Children.Add(
				LoaderIndicator,
				Constraint.RelativeToParent((parent) => parent.Width * loaderRelativeLeft - loaderWidth / 2),
				Constraint.RelativeToParent((parent) => parent.Height * loaderRelativeTop - loaderHeight / 2),
				Constraint.Constant(loaderWidth),
				Constraint.Constant(loaderHeight)
			);

			this.Content = relativeLayout;
		}

		/// <summary>
		/// Each pass resets Rotation to 0 and spins to 360 over the theme duration. If RotateTo
		/// returned early, for example because it was cancelled after 300 of 1000 ms, the loop
		/// waits out the remaining 700 ms before checking the token again.
		/// </summary>
		async void RotateElement(VisualElement element, CancellationToken cancellation)
		{
			// The duration is read once per loop, so theme changes apply only on the next start.
			var animationDuration = (uint)Theme.GetInteger(IsSplash ? "splash.loader.rotation.time.ms" : "loader.rotation.time.ms");
			while (!cancellation.IsCancellationRequested)
			{
				element.Rotation = 0;
				var startTime = DateTime.Now;
				await element.RotateTo(360, animationDuration, Easing.Linear);
				var remainingTime = (startTime + TimeSpan.FromMilliseconds(animationDuration)) - DateTime.Now;
				if (remainingTime > TimeSpan.Zero)
					await Task.Delay(remainingTime);
			}
		}
	}
}
