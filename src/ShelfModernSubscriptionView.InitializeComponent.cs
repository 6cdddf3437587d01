/*
 * Builds the subscription screen in code; purchase and manage sections share grid row 3, each
 * shown by its own view-model flag.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShelfModernSubscriptionView : ContentView
    {
        private ShelfModernSubscriptionView This;
        private ContentView topPadding;
        private StackLayout SubscribeButtonArea;
        private Button SubscribeButton;
        private ScrollView MainScrollView;

        /// <summary>
        /// Path-only bindings resolve against the inherited BindingContext, while StaticBinding
        /// fixes text and URLs to constant sources.
        /// </summary>
        private void InitializeComponent()
        {
            Binding StaticBinding(object source, IValueConverter converter = null) =>
                new Binding(".", BindingMode.OneWay, converter, source: source);

            TapGestureRecognizer CreateTap(string commandPath)
            {
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
                return tap;
            }

            TapGestureRecognizer CreateBrowserTap(string url)
            {
                var tap = CreateTap("DisplayBrowserViewCommand");
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, StaticBinding(url));
                return tap;
            }

            Label CreateLinkLabel(string text, TapGestureRecognizer tap)
            {
                var link = new Label { StyleClass = new List<string> { "LinkColor" } };
                link.SetBinding(Label.TextProperty, StaticBinding(text));
                link.GestureRecognizers.Add(tap);
                return link;
            }

            // Resources
            var emptyValueToBoolConverter = new EmptyValueToBoolConverter();
            var collectionHasElementsConverter = new CollectionHasElementsConverter();

            var sectionStyle = new Style(typeof(StackLayout));
            sectionStyle.Setters.Add(new Setter { Property = StackLayout.SpacingProperty, Value = 0d });
            sectionStyle.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(35, 20) });

            var subConditionStyle = new Style(typeof(Label));
            subConditionStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });

            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            labelStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            labelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });

            var separatorStyle = new Style(typeof(BoxView));
            separatorStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 2d });
            separatorStyle.Setters.Add(new Setter { Property = Grid.ColumnSpanProperty, Value = 2 });
            separatorStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#e95451") });

            var buttonStyle = new Style(typeof(Button));
            buttonStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(20, 6) });
            buttonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 15d });

            var resources = new ResourceDictionary();
            resources.Add("EmptyValueToBoolConverter", emptyValueToBoolConverter);
            resources.Add("CollectionHasElementsConverter", collectionHasElementsConverter);
            resources.Add("Section", sectionStyle);
            resources.Add("SubCondition", subConditionStyle);
            resources.Add(labelStyle);
            resources.Add("Separator", separatorStyle);
            resources.Add(buttonStyle);

            This = this;
            StyleClass = new List<string> { "SubscriptionsView", "PrimaryBackgroundColor" };
            VerticalOptions = LayoutOptions.FillAndExpand;
            Resources = resources;

            // Layout grid
            var mainGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            topPadding = new ContentView { HeightRequest = 0 };
            Grid.SetRow(topPadding, 0);
            mainGrid.Children.Add(topPadding);

            // Title bar, shown on tablets only
            var titleBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 11,
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                IsVisible = Device.Idiom == TargetIdiom.Tablet
            };
            Grid.SetRow(titleBar, 1);
            titleBar.Children.Add(new BoxView { HeightRequest = 42, WidthRequest = 42 });

            var titleLabel = new Label
            {
                FontSize = 17,
                StyleClass = new List<string> { "NavBarFont SecondaryTextColor" },
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleBar.Children.Add(titleLabel);

            var closeButton = new ImageButton
            {
                HeightRequest = 42,
                WidthRequest = 42,
                Padding = new Thickness(10),
                Margin = new Thickness(0),
                Source = "xr_X.png",
                BackgroundColor = Color.Transparent
            };
            closeButton.SetBinding(AutomationProperties.NameProperty, StaticBinding(LocalizedStrings.Close));
            closeButton.SetBinding(ImageButton.CommandProperty, "OnClosingRequestCommand");
            titleBar.Children.Add(closeButton);
            mainGrid.Children.Add(titleBar);

            // Hero
            var hero = new Grid { RowSpacing = 0, ColumnSpacing = 0, HeightRequest = 150 };
            Grid.SetRow(hero, 2);
            hero.SetBinding(VisualElement.BackgroundColorProperty, "HeroBackgroundColor", BindingMode.OneWay);

            var heroBackgroundImage = new Image { Aspect = Aspect.AspectFill };
            heroBackgroundImage.SetBinding(Image.SourceProperty, "HeroBackgroundImage", BindingMode.OneWay);
            hero.Children.Add(heroBackgroundImage);

            var heroImage = new Image { Aspect = Aspect.AspectFit };
            heroImage.SetBinding(Image.SourceProperty, "HeroImage", BindingMode.OneWay);
            hero.Children.Add(heroImage);
            mainGrid.Children.Add(hero);

            // Purchase options
            var purchaseArea = new StackLayout
            {
                Spacing = 0,
                StyleClass = new List<string> { "PrimaryBackgroundColor" },
                Style = sectionStyle
            };
            Grid.SetRow(purchaseArea, 3);
            purchaseArea.SetBinding(VisualElement.IsVisibleProperty, "ShowPurchaseOptions");

            var headingLabel = new Label
            {
                StyleClass = new List<string> { "Heading" },
                Margin = new Thickness(0, 10, 0, 15),
                HorizontalTextAlignment = TextAlignment.Center
            };
            headingLabel.SetBinding(Label.TextProperty, StaticBinding(LocalizedStrings.SubscriptionScreenLabelOne));
            purchaseArea.Children.Add(headingLabel);

            var subheadingLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };
            subheadingLabel.SetBinding(Label.TextProperty, StaticBinding(LocalizedStrings.SubscriptionScreenLabelTwo));
            subheadingLabel.SetBinding(VisualElement.IsVisibleProperty, StaticBinding(LocalizedStrings.SubscriptionScreenLabelTwo, emptyValueToBoolConverter));
            purchaseArea.Children.Add(subheadingLabel);

            var checklistLayout = new StackLayout
            {
                Margin = new Thickness(0, 10, 0, 15),
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 4
            };
            checklistLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Checklist", BindingMode.OneWay);
            checklistLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Checklist", BindingMode.OneWay, collectionHasElementsConverter));
            BindableLayout.SetItemTemplate(checklistLayout, new DataTemplate(new ChecklistItemTemplate { root = this }.LoadDataTemplate));
            purchaseArea.Children.Add(checklistLayout);

            var optionsLayout = new StackLayout
            {
                Spacing = 10,
                Margin = new Thickness(0, 10, 0, 0)
            };
            optionsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Options", BindingMode.OneWay);
            BindableLayout.SetItemTemplate(optionsLayout, new DataTemplate(new OptionItemTemplate { root = this }.LoadDataTemplate));
            purchaseArea.Children.Add(optionsLayout);
            mainGrid.Children.Add(purchaseArea);

            // Subscribe button area
            SubscribeButtonArea = new StackLayout
            {
                Spacing = 0,
                StyleClass = new List<string> { "PrimaryBackgroundColor" },
                Style = sectionStyle
            };
            Grid.SetRow(SubscribeButtonArea, 5);
            SubscribeButtonArea.SetBinding(VisualElement.IsVisibleProperty, "ShowPurchaseOptions");

            var legalLabel = new Label
            {
                StyleClass = new List<string> { "LinkColor" },
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 12,
                LineHeight = 1.2,
                VerticalTextAlignment = TextAlignment.End
            };

            var legalText = new FormattedString();

            var restoreSpan = new Span();
            restoreSpan.SetBinding(Span.TextProperty, StaticBinding(LocalizedStrings.RestorePurchases));
            restoreSpan.GestureRecognizers.Add(CreateTap("RestorePurchasesCommand"));
            legalText.Spans.Add(restoreSpan);

            legalText.Spans.Add(new Span { Text = "\n" });

            var termsSpan = new Span();
            termsSpan.SetBinding(Span.TextProperty, StaticBinding(LocalizedStrings.TermsOfService));
            termsSpan.GestureRecognizers.Add(CreateBrowserTap(LocalizedStrings.AppTermsOfServiceUrl));
            legalText.Spans.Add(termsSpan);

            legalText.Spans.Add(new Span { Text = " • " });

            var privacySpan = new Span();
            privacySpan.SetBinding(Span.TextProperty, StaticBinding(LocalizedStrings.PrivacyPolicy));
            privacySpan.GestureRecognizers.Add(CreateBrowserTap(LocalizedStrings.AppPrivacyPolicyUrl));
            legalText.Spans.Add(privacySpan);

            legalLabel.FormattedText = legalText;
            SubscribeButtonArea.Children.Add(legalLabel);

            SubscribeButton = new Button
            {
                WidthRequest = 350,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 20, 0, 0)
            };
            SubscribeButton.SetBinding(Button.TextProperty, StaticBinding(LocalizedStrings.Subscribe));
            SubscribeButton.SetBinding(Button.CommandProperty, "StartSubscriptionCommand");
            SubscribeButtonArea.Children.Add(SubscribeButton);
            mainGrid.Children.Add(SubscribeButtonArea);

            // Manage subscription
            var manageArea = new StackLayout
            {
                Spacing = 12,
                StyleClass = new List<string> { "PrimaryBackgroundColor" },
                Style = sectionStyle
            };
            Grid.SetRow(manageArea, 3);
            manageArea.SetBinding(VisualElement.IsVisibleProperty, "ShowManageOptions");

            var manageTitleLabel = new Label
            {
                StyleClass = new List<string> { "SectionTitle" },
                VerticalTextAlignment = TextAlignment.Start
            };
            manageTitleLabel.SetBinding(Label.TextProperty, StaticBinding(LocalizedStrings.ManageSubscription));
            manageArea.Children.Add(manageTitleLabel);

            string manageExplanation = Device.RuntimePlatform == Device.iOS
                ? LocalizedStrings.ManageYourSubscriptionExplanationIOS
                : Device.RuntimePlatform == Device.Android
                    ? LocalizedStrings.ManageYourSubscriptionExplanationAndroid
                    : null;
            var manageExplanationLabel = new Label { Margin = new Thickness(0, 0, 0, 15) };
            manageExplanationLabel.SetBinding(Label.TextProperty, StaticBinding(manageExplanation));
            manageArea.Children.Add(manageExplanationLabel);

            var manageButton = new Button();
            manageButton.SetBinding(Button.TextProperty, StaticBinding(LocalizedStrings.ManageSubscription));
            manageButton.SetBinding(Button.CommandProperty, "ManageSubscriptionCommand");
            manageArea.Children.Add(manageButton);

            manageArea.Children.Add(new BoxView { BackgroundColor = Color.Transparent, HeightRequest = 20 });

            var conditionsLabel = new Label
            {
                StyleClass = new List<string> { "SectionTitle" },
                Style = subConditionStyle,
                VerticalTextAlignment = TextAlignment.Start
            };
            conditionsLabel.SetBinding(Label.TextProperty, "SubscriptionConditions", BindingMode.OneWay);
            conditionsLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("SubscriptionConditions", BindingMode.OneWay, new EmptyValueToBoolConverter()));
            manageArea.Children.Add(conditionsLabel);

            foreach (var conditionPath in new[]
            {
                "SubscriptionConditionsPar1",
                "SubscriptionConditionsPar2",
                "SubscriptionConditionsPar3",
                "SubscriptionConditionsPar4",
                "SubscriptionConditionsPar5"
            })
            {
                var conditionLabel = new Label { Style = subConditionStyle };
                conditionLabel.SetBinding(Label.TextProperty, conditionPath, BindingMode.OneWay);
                conditionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(conditionPath, BindingMode.OneWay, new EmptyValueToBoolConverter()));
                manageArea.Children.Add(conditionLabel);
            }

            manageArea.Children.Add(new BoxView { BackgroundColor = Color.Transparent, HeightRequest = 25 });

            manageArea.Children.Add(CreateLinkLabel(LocalizedStrings.TermsOfService, CreateBrowserTap(LocalizedStrings.AppTermsOfServiceUrl)));
            manageArea.Children.Add(CreateLinkLabel(LocalizedStrings.PrivacyPolicy, CreateBrowserTap(LocalizedStrings.AppPrivacyPolicyUrl)));
            manageArea.Children.Add(CreateLinkLabel(LocalizedStrings.RestorePurchases, CreateTap("RestorePurchasesCommand")));
            manageArea.Children.Add(CreateLinkLabel(LocalizedStrings.ManageSubscription, CreateTap("ManageSubscriptionCommand")));
            mainGrid.Children.Add(manageArea);

            MainScrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = mainGrid
            };
            Content = MainScrollView;
        }
    }
}
