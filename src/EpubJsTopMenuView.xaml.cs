/*
 * Top menu bar of the ePub reader that pads itself clear of OS overlays and, when its binding
 * context becomes the viewer view model, sets the bookmark icons to match the current location.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EpubJsTopMenuView : ContentView
	{
		public Thickness ContentPadding {
			get { return MenuTopContentLayout.Padding; }
			set {
				// Skips equal values so no change notification fires.
				if (ContentPadding == value) return;
				MenuTopContentLayout.Padding = value;
				OnPropertyChanged(nameof(ContentPadding));
			}
		}

		public EpubJsViewerPageViewModel ViewModel => BindingContext as EpubJsViewerPageViewModel;

		public EpubJsTopMenuView()
		{
			InitializeComponent();

			// Respect appliance interface overlays
			MenuTopContentLayout.Margin = new Thickness(
				Math.Max(UIManager.Current.OsOverlaysPadding.Left, 2),
				0,
				5,
				0
			);
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// UpdateUI reads ViewModel without a null check, so it runs only once the context is
			// that view model.
			if (ViewModel == null) return;
			UpdateUI(renditionChanged: true);
		}

		public void UpdateUI(bool renditionChanged = false)
		{
			// UPDATE BOOKMARK IMG
			var bookmarkImg = ViewModel.Bookmarks.FirstOrDefault(l => l.Cfi == ViewModel.CurrentLocation?.Cfi) != null
				? "xr_Bookmark_on.png"
				: "xr_Bookmark.png";
			// Both icons get the on image when any bookmark's Cfi matches the current location's.
			BookmarkBtn.Source = bookmarkImg;
			BookmarkImg.Source = bookmarkImg;
		}
	}
}
