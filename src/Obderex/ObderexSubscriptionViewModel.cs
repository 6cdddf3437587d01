/*
 * Holds a logo image, loaded at construction from a theme-named local picture, and notifies
 * bindings only when it changes.
 */
using Xamarin.Forms;

namespace ValroVan.Obderex
{
	public class ObderexSubscriptionViewModel : ShelfSubscriptionViewModel
	{
		private ImageSource _logo;

		public ImageSource Logo
		{
			get { return _logo; }
			set
			{
				var old = _logo;
				// Equal values return early, raising no change notification.
				if (Equals(old, value))
					return;

				_logo = value;
				OnPropertyChanged(nameof(Logo));
			}
		}

		public ObderexSubscriptionViewModel(ShelfPage parentPage) : base(parentPage)
		{
			Logo = FileManager.ReadLocalImage(Theme.GetPicture("obderex.logo.picture"));
		}
	}
}
