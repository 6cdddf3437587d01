// Stand-in for Plugin.InAppBilling: a store that sells nothing and where nothing is owned, unless a test fills Products and Owned.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }

    public enum PurchaseState
    {
        Purchased,
        PaymentPending
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
        public string CurrencyCode { get; set; }
        public long MicrosPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public PurchaseState State { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(string message) : base(message)
        {
        }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId, string obfuscatedProfileId, string subOfferToken);
        Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifiers);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    }

    public static class CrossInAppBilling
    {
        public static bool IsSupported => true;

        public static IInAppBilling Current { get; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation : IInAppBilling
    {
        /// <summary>Stand-in only, set by tests, never by the app: the products the store offers (none by default).</summary>
        public static List<(ItemType Type, InAppBillingProduct Product)> Products { get; } = new List<(ItemType, InAppBillingProduct)>();

        /// <summary>Stand-in only, set by tests, never by the app: the purchases the user owns (none by default).</summary>
        public static List<(ItemType Type, InAppBillingPurchase Purchase)> Owned { get; } = new List<(ItemType, InAppBillingPurchase)>();

        public Task<bool> ConnectAsync(bool enablePendingPurchases) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(Products.Where(p => p.Type == itemType && productIds.Contains(p.Product.ProductId)).Select(p => p.Product).ToList().AsEnumerable());

        /// <summary>Nothing is paid here: only a purchase a test put in Owned comes back; any other fails.</summary>
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId, string obfuscatedProfileId, string subOfferToken)
        {
            var owned = Owned.FirstOrDefault(p => p.Type == itemType && p.Purchase.ProductId == productId).Purchase;
            return owned == null
                ? Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException("Payment not completed: " + productId))
                : Task.FromResult(owned);
        }

        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifiers) =>
            Task.FromResult(transactionIdentifiers.Select(id => (id, Owned.Any(p => p.Purchase.TransactionIdentifier == id))).ToList().AsEnumerable());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult(Owned.Where(p => p.Type == itemType).Select(p => p.Purchase).ToList().AsEnumerable());
    }
}
