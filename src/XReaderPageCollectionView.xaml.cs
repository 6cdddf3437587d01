/*
 * Collection view that loads its XAML layout; its binding-context override only calls the base.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
	public partial class XReaderPageCollectionView : CollectionView
	{
		public XReaderPageCollectionView()
		{
			InitializeComponent();
		}

		protected override void OnBindingContextChanged() {
			base.OnBindingContextChanged();
		}
	}
}
