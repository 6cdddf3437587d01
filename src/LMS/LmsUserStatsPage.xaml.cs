/*
 * Shows the statistics page and, when the app uses a Forms-drawn toolbar, builds its own bar with
 * a back button and a themed title in place of the navigation bar. Setting the binding context
 * last triggers OnBindingContextChanged, which starts the view model's data load.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.LMS
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LmsUserStatsPage : ContentPage
    {
        LmsUserStatsPageViewModel ViewModel => BindingContext as LmsUserStatsPageViewModel;
        ThemeManager Theme => ThemeManager.DefaultTheme;

        public LmsUserStatsPage (LmsClass aClass = null)
		{
			InitializeComponent ();
            
            // Adds the theme's basic style sheet to the page resources.
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
            
            if (aClass != null) {
                // The class name is appended before the toolbar is built because the title label
                // copies Title once at creation.
                Title += " / " + aClass.Name;
            }
            
            var height = UIManager.Current.FormsToolbarHeight;

            if (UIManager.Current.UseFormsToolbar) {

                NavigationPage.SetHasNavigationBar(this, false);

                // Uses star, auto and star columns so the title sits centred in the middle column
                // whatever the back button's width. The left padding adds the OS overlay inset.
                Grid toolbar = new Grid
                {
                    HeightRequest = height,
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        },
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Auto)
                        },
                        new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        },
                    },
                    ColumnSpacing = 0,
                    Padding = new Thickness(UIManager.Current.OsOverlaysPadding.Left + 10, 0, 10, 0),
                    BackgroundColor = Theme.GetColor("navigationbar.background.color"),
                };

                var backBtn = new Image {
                    Source = "toolbar_back.png",
                    GestureRecognizers = {
                        new TapGestureRecognizer {
                            Command = new Command(async () => {
                                // Pops the page from its own navigation stack.
                                await Navigation.PopAsync();
                            })
                        }
                    },
                    HorizontalOptions = LayoutOptions.Start,
                    BackgroundColor = Color.Transparent,
                };

                toolbar.Children.Add(backBtn, 0, 0);

                var title = new Label
                {
                    Text = Title,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Theme.GetColor("navigationbar.text.color"),
                };

                if(Theme.GetString("navigationbar.font").Length > 0) {
                    title.FontFamily = Theme.GetString("navigationbar.font");
                }

                var fontSize = Theme.GetInteger("navigationbar.font.size");

                // A theme size of 0 is taken as "not set" and falls back to 17.
                if(fontSize == 0) {
                    fontSize = 17;
                }

                title.FontSize = fontSize;

                toolbar.Children.Add(title, 1, 0);

                FormsToolbarContainer.Content = toolbar;
            }

            this.BindingContext = new LmsUserStatsPageViewModel(aClass);
        }

        /// <summary>
        /// Starts Update without awaiting it, so the page can show its loading state while the
        /// stats arrive.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            ViewModel?.Update();
        }
	}
}
