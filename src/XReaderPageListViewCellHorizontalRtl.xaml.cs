/*
 * A tappable list cell for a page item that turns grey while its bound ListItem is selected. A tap
 * marks the item selected and passes the page to the parent list's ItemSelectedCommand.
 * ItemIsSelected is rebound to the item's IsSelected on each binding context change, and Update
 * repaints the background.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class XReaderPageListViewCellHorizontalRtl : ViewCell
    {
        /// <summary>
        /// Two-way mode sends changes back to the item's IsSelected, and the change callback
        /// repaints the cell.
        /// </summary>
        public static readonly BindableProperty ItemIsSelectedProperty = BindableProperty.Create(
            nameof(ItemIsSelected), typeof(bool), typeof(XReaderPageListViewCellHorizontalRtl), false, BindingMode.TwoWay, null,
            (bindable, oldvalue, newvalue) => (bindable as XReaderPageListViewCellHorizontalRtl)?.Update());

        public bool ItemIsSelected
        {
            get => (bool)GetValue(ItemIsSelectedProperty);

            set
            {
                if (ItemIsSelected == value) return;

                SetValue(ItemIsSelectedProperty, value);

                OnPropertyChanged(nameof(ItemIsSelected));
            }
        }

        public XReaderPageListViewCellHorizontalRtl()
        {
            InitializeComponent();

            RootView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    var item = BindingContext as ListItem<XPUBPage>;
                    var page = item.Content;
                    // If Parent is not an XReaderPageListView, no command runs and the item stays
                    // selected, because the reset below also needs the list.
                    var listView = item.Parent as XReaderPageListView;

                    item.IsSelected = true;

                    listView?.ItemSelectedCommand?.Execute(page);

                    // Lists without SyncSelectedPage clear the selection after 200 ms, so a tap
                    // only flashes the highlight.
                    if (listView != null && !listView.SyncSelectedPage)
                    {
                        await System.Threading.Tasks.Task.Delay(200);

                        item.IsSelected = false;
                    }
                })
            });
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Rebinding points the property at the new item. Update then repaints directly,
            // because the change callback fires only when the value differs.
            SetBinding(ItemIsSelectedProperty, new Binding(nameof(ListItem<object>.IsSelected)));

            Update();
        }


        void Update()
        {
            if (BindingContext is ListItem<XPUBPage> item && item.IsSelected)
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
