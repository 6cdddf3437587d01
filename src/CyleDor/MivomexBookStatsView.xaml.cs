/*
 * Shows the statistics for one SKU, with inline error messages. The constructor that takes a SKU
 * applies theme styles, wires the action button to Update and starts in the loading state. Update
 * checks connectivity, login and whether statistics are enabled, and stops with an error message
 * at the first check that fails. Otherwise it fetches the stats, keeps the entries for this SKU
 * and adds a card for each. SetLoading and DisplayError switch the same controls between the
 * loading or content state and the error state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.CyleDor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MivomexBookStatsView : ContentView
	{
		private string _Sku;
		/// <summary>
		/// Raises a change notification only when the value really differs, so setting the same
		/// value again does nothing.
		/// </summary>
		private string Sku
        {
			get
			{
				return _Sku;
			}
            set
			{
				if(String.Equals(_Sku, value))
                {
					return;
                }

				_Sku = value;
				OnPropertyChanged("Sku");
			}
        }

		public MivomexBookStatsView()
		{
			InitializeComponent();
		}

		public MivomexBookStatsView(string sku)
		{
			InitializeComponent();
			Sku = sku;

			this.Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
			ErrorMessageLabel.FontSize = ThemeManager.DefaultTheme.GetFloat("detail.section.field.font.size", true);

			// Tapping the button runs Update again, so it also works as a retry after an error.
			ActionButton.Command = new Command(async () => await Update());
			ActionButton.FontSize = ThemeManager.DefaultTheme.GetFloat("detail.actionbutton.font.size", true);
			ActionButton.WidthRequest = ThemeManager.DefaultTheme.GetInteger("detail.actionbutton.size.w", true);

			if (Device.RuntimePlatform != Device.Android)
			{
				ActionButton.HeightRequest = ThemeManager.DefaultTheme.GetInteger("detail.actionbutton.size.h", true);
			}

			// Only the spinner shows until Update is called, and this constructor does not call
			// it.
			SetLoading(true);
		}

		public async Task Update()
		{
			StatsView.Children.Clear();

			if(!DeviceManager.InternetAvailable)
            {
				DisplayError(LocalizedStrings.GetValue("mivomex-mobile-stats-connecttoview"));
				return;
			}

			if (String.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				DisplayError(LocalizedStrings.GetValue("mivomex-mobile-stats-logintoview"));
				return;
			}

			if (!MivomexStatsManager.StatisticsEnabled)
			{
				DisplayError(LocalizedStrings.GetValue("mivomex-enter-code-studentonly") + "\n" + LocalizedStrings.GetValue("mivomex-enter-code-studentonly-explanation"));
				return;
			}

			SetLoading(true);

			await Task.Delay(1000);

			(List<MivomexStatEntry>, List<MivomexStatEntry>, List<MivomexStatEntry>)? stats;

			try
			{
				// The result holds three lists; only the third is used below.
				stats = await MivomexStatsManager.GetStats(Sku);
			}
			catch (Exception)
			{
				DisplayError("An unexpected error occurred");
				return;
			}

			if(stats == null)
            {
				DisplayError("An unexpected error occurred");
				return;

			}

			// A null third list makes content null, which is handled the same as no matching
			// entries.
			var content = stats.Value.Item3?.Where((e) => e.Sku == Sku).ToList();

			if(content == null || content.Count == 0)
            {
				DisplayError(LocalizedStrings.GetValue("mivomex-mobile-stats-sendtoview"));
				return;
			}

			SetLoading(false);

			foreach (var entry in content)
			{
				MivomexStatEntryView entryView = new MivomexStatEntryView() { BindingContext = entry, Margin = new Thickness(0, 0, 0, 20) };
				// Phones show one card per row at full width; other devices give each card 45% of
				// the width, so two fit on a row.
				FlexLayout.SetBasis(entryView, Device.Idiom == TargetIdiom.Phone ? new FlexBasis(1, isRelative: true) : new FlexBasis(0.45f, isRelative: true));
				StatsView.Children.Add(entryView);
			}

            // With an odd count on a larger device, transparent boxes pad the last row, e.g. 3
            // entries gives 2 - 1 = 1 box.
            if (Device.Idiom != TargetIdiom.Phone && content.Count % 2 > 0)
            {
                for (int i = 1; i <= 2 - (content.Count % 2); i++) //add empty views if needed
                {
					var transparentView = new BoxView { BackgroundColor = Color.Transparent };
					FlexLayout.SetBasis(transparentView, new FlexBasis(0.45f, isRelative: true));
					StatsView.Children.Add(transparentView);
				}
            }
		}

		private void SetLoading(bool value)
        {
			// Once the stats area has a height, the spinner is pushed toward its bottom, e.g.
			// height 300 and indicator height 40 gives a top margin of 260 - 20 = 240.
			if (value && StatsView.Height > 0)
			{
				ActivityIndicator.Margin = new Thickness(20, StatsView.Height - (ActivityIndicator.HeightRequest) - (20), 20, 56);
			}

			ErrorMessageLabel.IsVisible = false;
			ActivityIndicator.IsVisible = value;
			ActivityIndicator.IsRunning = value;
			ActionButton.IsVisible = !value;
			StatsView.IsVisible = !value;
			BackgroundColor = Color.Transparent;
		}

		private void DisplayError(string msg)
        {
			ErrorMessageLabel.IsVisible = true;
			ErrorMessageLabel.Text = msg;
			ActivityIndicator.IsVisible = false;
			ActivityIndicator.IsRunning = false;
			ActionButton.IsVisible = true;
			StatsView.IsVisible = false;
			// The error state gets a translucent grey background, which SetLoading sets back to
			// transparent.
			BackgroundColor = Color.FromHex("#22bfbfbf");
		}
	}
}
