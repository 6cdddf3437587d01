/*
 * Shows the page list as a bottom strip by turning a vertical list a quarter turn. Constructor
 * bindings tie it to the view model's pages, current page and go-to-page command. Each resize or
 * binding-context change reruns the layout, which picks the turn direction from the document's
 * right-to-left flag.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Lanvaria.Utils;

namespace ValroVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class XReaderBottomMenuView : ContentView {
	Thickness _contentPadding;
	public Thickness ContentPadding {
		get => _contentPadding;
		set {
			// Equal values raise no change notification.
			if (_contentPadding == value) {
				return;
			}

			_contentPadding = value;
			OnPropertyChanged ();
		}
	}

	public XReaderPageViewModel ViewModel => BindingContext as XReaderPageViewModel;

	public XReaderBottomMenuView ()
	{
		InitializeComponent ();

		BottomPagesListView.Effects.Add (new NoInsetsToSafeAreaEffect ());

		BottomPagesListView.SetBinding (XReaderPageListView.PagesSourceProperty, new Binding ("Document.Current.Pages"));
		// Two-way, so a selection in the list writes back to CurrentPage.
		BottomPagesListView.SetBinding (XReaderPageListView.SelectedPageProperty, new Binding ("CurrentPage", mode: BindingMode.TwoWay));
		BottomPagesListView.SetBinding (XReaderPageListView.ItemSelectedCommandProperty, new Binding ("GoToPageCommand"));
	}

	protected override void OnSizeAllocated (double width, double height)
	{
		base.OnSizeAllocated (width, height);

		UpdateUI (true);
	}

	protected override void OnBindingContextChanged ()
	{
		base.OnBindingContextChanged ();

		UpdateUI (true);
	}

	public void UpdateUI (bool renditionChanged = false)
	{
		if (!renditionChanged || ViewModel?.Document?.Current == null) {
			return;
		}

		var width = Width;
		var height = Height;

		// Width stays negative until the view is first sized.
		if (width < 0) {
			return;
		}

		// After the quarter turn the list's height spans the view's width, and the bounds width of
		// 99 becomes the strip's thickness.
		BottomPagesListView.HeightRequest = width;

		if (ViewModel?.Document?.Current?.IsRightToLeft == true) {
			AbsoluteLayout.SetLayoutBounds (BottomPagesListView, new Rectangle (width, 0, 99, width));
			BottomPagesListView.AnchorX = 0;
			BottomPagesListView.AnchorY = 0;
			BottomPagesListView.Rotation = 90;
		} else {
			AbsoluteLayout.SetLayoutBounds (BottomPagesListView, new Rectangle (0, 100, 99, width));
			BottomPagesListView.AnchorX = 0;
			BottomPagesListView.AnchorY = 0;

			if (Device.RuntimePlatform == "macOS") {
				BottomPagesListView.TranslationY = width;
			}

			BottomPagesListView.Rotation = -90;
		}

		// Items are turned back by the opposite angle, for example a rotation of -90 gives a
		// content rotation of 90.
		BottomPagesListView.ContentRotation = -BottomPagesListView.Rotation;
	}
}
