/*
 * Closes the page that holds a given view. It walks up the Parent chain to the nearest Page, then
 * pops it from the first place where it is on top. It checks the popup stack, the navigation
 * stack, the modal stack, and the current page of a modal NavigationPage in that order. If none
 * match, nothing happens.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ValroVan
{
	public static class UIManagerExtensions
	{
		public static async Task PopParentPageAsync (this View view)
		{
			Element ancestorElement = view;
			// Returns without action when the view has no Page ancestor.
			while (!(ancestorElement is Page)) {
				ancestorElement = ancestorElement.Parent;
				if (ancestorElement == null) {
					return;
				}
			}

			Page ancestorPage = ancestorElement as Page;
			if (ancestorPage == null) {
				return;
			}

			if (ancestorPage is Rg.Plugins.Popup.Pages.PopupPage) {
				// Pops the top popup from the popup service.
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync (true);
			}
			else if (ancestorPage != null) {
				if (UIManager.Current.Navigation.NavigationStack.LastOrDefault () == ancestorPage) {
					await UIManager.Current.Navigation.PopAsync ();
				}
				else if (UIManager.Current.Navigation.ModalStack.LastOrDefault () == ancestorPage) {
					await UIManager.Current.Navigation.PopModalAsync ();
				}
				else if ((UIManager.Current.Navigation.ModalStack.LastOrDefault () as NavigationPage)?.CurrentPage == ancestorPage) {
					await UIManager.Current.Navigation.PopModalAsync ();
				}
			}
		}
	}
}
