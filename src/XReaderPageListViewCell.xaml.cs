/*
 * Draws one page row: a tap sets the wrapper's IsSelected, runs the parent list's
 * ItemSelectedCommand with the page, and, unless the list syncs selection, clears the highlight
 * after 200 ms. ItemIsSelected is bound to the wrapper's IsSelected, so any change to that flag
 * repaints the background. The deletable variant adds a destructive context action that hands the
 * page to the list's DeleteCommand.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
 
namespace ValroVan
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class XReaderPageListViewCell : ViewCell
	{
		public XReaderPageListViewCell()
		{
			InitializeComponent ();

			RootView.GestureRecognizers.Add (new TapGestureRecognizer {

				Command = new Command (async () => {

					var item = BindingContext as ListItem<XPUBPage>;
					var page = item.Content;
					var parent = item.Parent as XReaderPageListView;

					item.IsSelected = true;
					parent?.ItemSelectedCommand?.Execute(page);

					// With syncing on, or with no parent list, the highlight is left in place.
					if(parent != null && !parent.SyncSelectedPage) {
						await Task.Delay (200);

						item.IsSelected = false;
					}
				})
			});
		}

        public static readonly BindableProperty ItemIsSelectedProperty =
            BindableProperty.Create(
                propertyName: "ItemIsSelected",
                returnType: typeof(bool),
                declaringType: typeof(XReaderPageListViewCell),
                defaultValue: false,
                defaultBindingMode: BindingMode.OneWay,
                validateValue: null,
                propertyChanged: (BindableObject bindable, object oldvalue, object newvalue) => {
                    var view = bindable as XReaderPageListViewCell;
                    if(view != null)
                        view.Update();
                },
                propertyChanging: null,
                coerceValue: null,
                defaultValueCreator: null);

		public bool ItemIsSelected {
            get { return (bool)GetValue (ItemIsSelectedProperty); }
            set {
                if (ItemIsSelected == value)
                    return;
                
                this.SetValue (ItemIsSelectedProperty, value);
                OnPropertyChanged ("ItemIsSelected");
            }
		}

		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

            // Update also runs directly, because a bound value equal to the current one raises no
            // change and would otherwise leave a stale background.
            this.SetBinding(ItemIsSelectedProperty, "IsSelected");

            Update();
		}

        private void Update()
        {
            // The wrapper's own flag is read, so a cell without a wrapper paints transparent.
            var item = BindingContext as ListItem<XPUBPage>;

            if(item != null && item.IsSelected)
                RootView.BackgroundColor = Color.LightGray;
            else
                RootView.BackgroundColor = Color.Transparent;
        }
	}

	public class XReaderPageListViewCellDeletable : XReaderPageListViewCell
	{
		public XReaderPageListViewCellDeletable ()
		{
			ContextActions.Add (new MenuItem {
				Text = LocalizedStrings.Delete,
				IsDestructive = true,
				Command = new Command (() => {
					// If there is no wrapper, no parent list or no command, nothing runs.
					var item = BindingContext as ListItem<XPUBPage>;
					(item?.Parent as XReaderPageListView)?.DeleteCommand?.Execute(item.Content);
				})
			});
		}
	}
}
