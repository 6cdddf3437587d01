/*
 * Builds a statistics page from a tuple of three entry lists. The first list becomes one book view
 * per entry. The second is grouped by language and then by level label, with each level laid out
 * in a wrapping flex row. The constructor must run InitializeComponent first, so the named XAML
 * elements exist, and set Stats before Update reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.CyleDor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MivomexUserStatsPage : ContentPage
    {
        (List<MivomexStatEntry> Item1, List<MivomexStatEntry> Item2, List<MivomexStatEntry> Item3) _Stats;
        (List<MivomexStatEntry> Item1, List<MivomexStatEntry> Item2, List<MivomexStatEntry> Item3) Stats
        {
            get => _Stats;
            set
            {
                // Tuple equality compares each List by reference, so assigning the same three list
                // instances raises no change notification.
                if (_Stats.Equals(value)) return;
                _Stats = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only loads the XAML; no stats are set and Update is not called, so no entry views are
        /// built.
        /// </summary>
        public MivomexUserStatsPage()
        {
            InitializeComponent();
        }

        public MivomexUserStatsPage((List<MivomexStatEntry> Item1, List<MivomexStatEntry> Item2, List<MivomexStatEntry> Item3) stats)
        {
            InitializeComponent();
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

            Stats = stats;

            Title = LocalizedStrings.GetValue("mivomex-stats");
            StatsByBookLabel.Text = LocalizedStrings.GetValue("mivomex-stats-general");
            StatsByCompetenceLabel.Text = LocalizedStrings.GetValue("mivomex-stats-by-competence");

            ToolbarItems.Add(new ToolbarItem
            {
                Text = LocalizedStrings.Close,
                Command = new Command(async () =>
                {
                    // Closes the page by popping the modal stack.
                    await Navigation.PopModalAsync();
                })
            });


            // Update only appends children and never clears them, so calling it again would
            // duplicate every view.
            Update();
        }

        void Update()
        {
            var statsByBook = Stats.Item1;
            foreach(var stat in statsByBook)
            {
                var view = new MivomexStatEntryBookView { BindingContext = stat };
                StatsByBookView.Children.Add(view);
            }
            var statsByCompetence = Stats.Item2;
            // GroupBy keeps languages in the order their first entry appears in the list.
            foreach (var languageGroup in statsByCompetence.GroupBy(i => i.LanguageId))
            {
                if (languageGroup.Any())
                {
                    // The header text comes from the group's first entry, so all entries sharing a
                    // LanguageId are expected to carry the same LanguageLabel.
                    var languageHeader = new Label { Text = languageGroup.First().LanguageLabel, Margin = new Thickness(0, 0, 0, 10), FontFamily = ThemeManager.DefaultTheme.GetString("navigationbar.font", true), FontSize = 18, TextColor = Color.Gray };
                    StatsByCompetenceStack.Children.Add(languageHeader);

                    // The whole competence list is filtered again to this language, then split by
                    // level label, and each level gets its own flex layout under the header.
                    foreach (var group in statsByCompetence
                        .Where(i => i.LanguageId == languageGroup.Key)
                        .GroupBy(i => i.LevelLabel))
                    {
                        if (group.Any())
                        {
                            var flexLayout = new FlexLayout()
                            {
                                Wrap = FlexWrap.Wrap,
                                JustifyContent = FlexJustify.SpaceBetween,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.Start,
                            };
                            StatsByCompetenceStack.Children.Add(flexLayout);
                            var statsByLevel = group.ToList();
                            foreach (var stat in statsByLevel)
                            {
                                var view = new MivomexStatEntryView
                                {
                                    BindingContext = stat,
                                    Margin = new Thickness(0,0,0,20)
                                };
                                // On phones each view takes the full width, giving one per row;
                                // elsewhere each takes 30%, so three fit per row, spaced by
                                // SpaceBetween.
                                FlexLayout.SetBasis(view, Device.Idiom == TargetIdiom.Phone ? new FlexBasis(1.0f, true) : new FlexBasis(0.3f, true));
                                flexLayout.Children.Add(view);
                            }
                            // Transparent fillers complete the last row so its items line up with
                            // the columns above; for 5 entries, 5 % 3 = 2, so one filler is added.
                            if (Device.Idiom != TargetIdiom.Phone && (statsByLevel.Count % 3) > 0)
                            {
                                for (int i = 1; i <= (3 - (statsByLevel.Count % 3)); i++)
                                {
                                    var view = new BoxView { BackgroundColor = Color.Transparent };
                                    FlexLayout.SetBasis(view, new FlexBasis(0.3f, true));
                                    flexLayout.Children.Add(view);
                                }
                            }
                        }

                    }
                }
            }
        }
    }
}
