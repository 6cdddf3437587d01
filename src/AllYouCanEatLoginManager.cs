/*
 * Grants a logged-in user an authorization for every SKU in the remote catalog, and none
 * otherwise, on top of the classic login flow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValroVan
{
    public class AllYouCanEatLoginManager : ClassicLoginManager
    {
        public AllYouCanEatLoginManager()
        {
        }

        public override Task<List<ProductAuth>> GetAuthorizations()
        {
            if (IsLoggedIn())
            {
                // If the SKU list is null, the result is an empty list rather than null.
                return Task.FromResult(CatalogManager.RemoteCatalog.GetItemsSkus()?
                                                         .Select((sku) => new ProductAuth(sku))
                                                         .ToList() ?? new List<ProductAuth>());
            }

            return Task.FromResult(new List<ProductAuth>());
        }
    }
}
