/*
 * Settings panel for the epub viewer that, when built with a view model, pre-checks the font-size
 * and theme radio buttons whose Value equals the current setting; the close button pops the popup.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan {
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class EpubJsSettingsView : ContentView {
		/// <summary>
		/// Null when BindingContext is not this view model type, as after the parameterless
		/// constructor.
		/// </summary>
		private EpubJsViewerPageViewModel ViewModel => this.BindingContext as EpubJsViewerPageViewModel;

		public EpubJsSettingsView () {
			InitializeComponent ();
		}

		public EpubJsSettingsView (EpubJsViewerPageViewModel viewModel) {
			InitializeComponent ();
			// Must be set before the loops, because ViewModel reads BindingContext.
			BindingContext = viewModel;

			foreach (var child in ReaderFontSizeStack.Children) {
				var radioButton = child as RadioButton;
				// Each child is treated as a RadioButton, and only one whose Value equals
				// ReaderFontSize ends up checked.
				radioButton.IsChecked = (radioButton.Value).Equals (ViewModel.ReaderFontSize);
			}

			foreach (var child in ReaderThemeStack.Children) {
				var radioButton = child as RadioButton;
				radioButton.IsChecked = (radioButton.Value).Equals (ViewModel.ReaderTheme);
			}
		}

		async void Handle_CloseBtn_Clicked (object sender, EventArgs e) => await UIManager.Current.PopPopup (true);
	}
}
