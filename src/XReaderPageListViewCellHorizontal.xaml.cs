/*
 * A list cell for a page item that highlights itself while the bound item's IsSelected is true. On
 * a tap it marks the item selected and runs the parent list's selection command with the page.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class XReaderPageListViewCellHorizontal : ViewCell
	{
		public static readonly BindableProperty ItemIsSelectedProperty = BindableProperty.Create("ItemIsSelected", typeof(bool), typeof(XReaderPageListViewCellHorizontal), false, BindingMode.TwoWay, null, (bindable, oldvalue, newvalue) =>
		{
			(bindable as XReaderPageListViewCellHorizontal)?.Update();
		});
		public bool ItemIsSelected
		{
			get
			{
				return (bool)GetValue(ItemIsSelectedProperty);
			}
			set
			{
				// Returning early on an equal value avoids a redundant set and a second change
				// notification.
				if (ItemIsSelected == value)
					return;
				SetValue(ItemIsSelectedProperty, value);
				OnPropertyChanged("ItemIsSelected");
			}
		}

		public XReaderPageListViewCellHorizontal()
		{
			InitializeComponent();
			RootView.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command(async () =>
				{ // eccessivamente incomprensibile questa soluzione per farlo funzionare anche sul singolo pezzo
					var holder = BindingContext as ValroVan.ListItem<XPUBPage>;
					var page = holder.Content;
					ValroVan.XReaderPageListView list = holder.Parent as XReaderPageListView;

					holder.IsSelected = true;
					list?.ItemSelectedCommand?.Execute(page);
					// When the list does not keep the selected page synced, the highlight is
					// cleared after 200 ms, so a tap shows only a brief flash.
					if (list != null && !list.SyncSelectedPage)
					{
						await Task.Delay(200);
						holder.IsSelected = false;
					}
				})
			});
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// The binding is reapplied for each new context so the selection flag follows the
			// current item, and Update recolors the cell at once.
			this.SetBinding(ItemIsSelectedProperty, "IsSelected");
			Update();
		}

		void Update()
		{
			var item = BindingContext as ValroVan.ListItem<XPUBPage>;
			if (item != null && item.IsSelected)
			{
				RootView.BackgroundColor = Color.FromHex("80808080");
			}
			else
			{
				RootView.BackgroundColor = Color.Transparent;
			}
		}
	}
}
