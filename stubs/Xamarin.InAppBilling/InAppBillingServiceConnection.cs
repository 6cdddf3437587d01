// Stand-in for Xamarin.InAppBilling (Google Play billing service): it connects, sells nothing and nothing is owned, unless a test fills Products and Purchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

// Some events are never raised: the stand-in store has no errors and sells nothing.
#pragma warning disable CS0067

namespace Xamarin.InAppBilling
{
    public class Product
    {
        public string ProductId { get; set; }
        public string Price { get; set; }
    }

    public class Purchase
    {
        public string ProductId { get; set; }
        public long PurchaseTime { get; set; }
    }

    public enum InAppBillingErrorType
    {
    }

    public class InAppBillingServiceConnection
    {
        public InAppBillingServiceConnection(Activity activity, string publicKey)
        {
        }

        public InAppBillingHandler BillingHandler { get; } = new InAppBillingHandler();

        public event Action OnConnected;

        public event Action<InAppBillingErrorType, string> OnInAppBillingError;

        public void Connect()
        {
            OnConnected?.Invoke();
        }
    }

    public class InAppBillingHandler
    {
        // Google Play billing response codes.
        const int UserCanceled = 1;
        const int ItemAlreadyOwned = 7;

        /// <summary>Stand-in only, set by tests, never by the app: the products on sale by item type ("inapp", "subs"); none by default.</summary>
        public static List<(string ItemType, Product Product)> Products { get; } = new List<(string, Product)>();

        /// <summary>Stand-in only, set by tests, never by the app: the purchases the user owns by item type; none by default.</summary>
        public static List<(string ItemType, Purchase Purchase)> Purchases { get; } = new List<(string, Purchase)>();

        public event Action<int, string> BuyProductError;
        public event Action OnUserCanceled;
        public event Action<int, Purchase, string, string> OnProductPurchased;
        public event Action<int, string> OnProductPurchasedError;
        public event Action<Purchase, string, string> OnPurchaseFailedValidation;
        public event Action<string> InAppBillingProcesingError;
        public event Action<int, string> OnPurchaseConsumedError;
        public event Action<int, Bundle> OnGetProductsError;
        public event Action<Bundle> OnInvalidOwnedItemsBundleReturned;
        public event Action<int, Bundle> QueryInventoryError;

        public Task<IList<Product>> QueryInventoryAsync(List<string> skuList, string itemType) =>
            Task.FromResult<IList<Product>>(Products.Where(p => p.ItemType == itemType && skuList.Contains(p.Product.ProductId)).Select(p => p.Product).ToList());

        /// <summary>Nothing is paid here: a product a test put in Purchases is already owned; any other purchase is cancelled.</summary>
        public void BuyProduct(Product product)
        {
            if (Purchases.Any(p => p.Purchase.ProductId == product.ProductId))
            {
                BuyProductError?.Invoke(ItemAlreadyOwned, product.ProductId);
            }
            else
            {
                OnProductPurchasedError?.Invoke(UserCanceled, product.ProductId);
            }
        }

        public IList<Purchase> GetPurchases(string itemType) =>
            Purchases.Where(p => p.ItemType == itemType).Select(p => p.Purchase).ToList();
    }
}
