/*
 * Shows a popup list with one row per distinct language code among the document's renditions, and
 * the current language gets the "ImageCheckOn" style. Tapping a row shades it, awaits the view
 * model's preferred-language change and then rebuilds the whole list. Only the constructor that
 * takes a view model fills the list.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class XReaderLanguageSettingsView : ContentView
	{
		XReaderPageViewModel ViewModel =>
			BindingContext as XReaderPageViewModel;

		public XReaderLanguageSettingsView()
		{
			InitializeComponent();
		}
		public XReaderLanguageSettingsView(XReaderPageViewModel vm)
		{
			InitializeComponent();
			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
			BindingContext = vm;
			// Called only after the stylesheet and binding context are set.
			UpdateList();
		}

		protected void UpdateList()
		{
			LanguagesListView.Children.Clear();
			// Grouping keeps the first rendition per code, so renditions "en", "en" and "fr" give
			// two rows.
			foreach (var rendition in ViewModel.Document.Renditions.GroupBy(test => test.LanguageCode).Select(grp => grp.First()))
				LanguagesListView.Children.Add(new LanguageListItemView(rendition.Localization, (rendition.LanguageCode == ViewModel.Document?.Current?.LanguageCode) ? (Style)Resources["ImageCheckOn"] : (Style)Resources["ImageCheckOff"], new Command(async () =>
					{
						await ViewModel.SetUserPreferredLanguageCode(rendition.LanguageCode);
						// Rebuilding after the await lets the check marks follow the new current
						// language.
						UpdateList();
					}))
				{ Style = (Style)Resources["LanguageItemStyle"] });
		}

		async void Handle_CloseBtn_Clicked(object sender, System.EventArgs e)
		{
			await UIManager.Current.PopPopup(true);
		}

		class LanguageListItemView : FlexLayout
		{
			public LanguageListItemView(string languageLabel, Style imgStyle, Command tappedCommand)
			{
				if (App.CurrentFlowDirection == FlowDirection.RightToLeft)
					Direction = FlexDirection.RowReverse;

				var img = new Image() { Style = imgStyle };
				// Keeps the image out of the accessibility tree, so only the label is read.
				AutomationProperties.SetIsInAccessibleTree(img, false);
				Children.Add(img);
				Children.Add(new Label() { Text = languageLabel });

				GestureRecognizers.Add(new TapGestureRecognizer()
				{
					Command = new Command(() =>
					{
						this.BackgroundColor = Color.FromHex("f0f0f0");
						tappedCommand?.Execute(this);
					})
				});
			}
		}
	}
}
