/*
 * Builds the row view for a checklist entry: a horizontal stack holding a 24-wide image and a
 * label of at most two lines. The template's loader calls the static builder on each load, so each
 * row gets new controls.
 */
using Xamarin.Forms;

namespace ValroVan
{
	public partial class ShelfModernSubscriptionView : ContentView
	{
		private sealed class ChecklistItemTemplate
		{
			internal ShelfModernSubscriptionView root;

			internal object LoadDataTemplate()
			{
				return CreateChecklistItemView();
			}
		}

		private static View CreateChecklistItemView()
		{
			var itemLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 10
			};

			var checkImage = new Image
			{
				WidthRequest = 24,
				VerticalOptions = LayoutOptions.Center
			};
			// The image source comes from the nearest ancestor whose binding context is a
			// ShelfSubscriptionViewModel, not from the row's own item.
			checkImage.SetBinding(Image.SourceProperty, new Binding("ChecklistImage", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ShelfSubscriptionViewModel))));
			itemLayout.Children.Add(checkImage);

			var itemLabel = new Label
			{
				MaxLines = 2,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center
			};
			// The path "." binds to the row's item itself, so the label shows that item's text
			// form.
			itemLabel.SetBinding(Label.TextProperty, new Binding("."));
			itemLayout.Children.Add(itemLabel);

			return itemLayout;
		}
	}
}
