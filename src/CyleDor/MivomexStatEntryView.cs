/*
 * Fills a stat row from a bound MivomexStatEntry each time the binding context changes. It picks
 * the competence label's font by whether the entry has a level label, turns the average into a
 * grade with a colour band, and shows the share of exercises sent as text and as a bar width.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.CyleDor {
    public partial class MivomexStatEntryView : ContentView {
            public MivomexStatEntryView ()
		{
			this.InitializeComponent ();
			var isDesignMode = App.IsDesignMode;
		}
            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                var mivomexStatEntry = BindingContext as MivomexStatEntry;
                // A null context, or one of another type, leaves the labels as they were.
                if (mivomexStatEntry == null) return;
                // With no level label the competence label uses the theme's field font and the
                // level row is hidden; otherwise it uses the navigation-bar font at size 16.
                if (string.IsNullOrEmpty(mivomexStatEntry.LevelLabel)) {
                    CompetenceLabel.FontFamily = ThemeManager.DefaultTheme.GetString ("detail.section.field.font.family", true);
                    CompetenceLabel.FontSize = ThemeManager.DefaultTheme.GetFloat ("detail.section.field.font.size", true);
                    LevelLabel.IsVisible = false;
                } else {
                    CompetenceLabel.FontFamily = ThemeManager.DefaultTheme.GetString ("navigationbar.font", true);
                    CompetenceLabel.FontSize = 16;
                    LevelLabel.IsVisible = true;
                }
                CompetenceLabel.Text = mivomexStatEntry.CompetenceLabel;
                LevelLabel.Text = mivomexStatEntry.LevelLabel;
                // Average is divided by ten, so 73 shows as 7.3, and anything at or above 100
                // shows "10" with no decimal.
                var average = mivomexStatEntry.Average / 10.0;
                GradeLabel.Text = average >= 10.0 ? "10" : $"{average:0.0}";
                // The bands are exclusive at their lower bounds, so exactly 5.0 takes the third
                // colour. An average of zero or below replaces the grade text with N/A.
                if (average > 6.0) {
                    GradeLabel.BackgroundColor = Color.FromHex ("1ade5f");
                } else if (average > 5.0) {
                    GradeLabel.BackgroundColor = Color.FromHex ("FF7900");
                } else if (average > 0) {
                    GradeLabel.BackgroundColor = Color.FromHex ("FF004A");
                } else {
                    GradeLabel.Text = "N/A";
                    GradeLabel.BackgroundColor = Color.FromHex ("717171");
                }
                // Share of the exercise set sent, as a percentage; 7 of 20 gives 35. A zero Total
                // or negative Total shows 0 rather than NaN or infinity.
                var sentPercentage = mivomexStatEntry.Total > 0 ? (mivomexStatEntry.TotalSent / (double)mivomexStatEntry.Total) * 100.0 : 0.0;
                // The localized text is used as a format string, with the percentage as its only
                // argument.
                CompletedLabel.Text = string.Format (LocalizedStrings.GetValue("mivomex-stats-ex-completed"), sentPercentage);
                // Basis is relative, so the bar fills that fraction of its track, kept within 0–1; 35% gives 0.35.
                FlexLayout.SetBasis (CompletedBar, new FlexBasis ((float)System.Math.Min (1.0, System.Math.Max (0.0, sentPercentage / 100.0)), true));
            }
    }
}
