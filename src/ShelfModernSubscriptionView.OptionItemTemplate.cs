/*
 * Builds, in code, the view tree for one subscription option card: a rounded PancakeView whose
 * border colour swaps between two visual states driven by the item's IsSelected, holding a grid
 * with name and description labels and a "Best Value" badge. Bindings given owner as source read
 * through the owning view's BindingContext, while the rest bind to the option item itself. A tap
 * on the grid runs the owner's SetSelectedOptionCommand with the item's Sku. root must be assigned
 * before LoadDataTemplate runs, and each call returns a fresh tree.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Xaml;

#nullable disable

namespace ValroVan
{
	public partial class ShelfModernSubscriptionView : ContentView
	{
		private sealed partial class OptionItemTemplate
		{
			/// <summary>
			/// OfType drops a null entry, so if this is unset, owner in LoadDataTemplate is null.
			/// </summary>
			internal ShelfModernSubscriptionView root;
			private object[] parentValues => new object[] { root };

			internal object LoadDataTemplate()
			{
				ShelfModernSubscriptionView owner = parentValues.OfType<ShelfModernSubscriptionView>().FirstOrDefault();
				// Android gets 4 and other platforms 2; all three borders share this thickness, so
				// changing state changes only the colour.
				int borderThickness = Device.RuntimePlatform == Device.Android ? 4 : 2;

				var card = new Xamarin.Forms.PancakeView.PancakeView();

				var defaultBorder = new BorderMarkupExtension();
				defaultBorder.SetValue(BorderMarkupExtension.ColorProperty, Color.Transparent);
				defaultBorder.Thickness = borderThickness;
				// Transparent starting border, replaced by a state setter once IsSelected matches
				// a trigger.
				card.SetValue(Xamarin.Forms.PancakeView.PancakeView.BorderProperty, ((IMarkupExtension<Border>)defaultBorder).ProvideValue(null));
				card.SetValue(VisualElement.BackgroundColorProperty, Color.Transparent);
				// The path begins with BindingContext because the source is the owning view, so it
				// reads that view's model rather than the option item.
				card.SetBinding(Xamarin.Forms.PancakeView.PancakeView.CornerRadiusProperty,
					new Binding("BindingContext.OptionsCornerRadius", BindingMode.OneWay, source: owner));
				card.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(8.0));
				card.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
				card.SetValue(VisualElement.WidthRequestProperty, 350.0);

				var stateGroup = new VisualStateGroup();

				var selectedState = new VisualState { Name = "Selected" };
				var selectedTrigger = new CompareStateTrigger();
				selectedTrigger.SetBinding(CompareStateTrigger.PropertyProperty, new Binding("IsSelected", BindingMode.OneWay));
				// Compared as text against the bound IsSelected, so true matches "True" here and
				// false matches "False" in the second state, leaving one state active for either
				// bool.
				selectedTrigger.SetValue(CompareStateTrigger.ValueProperty, "True");
				selectedState.StateTriggers.Add(selectedTrigger);
				var selectedBorder = new BorderMarkupExtension();
				selectedBorder.SetBinding(BorderMarkupExtension.ColorProperty,
					new Binding("BindingContext.OptionsSelectedBorderColor", BindingMode.OneWay, source: owner));
				selectedBorder.Thickness = borderThickness;
				// The border object is built once here and handed to the setter, which applies it
				// whenever this state becomes active.
				selectedState.Setters.Add(new Setter
				{
					Property = Xamarin.Forms.PancakeView.PancakeView.BorderProperty,
					Value = ((IMarkupExtension<Border>)selectedBorder).ProvideValue(null)
				});
				stateGroup.States.Add(selectedState);

				var notSelectedState = new VisualState { Name = "NotSelected" };
				var notSelectedTrigger = new CompareStateTrigger();
				notSelectedTrigger.SetBinding(CompareStateTrigger.PropertyProperty, new Binding("IsSelected"));
				notSelectedTrigger.SetValue(CompareStateTrigger.ValueProperty, "False");
				notSelectedState.StateTriggers.Add(notSelectedTrigger);
				var notSelectedBorder = new BorderMarkupExtension();
				notSelectedBorder.SetBinding(BorderMarkupExtension.ColorProperty,
					new Binding("BindingContext.OptionsBorderColor", BindingMode.OneWay, source: owner));
				notSelectedBorder.Thickness = borderThickness;
				notSelectedState.Setters.Add(new Setter
				{
					Property = Xamarin.Forms.PancakeView.PancakeView.BorderProperty,
					Value = ((IMarkupExtension<Border>)notSelectedBorder).ProvideValue(null)
				});
				stateGroup.States.Add(notSelectedState);

				// Attaching the group to the card is what lets the triggers switch the card's
				// border.
				VisualStateManager.GetVisualStateGroups(card).Add(stateGroup);

				var grid = new Grid
				{
					HeightRequest = 50.0,
					RowSpacing = 2.0
				};
				// Zero-width first column; every child is placed in column 1, so column 1 takes
				// all of the width.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

				var tap = new TapGestureRecognizer();
				tap.SetBinding(TapGestureRecognizer.CommandProperty,
					new Binding("BindingContext.SetSelectedOptionCommand", BindingMode.OneWay, source: owner));
				// Passing Sku tells the command which option was tapped.
				tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Sku"));
				grid.GestureRecognizers.Add(tap);

				var nameLabel = new Label
				{
					StyleClass = new List<string> { "HeadingFont" },
					VerticalOptions = LayoutOptions.End,
					VerticalTextAlignment = TextAlignment.End
				};
				nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName", BindingMode.OneWay));
				Grid.SetColumn(nameLabel, 1);
				Grid.SetRow(nameLabel, 0);
				grid.Children.Add(nameLabel);

				var descriptionLabel = new Label();
				descriptionLabel.SetBinding(Label.TextProperty, new Binding("DisplayDescription", BindingMode.OneWay));
				Grid.SetColumn(descriptionLabel, 1);
				Grid.SetRow(descriptionLabel, 1);
				grid.Children.Add(descriptionLabel);

				var badgeFrame = new Frame
				{
					IsClippedToBounds = true,
					HasShadow = false,
					CornerRadius = 6f,
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Padding = new Thickness(0.0)
				};
				// Shares row 0, column 1 with the name label; End alignment puts it on the right,
				// and being added later it draws above the label.
				badgeFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSuggested"));
				Grid.SetColumn(badgeFrame, 1);
				Grid.SetRow(badgeFrame, 0);

				var badgeLabel = new Label
				{
					StyleClass = new List<string> { "Badge" },
					Text = "Best Value",
					Padding = new Thickness(8.0, 0.0),
					FontSize = 12.0
				};
				badgeFrame.Content = badgeLabel;
				grid.Children.Add(badgeFrame);

				card.Content = grid;
				// The card is the template's root view, with the grid as its only content.
				return card;
			}
		}
	}
}
