/*
 * Builds a settings panel in code with a close button and radio groups bound to ReaderFontSize and
 * ReaderTheme.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Rectangle = Xamarin.Forms.Shapes.Rectangle;

namespace ValroVan
{
	public partial class EpubJsSettingsView : ContentView
	{
		ImageButton CloseBtn;
		StackLayout ReaderFontSizeStack;
		StackLayout ReaderThemeStack;

		private void InitializeComponent()
		{
			var resources = new ResourceDictionary();
			resources.Add("StringCaseConverter", new StringCaseConverter());
			resources.Add("EmptyValueToBoolConverter", new EmptyValueToBoolConverter());
			resources.Add("InverseLeftRightThicknessConverter", new InverseLeftRightThicknessConverter());

			resources.Add("RadioButtonTemplate", CreateCheckableFrameTemplate());

			var radioButtonStyle = new Style(typeof(RadioButton));
			radioButtonStyle.Setters.Add(new Setter { Property = TemplatedView.ControlTemplateProperty, Value = resources["RadioButtonTemplate"] });
			resources.Add(radioButtonStyle);

			var rectangleStyle = new Style(typeof(Rectangle));
			rectangleStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 40d });
			rectangleStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
			rectangleStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			rectangleStyle.Setters.Add(new Setter { Property = Rectangle.RadiusXProperty, Value = 4d });
			rectangleStyle.Setters.Add(new Setter { Property = Rectangle.RadiusYProperty, Value = 4d });
			resources.Add(rectangleStyle);

			var fontSizeSettingLabel = new Style(typeof(Label));
			fontSizeSettingLabel.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
			fontSizeSettingLabel.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			resources.Add("FontSizeSettingLabel", fontSizeSettingLabel);

			var fontSizeSettingContainer = new Style(typeof(ContentView));
			fontSizeSettingContainer.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 50d });
			resources.Add("FontSizeSettingContainer", fontSizeSettingContainer);

			var labelStyle = new Style(typeof(Label));
			labelStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			labelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
			resources.Add(labelStyle);

			var headerLabel = new Style(typeof(Label));
			headerLabel.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			headerLabel.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
			headerLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#444444") });
			headerLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
			headerLabel.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(22, 30, 22, 6) });
			resources.Add("HeaderLabel", headerLabel);

			var bigButton = new Style(typeof(Button));
			bigButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#0A52A2") });
			bigButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
			bigButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 17d });
			bigButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 7 });
			bigButton.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 0d });
			bigButton.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 50d });
			resources.Add("BigButton", bigButton);

			var separator = new Style(typeof(BoxView));
			separator.Setters.Add(new Setter { Property = BoxView.ColorProperty, Value = Color.FromHex("#DCDCDC") });
			separator.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 1d });
			resources.Add("Separator", separator);

			var settingsGroup = new Style(typeof(Frame));
			settingsGroup.Setters.Add(new Setter { Property = Frame.HasShadowProperty, Value = false });
			settingsGroup.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#FFFFFF") });
			settingsGroup.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(20, 15) });
			settingsGroup.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(20, 0) });
			settingsGroup.Setters.Add(new Setter { Property = Xamarin.Forms.Layout.IsClippedToBoundsProperty, Value = true });
			resources.Add("SettingsGroup", settingsGroup);

			var settingsGroupStack = new Style(typeof(StackLayout));
			settingsGroupStack.Setters.Add(new Setter { Property = StackLayout.SpacingProperty, Value = 16d });
			resources.Add("SettingsGroupStack", settingsGroupStack);

			HorizontalOptions = LayoutOptions.FillAndExpand;
			VerticalOptions = LayoutOptions.FillAndExpand;
			Resources = resources;

			CloseBtn = new ImageButton
			{
				Source = "xr_X.png",
				WidthRequest = 50,
				Padding = new Thickness(14),
				BackgroundColor = Color.Transparent
			};
			FlexLayout.SetOrder(CloseBtn, -1);
			CloseBtn.Clicked += Handle_CloseBtn_Clicked;
			CloseBtn.SetBinding(AutomationProperties.NameProperty, new Binding(".", BindingMode.OneWay, source: LocalizedStrings.Close));

			var titleLabel = new Label
			{
				StyleClass = new List<string> { "NavBarFont" },
				HorizontalTextAlignment = TextAlignment.Center,
				Margin = new Thickness(10, 0)
			};
			titleLabel.SetBinding(Label.TextProperty, new Binding(".", BindingMode.OneWay, source: LocalizedStrings.Settings));
			FlexLayout.SetGrow(titleLabel, 1f);

			var navBarSpacer = new ContentView { WidthRequest = 50 };
			FlexLayout.SetOrder(navBarSpacer, 1);

			var navBar = new FlexLayout
			{
				BackgroundColor = Color.FromHex("#F5F5F5"),
				HeightRequest = 50,
				VerticalOptions = LayoutOptions.Start
			};
			navBar.Children.Add(CloseBtn);
			navBar.Children.Add(titleLabel);
			navBar.Children.Add(navBarSpacer);

			var navBarSeparator = new BoxView { Style = (Style)resources["Separator"] };

			View CreateFontSizeOption(string value, double fontSize)
			{
				var label = new Label
				{
					Text = "A",
					FontSize = fontSize,
					Style = (Style)resources["FontSizeSettingLabel"]
				};
				var container = new ContentView
				{
					Style = (Style)resources["FontSizeSettingContainer"],
					Content = label
				};
				return new RadioButton { Value = value, Content = container };
			}

			View CreateThemeOption(string value, Brush fill)
			{
				return new RadioButton { Value = value, Content = new Rectangle { Fill = fill } };
			}

			var fontSizeHeader = new Label { Style = (Style)resources["HeaderLabel"] };
			fontSizeHeader.SetBinding(VisualElement.IsVisibleProperty, "Document.Current.UIEnableReadaloud");
			fontSizeHeader.SetBinding(Label.TextProperty, new Binding(".", BindingMode.OneWay, (IValueConverter)resources["StringCaseConverter"], "u", source: LocalizedStrings.FontSize));

			ReaderFontSizeStack = new StackLayout { Orientation = StackOrientation.Horizontal };
			RadioButtonGroup.SetGroupName(ReaderFontSizeStack, "readerFontSizeGroup");
			ReaderFontSizeStack.SetBinding(RadioButtonGroup.SelectedValueProperty, "ReaderFontSize");
			ReaderFontSizeStack.Children.Add(CreateFontSizeOption("100%", 12));
			ReaderFontSizeStack.Children.Add(CreateFontSizeOption("125%", 17));
			ReaderFontSizeStack.Children.Add(CreateFontSizeOption("150%", 22));
			ReaderFontSizeStack.Children.Add(CreateFontSizeOption("175%", 27));
			ReaderFontSizeStack.Children.Add(CreateFontSizeOption("200%", 32));

			var fontSizeGroup = new Frame
			{
				Style = (Style)resources["SettingsGroup"],
				Content = new StackLayout
				{
					Style = (Style)resources["SettingsGroupStack"],
					Children = { ReaderFontSizeStack }
				}
			};
			fontSizeGroup.SetBinding(VisualElement.IsVisibleProperty, "Document.Current.UIEnableReadaloud");

			var themeHeader = new Label { Style = (Style)resources["HeaderLabel"] };
			themeHeader.SetBinding(VisualElement.IsVisibleProperty, "Document.Current.UIEnableReadaloud");
			themeHeader.SetBinding(Label.TextProperty, new Binding(".", BindingMode.OneWay, (IValueConverter)resources["StringCaseConverter"], "u", source: LocalizedStrings.Theme));

			ReaderThemeStack = new StackLayout { Orientation = StackOrientation.Horizontal };
			RadioButtonGroup.SetGroupName(ReaderThemeStack, "readerThemeGroup");
			ReaderThemeStack.SetBinding(RadioButtonGroup.SelectedValueProperty, "ReaderTheme");
			ReaderThemeStack.Children.Add(CreateThemeOption("light", new SolidColorBrush(Color.White)));
			ReaderThemeStack.Children.Add(CreateThemeOption("pale", new SolidColorBrush(Color.FromHex("#F6F1E3"))));
			ReaderThemeStack.Children.Add(CreateThemeOption("dark", new SolidColorBrush(Color.FromHex("#48474A"))));
			ReaderThemeStack.Children.Add(CreateThemeOption("darker", new SolidColorBrush(Color.Black)));

			var themeGroup = new Frame
			{
				Style = (Style)resources["SettingsGroup"],
				Content = new StackLayout
				{
					Style = (Style)resources["SettingsGroupStack"],
					Children = { ReaderThemeStack }
				}
			};
			themeGroup.SetBinding(VisualElement.IsVisibleProperty, "Document.Current.UIEnableSoundtrack");

			var settingsStack = new StackLayout
			{
				Spacing = 0,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			settingsStack.Children.Add(fontSizeHeader);
			settingsStack.Children.Add(fontSizeGroup);
			settingsStack.Children.Add(themeHeader);
			settingsStack.Children.Add(themeGroup);
			settingsStack.Children.Add(new ContentView { HeightRequest = 20 });

			var scrollView = new ScrollView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = settingsStack
			};

			var mainStack = new StackLayout { Spacing = 0 };
			mainStack.Children.Add(navBar);
			mainStack.Children.Add(navBarSeparator);
			mainStack.Children.Add(scrollView);

			Content = new Frame
			{
				CornerRadius = 10f,
				HasShadow = false,
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				BackgroundColor = Color.FromHex("#E2E6EB"),
				IsClippedToBounds = true,
				Content = mainStack
			};
		}
	}
}
