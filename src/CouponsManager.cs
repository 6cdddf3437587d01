using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
	/// <summary>
	/// Static front for an optional coupon backend; with no backend set, every call returns false
	/// or an empty list instead of failing.
	/// </summary>
	public static class CouponsManager
	{
		public static ICouponsManager Backend { get; private set; }

		// Static API

		// PUBLIC

		public static bool Enabled => Backend != null;

		// INTERNAL TRIGGERING

		public static void Init(ICouponsManager manager)
		{
			Backend = manager;
		}

		public static void Dispose()
		{
			Backend = null;
		}

		public static bool IsLoginRequired()
		{
			if (Backend == null)
			{
				return false;
			}
			return Backend.GetRedeemCouponRequiresLogin();
		}

		public static bool IsCustomUIRequired()
		{
			if (Backend == null)
			{
				return false;
			}

			return Backend.GetRedeemCouponRequiresCustomUI();
		}

		public static async Task<List<ProductAuth>> GetAuthorizations()
		{
			if (Backend == null)
			{
				return new List<ProductAuth>();
			}
			return await Backend.GetAuthorizations();
		}

		public static async Task<List<string>> RedeemCouponCode(string couponCode = null)
		{
			if (Backend == null)
			{
				return new List<string>();
			}

			// A null coupon code is passed on to the backend unchanged; what it does with null is
			// up to the backend.
			List<string> redeemed = await Backend.RedeemCouponCode(couponCode);

			// Make sure we force-add redeemed item skus to the "restorables" list
			// so that we don't malform the "unrestorable" list and cause issues
			// when calling CatalogManager.IsItemRestorable() for redeemed items.
			foreach (string sku in redeemed)
			{
				// The authorization must be set before the status message goes out, or the item
				// still reads as unrestorable when the UI refreshes.
				CatalogManager.SetProductAuthorization(new ProductAuth(sku), true);

				// Also ensure item status is changed in UI
				// Notice : This operation must not be done too soon or item will appear unrestorable to update status
				CatalogItem item = CatalogManager.GetItem(null, sku);
				// Redeemed SKUs absent from the local catalog are still authorized, but no UI
				// message or analytics event is sent for them.
				if (item != null)
				{
					Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, item.Id);
					Analytics.Current.TrackEvent("redeem_coupon", new Dictionary<string, string> {
						{ "itemId", item.Id },
						{ "sku", item.Sku },
						{ "format", item.PayloadFormat },
					});
				}
			}
			return redeemed;
		}
	}
}
