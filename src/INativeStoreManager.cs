/*
 * Declares the platform store operations: connect, check, purchase, price lookup and restoring
 * purchases.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
	public interface INativeStoreManager
	{
        Task<bool> InitStore();
        bool CanMakePayments();
        Task<PurchaseInfo> PurchaseProduct(string sku);
        Task<Dictionary<string, string>> GetProductsLocalizedPrices(List<string> skus);
        Task<string> GetProductLocalizedPrice(string sku);
        Task<List<PurchaseInfo>> RestorePurchases();
	}
}
