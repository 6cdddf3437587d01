/*
 * Shows one statistics entry as a book card, using the entry's Sku to look up a catalog item for
 * the cover, language, title and author. All fields are filled when the binding context changes,
 * and tapping opens the item's detail page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ValroVan.CyleDor {
    public partial class MivomexStatEntryBookView : Xamarin.Forms.ContentView {

		private MivomexStatEntry StatEntry => this.BindingContext as MivomexStatEntry;
        
		/// <summary>
		/// Repeats the catalog lookup on every read and does not cache it.
		/// </summary>
		private CatalogItem Item
		{
			get
			{
				if (StatEntry == null)
					return null;

				return CatalogManager.GetItem(null, StatEntry.Sku);
			}
		}

		public MivomexStatEntryBookView()
		{
			this.InitializeComponent();

            this.GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command(async () => {
                    // Entries whose Sku has no catalog item ignore taps.
                    if(Item == null)
                        return;

                    await UIManager.Current.PresentDetailPage(Item.Sku);
                })
            });
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
            var statEntry = StatEntry;

            if(statEntry == null)
                return;

            if(Item == null)
                return;

            // Stored once here because each read of Item repeats the lookup.
            var item = Item;
            this.CoverImage.Source = new UriImageSource(){ Uri = new Uri(item.CoverImage) };
            // A "meta-lingua" metadata value wins; otherwise this uses the display name of the
            // localization matching the item's default.
            this.LanguageLabel.Text = (item.CustomMetadata.FirstOrDefault(m => m.KeyName == "meta-lingua")?.ToString() ?? CatalogManager.RemoteCatalog.GetAvailableLocalizations().FirstOrDefault(l => l.Code == item.DefaultLocalization).DisplayName)?.ToUpperInvariant();
            this.TitleLabel.Text = item.Title;
            this.AuthorLabel.Text = item.Author;

            // Average is on a tenfold scale, so 73 gives 7.3 and the first colour. An average of
            // 100 or more shows "10".
            double rawGrade = statEntry.Average/10;

            this.GradeLabel.Text = rawGrade >= 10 ? $"10" : $"{rawGrade:0.0}";
            if(rawGrade > 6)
                GradeLabel.BackgroundColor = Color.FromHex("1ade5f");
            else if(rawGrade > 5)
                GradeLabel.BackgroundColor = Color.FromHex("FF7900");
            else if(rawGrade > 0)
                GradeLabel.BackgroundColor = Color.FromHex("FF004A");
            else
            {
                // A grade of zero or below shows N/A.
                this.GradeLabel.Text = "N/A";
                GradeLabel.BackgroundColor = Color.FromHex("717171");
            }

            // The sent share of Total, capped at 100 and zero when Total is zero. For example, 3
            // of 4 gives 75.
            double completePercentage = statEntry.Total > 0 ? Math.Min(((double)statEntry.TotalSent/(double)statEntry.Total)*100, 100) : 0;
            this.CompletedLabel.Text = string.Format(LocalizedStrings.GetValue("mivomex-stats-ex-completed"), completePercentage);
            // The basis is relative, so 75 percent fills 0.75 of the container.
            FlexLayout.SetBasis(CompletedBar, new FlexBasis((float)(completePercentage/100), true));
        }
    }
}
