/*
 * A navigation page whose bar styling depends on the app idiom. Translucent and TransparentBar
 * raise a change notification only when their value really changes. DisplayAsSheet and
 * HideBarSeparator are write-only and apply iOS platform settings at once. The constructor sets
 * the flow direction and the idiom-specific styling.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace ValroVan
{
	public class ShelfNavigationPage : Xamarin.Forms.NavigationPage
	{
		/// <summary>
		/// True in every idiom except PubReader.
		/// </summary>
		private bool translucent = App.CurrentIdiom != App.Idiom.PubReader;
		public bool Translucent {
			get {
				return translucent;
			}
			set {
				if (translucent == value) {
					return;
				}

				translucent = value;
				OnPropertyChanged (nameof (Translucent));
			}
		}

		public bool DisplayAsSheet {
			set {
				// Setting false does nothing, so it cannot undo an earlier sheet style.
				if (value) {
					On<iOS> ().SetModalPresentationStyle (UIModalPresentationStyle.PageSheet);
				}
			}
		}

		private bool transparentBar = false;
		public bool TransparentBar {
			get {
				return transparentBar;
			}
			set {
				if (transparentBar == value) {
					return;
				}

				transparentBar = value;
				OnPropertyChanged (nameof (TransparentBar));
			}
		}

		public bool HideBarSeparator {
			set {
				// Applied through the iOS platform configuration, so it takes effect only on iOS.
				On<iOS> ().SetHideNavigationBarSeparator (value);
			}
		}

		public ShelfNavigationPage (Xamarin.Forms.Page rootPage) : base (rootPage)
		{
			this.FlowDirection = App.CurrentFlowDirection;

			// Idioms other than Shelf and PubReader keep the default bar styling.
			switch (App.CurrentIdiom) {
			case App.Idiom.Shelf:
				HideBarSeparator = true;
				break;
			case App.Idiom.PubReader:
				BarBackgroundColor = Color.White;
				HideBarSeparator = true;
				// PubReader pages show as a page sheet when presented modally on iOS.
				DisplayAsSheet = true;
				break;
			}
		}
	}
}
