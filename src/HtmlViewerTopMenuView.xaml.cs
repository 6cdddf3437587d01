/*
 * Top menu view that passes its padding through to an inner layout and refreshes its UI whenever
 * an EpubJsViewerPageViewModel becomes its binding context.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HtmlViewerTopMenuView : ContentView
    {
		public Thickness ContentPadding
		{
			get => MenuTopContentLayout.Padding;

			set
			{
				// Equal values return early, so no layout change or change notification occurs.
				if (ContentPadding == value) return;

				MenuTopContentLayout.Padding = value;

				OnPropertyChanged();
			}
		}

		public EpubJsViewerPageViewModel ViewModel => BindingContext as EpubJsViewerPageViewModel;

		public HtmlViewerTopMenuView()
        {
            InitializeComponent();
			// The left margin follows the OS overlay inset but is at least 2, so an inset of 0
			// gives 2.
			MenuTopContentLayout.Margin = new Thickness(Math.Max(UIManager.Current.OsOverlaysPadding.Left, 2), 0, 5, 0);
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// A null context or one of another type leaves the UI untouched.
			if (this.ViewModel == null) return;

			this.UpdateUI(true);
		}

		public void UpdateUI(bool renditionChanged = false)
		{

		}
	}
}
