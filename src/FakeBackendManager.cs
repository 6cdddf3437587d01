/*
 * Implements the coupon manager without a server: no login or custom UI is needed, authorizations
 * start from the free-book list and add the whole subscription list when any subscription book's
 * catalog item is restorable, and redeeming the matching code after a two-second delay returns the
 * subscription list.
 */
namespace ValroVan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Acr.UserDialogs;
    using Newtonsoft.Json;
    using PCLCrypto;
    using Plugin.StoreReview;
    using Xamarin.Forms;

    public class FakeBackendManager : ICouponsManager
    {
        public bool GetRedeemCouponRequiresLogin()
        {
            return false;
        }

        public bool GetRedeemCouponRequiresCustomUI()
        {
            return false;
        }

        readonly List<string> FreeBooks = new List<string> {
        };

        readonly List<string> SubscriptionBooks = new List<string> {
        };

        public async Task<List<ProductAuth>> GetAuthorizations()
        {
            var ret = FreeBooks;

            // Let's always unlock books that match the restorable item IDs
            var restorableIds = CatalogManager.GetRestorableItemsIds();
            // One restorable match unlocks the whole subscription list, so the loop stops at the
            // first; with an empty list it never runs and only free books are returned.
            foreach (var id in SubscriptionBooks)
            {
                var item = CatalogManager.GetItem(null, id);
                if (item != null && restorableIds.Contains(item.Id))
                {
                    ret.AddRange(SubscriptionBooks);
                    break;
                }
            }

            // Each SKU string is wrapped in its own ProductAuth.
            return ret.Select(sku => new ProductAuth(sku)).ToList();
        }

        public async Task<List<string>> RedeemCouponCode(string couponCode)
        {
            await Task.Delay(2000);

            // If code is "KZK1710", return the items

            if (couponCode.Equals("KZK1710", StringComparison.CurrentCultureIgnoreCase))
            {
                return SubscriptionBooks;
            }
            else
            {
                // Any other code gives an empty list rather than null.
                return new List<string>();
            }
        }
    }
}
