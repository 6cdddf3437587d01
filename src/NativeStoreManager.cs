/*
 * Wraps Plugin.InAppBilling so the app can check payment support, buy a product, read localized
 * prices and restore purchases. InitStore must run first: it creates the single instance in
 * Current and, for the Shelf idiom only, connects the billing client and keeps it in the static
 * Billing that every other operation reads. Each public method forwards to a protected Impl
 * method. Purchases and price lookups query one-time products before subscriptions. The type found
 * for a SKU is cached in CachedItemsType for MakePurchaseInfo, which serializes the purchase as
 * its receipt and asks the backend for subscription expiry.
 */
namespace ValroVan
{
    using Android.Icu.Text;
    using Acr.UserDialogs;
    using Newtonsoft.Json;
    using Plugin.InAppBilling;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Android.Icu.Util;
    using System.Threading.Tasks;

    public class NativeStoreManager
    {
        #region Public Static

        /// <summary>
        /// Singleton instance, created by InitStore and reused on forced reloads.
        /// </summary>
        public static NativeStoreManager Current { get; private set; }

        /// <summary>
        /// Connected billing client. It stays null until InitStoreImpl connects successfully.
        /// </summary>
        public static IInAppBilling Billing { get; private set; }

        /// <summary>
        /// Returns false at once when already initialized, unless forceReload is set. Current is
        /// assigned before the idiom check, so on a non-Shelf idiom every later unforced call also
        /// returns false without connecting.
        /// </summary>
        public static async Task<bool> InitStore(bool forceReload = false)
        {
            if (Current != null && !forceReload)
            {
                return false;
            }

            Current = Current ?? new NativeStoreManager();

            if (App.CurrentIdiom == App.Idiom.Shelf)
            {
                return await Current.InitStoreImpl();
            }

            return false;
        }


        #endregion

        #region Fields

        /// <summary>
        /// Maps a SKU to the item type it was found under during a purchase. MakePurchaseInfo falls
        /// back to it when no type is passed.
        /// </summary>
        private Dictionary<string, ItemType> CachedItemsType = new Dictionary<string, ItemType>();

        /// <summary>
        /// Query order: one-time products are tried before subscriptions.
        /// </summary>
        private readonly ItemType[] ItemTypes = new ItemType[] { ItemType.InAppPurchase, ItemType.Subscription };

        #endregion

        #region Constructor

        /// <summary>
        /// Private, so instances come only from InitStore.
        /// </summary>
        private NativeStoreManager()
        {
        }

        #endregion

        #region Public Methods

        public Task<bool> CanMakePayments()
        {
            return CanMakePaymentsImpl();
        }

        public Task<PurchaseInfo> PurchaseProduct(string sku)
        {
            return PurchaseProductImpl(sku);
        }

        public Task<Dictionary<string, Dictionary<PriceTags, string>>> GetProductsLocalizedPrices(List<string> skus)
        {
            return GetProductsLocalizedPricesImpl(skus);
        }

        /// <summary>
        /// Asks for a single SKU and returns the first entry's tag-to-price map. Only an empty
        /// dictionary is turned into this exception.
        /// </summary>
        public async Task<Dictionary<PriceTags, string>> GetProductLocalizedPrice(string sku)
        {
            var prices = await GetProductsLocalizedPrices(new List<string> { sku });
            if (prices.Count < 1)
            {
                throw new Exception("Error fetching product price from NativeStore");
            }

            return prices.First().Value;
        }

        public Task<List<PurchaseInfo>> RestorePurchases()
        {
            return RestorePurchasesImpl();
        }

        #endregion

        #region Protected Methods Impl

        /// <summary>
        /// Connects with ConnectAsync(true) and publishes the client in Billing only when the
        /// connection succeeds. Any other idiom or a missing plugin instance returns false and
        /// leaves Billing as it was.
        /// </summary>
        protected async Task<bool> InitStoreImpl()
        {
            if (App.CurrentIdiom == App.Idiom.Shelf)
            {
                if (CrossInAppBilling.Current != null)
                {
                    if (!(await CrossInAppBilling.Current.ConnectAsync(true)))
                    {
                        return false;
                    }

                    Billing = CrossInAppBilling.Current;

                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// If the store was initialized but never connected, this forces one re-initialization
        /// before answering. When InitStore was never called, Current is null and no attempt is
        /// made. The answer is whether Billing is now set.
        /// </summary>
        protected async Task<bool> CanMakePaymentsImpl()
        {
            if (!CrossInAppBilling.IsSupported)
            {
                return false;
            }

            if (Billing == null && Current != null)
            {
                await NativeStoreManager.InitStore(true);
            }

            return Billing != null;
        }

        /// <summary>
        /// Returns null for an empty SKU, a failed connection, a SKU unknown under both item types,
        /// a cancelled or failed purchase, a pending payment or a failed finalize. Only a purchase
        /// that is both purchased and finalized yields a PurchaseInfo.
        /// </summary>
        protected async Task<PurchaseInfo> PurchaseProductImpl(string sku)
        {
            if (string.IsNullOrEmpty(sku))
            {
                return null;
            }

            // Billing must already be set by InitStore. Exceptions from it land in the catch
            // blocks below.
            var billing = Billing;
            try
            {
                if (!await billing.ConnectAsync(true))
                {
                    return null;
                }

                foreach (var itemType in ItemTypes)
                {
                    var products = await billing.GetProductInfoAsync(itemType, sku);
                    // The first item type that knows the SKU decides the purchase. Every branch
                    // below returns, so the second type is queried only when the first finds
                    // nothing.
                    if (products.Count() > 0)
                    {
                        var item = products.First();
                        // Recorded so that later MakePurchaseInfo calls made without a type
                        // classify this SKU the same way.
                        CachedItemsType[sku] = itemType;

                        var purchase = await billing.PurchaseAsync(sku, itemType, null, null, null);
                        if (purchase != null && purchase.State == PurchaseState.Purchased)
                        {
                            try
                            {
                                // The purchase is finalized before it counts as complete, and only
                                // the first result's Success is checked.
                                var consumes = await billing.FinalizePurchaseAsync(purchase.TransactionIdentifier);

                                if (consumes.First().Success)
                                {
                                    return await MakePurchaseInfo(purchase, itemType);
                                }
                                else
                                {
                                    Analytics.Current.TrackError(new InvalidOperationException("FinalizePurchaseAsync returned false"), null);
                                    return null;
                                }
                            }
                            catch (Exception ex)
                            {
                                Analytics.Current.TrackError(ex, null);
                                return null;
                            }
                        }
                        else if(purchase != null && purchase.State == PurchaseState.PaymentPending)
                        {
                            // A pending payment produces no PurchaseInfo, and the user is told to
                            // restore once payment clears.
                            UIManager.Current.DisplayAlert("Pending Purchase", "Your purchase is pending payment, please use 'Restore Purchases' to complete activation after payment.", null);

                            return null;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
            catch (InAppBillingPurchaseException)
            {
                // Store-reported purchase errors and all other exceptions both end in a null
                // result.
                return null;
            }
            catch (Exception)
            {
            }

            return null;
        }


        /// <summary>
        /// Builds a map from SKU to its Default price string, plus a Monthly one for some
        /// subscriptions. It returns null if the connection fails and an empty dictionary if the
        /// store knows none of the SKUs.
        /// </summary>
        protected async Task<Dictionary<string, Dictionary<PriceTags, string>>> GetProductsLocalizedPricesImpl(List<string> skus)
        {
            var prices = new Dictionary<string, Dictionary<PriceTags, string>>();
            var allproducts = new List<InAppBillingProduct>();
            var allsubscriptions = new List<InAppBillingProduct>();

            var billing = Billing;
            if (!await billing.ConnectAsync(true))
            {
                return null;
            }

            var processed = 0;
            do
            {
                // Each call queries at most 20 SKUs, and each batch is checked against both item
                // types. Example: 45 SKUs run as batches of 20, 20 and 5, with processed reaching
                // 20, 40 and 45. An empty list still makes one pass with an empty batch.
                var skusToQuery = skus.Skip(processed).Take(20).ToArray();
                foreach (var itemType in ItemTypes)
                {
                    var items = await billing.GetProductInfoAsync(itemType, skusToQuery);
                    if (items != null)
                    {
                        allproducts.AddRange(items);
                        if (itemType == ItemType.Subscription)
                        {
                            // Subscriptions are also tracked separately, so only they get a
                            // monthly price.
                            allsubscriptions.AddRange(items);
                        }
                    }
                }

                processed += skusToQuery.Count();
            }
            while (processed < skus.Count);

            if (allproducts.Count == 0)
            {
                return prices;
            }

            foreach (var product in allproducts)
            {
                try
                {
                    var productPrices = new Dictionary<PriceTags, string>
                        {
                            { PriceTags.Default, product.LocalizedPrice }
                        };

                    try
                    {
                        // The period comes from the SubscriptionOptions entry whose value equals
                        // the product id. If none matches, First throws and the catch below leaves
                        // only the Default price.
                        if (SubscriptionsManager.Enabled && allsubscriptions.Exists(p => p.ProductId.Equals(product.ProductId)))
                        {
                            var subscriptionOption = SubscriptionsManager.SubscriptionOptions.First(sub => sub.Value.Equals(product.ProductId)).Key;
                            var monthlyPriceFormatter = NumberFormat.CurrencyInstance;
                            monthlyPriceFormatter.MaximumFractionDigits = 2;
                            monthlyPriceFormatter.Currency = Android.Icu.Util.Currency.GetInstance(product.CurrencyCode);
                            // MicrosPrice is in millionths of the currency unit; it is turned into
                            // the period price, then divided to a per-month amount. Example:
                            // 59,990,000 micros for OneYear is 59.99, divided by 12 is about
                            // 4.9992, which formats with at most two fraction digits as 5.00 in
                            // the product currency.
                            var monthlyPrice = (double)product.MicrosPrice / 1000000;

                            switch (subscriptionOption)
                            {
                                case SubscriptionPeriod.TwoMonths: monthlyPrice /= 2; break;
                                case SubscriptionPeriod.ThreeMonths: monthlyPrice /= 3; break;
                                case SubscriptionPeriod.SixMonths: monthlyPrice /= 6; break;
                                case SubscriptionPeriod.OneYear: monthlyPrice /= 12; break;
                                // Any other period gets no Monthly tag.
                                default: monthlyPrice = 0; break;
                            }

                            if (monthlyPrice > 0)
                            {
                                var monthlyPriceFormatted = monthlyPriceFormatter.Format(monthlyPrice); 
                                productPrices.Add(PriceTags.Monthly, monthlyPriceFormatted);
                            }
                        }
                    }
                    catch (Exception) { }

                    // A product returned twice under the same id makes Add throw. The outer catch
                    // then drops the later copy and keeps the first.
                    prices.Add(product.ProductId, productPrices);
                }
                catch (Exception) { }
            }

            return prices;
        }


        /// <summary>
        /// Returns an empty list when the connection fails. Each owned purchase of both types is
        /// finalized first, with failures ignored, and then converted using its known item type.
        /// Errors from GetPurchasesAsync or MakePurchaseInfo are not caught here.
        /// </summary>
        protected async Task<List<PurchaseInfo>> RestorePurchasesImpl()
        {
            var restoredPurchases = new List<PurchaseInfo>();

            var billing = Billing;
            if (!await billing.ConnectAsync(true))
            {
                return restoredPurchases;
            }

            foreach (var itemType in ItemTypes)
            {
                var purchases = await billing.GetPurchasesAsync(itemType);

                if (purchases.Count() > 0)
                {
                    foreach (var purchase in purchases)
                    {
                        try
                        {
                            var consumes = (await billing.FinalizePurchaseAsync(purchase.TransactionIdentifier)).First();
                        }
                        catch (Exception) 
                        {
                        }


                        restoredPurchases.Add(await MakePurchaseInfo(purchase, itemType));
                    }
                }
            }


            return restoredPurchases;
        }

        private async Task<PurchaseInfo> MakePurchaseInfo(InAppBillingPurchase purchase, ItemType? itemType = null)
        {
            // Without an explicit type, this uses the type cached during a purchase, and defaults
            // to InAppPurchase for SKUs not bought through this instance.
            if (itemType == null) 
            {
                itemType = CachedItemsType.ContainsKey(purchase.ProductId) ? CachedItemsType[purchase.ProductId] : ItemType.InAppPurchase;
            }

            DateTime? expiration = null;

            if (itemType == ItemType.Subscription)
            {
                // expiration might not actually be immediately available in the purchase; use the backend to get it
                expiration = await ShelfCmsBackend.Current.GetSubscriptionExpirationFromReceipt(JsonConvert.SerializeObject(purchase));
            }

            // The receipt is the whole purchase serialized to JSON, the same text sent to the
            // backend. CheckDateTimeUtc records when this conversion happened.
            return (new PurchaseInfo
            {
                ProductId = purchase.ProductId,
                Receipt = JsonConvert.SerializeObject(purchase),
                TransactionDateTimeUtc = purchase.TransactionDateUtc,
                ExpirationDateTimeUtc = expiration,
                CheckDateTimeUtc = DateTime.UtcNow
            });
        }

        #endregion
    }
}
