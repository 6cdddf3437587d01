/*
 * Keeps one subscription purchase for an all-access subscription, and while that purchase has not
 * expired it unlocks every locked or purchasable catalog item. The constructor loads the last
 * purchase saved in preferences. StartSubscription and RestorePurchases replace that purchase and
 * persist it through the base class's SavePurchaseInfo. UpdateSubscriptionStatus clears an expired
 * purchase and then tries a store restore. IsSubscriptionActive compares the expiration date with
 * the current UTC time and gates GetAuthorizations, while SKUs come from the base class's shared
 * static period-to-SKU dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PCLCrypto;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan {
	/// <summary>
	/// Purchase record held in memory and stored as JSON in preferences. The three date properties
	/// are stored under names without the Utc suffix, and IsRestore has no attribute, so it is
	/// written under its own name.
	/// </summary>
	public class PurchaseInfo
	{
        [Newtonsoft.Json.JsonProperty("ProductId")]
        public String ProductId { get; set; }

        [Newtonsoft.Json.JsonProperty("TransactionDateTime")]
        public DateTime TransactionDateTimeUtc { get; set; }

        /// <summary>
        /// Null means no known expiration. Every activity check compares this nullable with &gt;=
        /// against now, which is false for null, so such a purchase never counts as active.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ExpirationDateTime")]
        public DateTime? ExpirationDateTimeUtc { get; set; }

        [Newtonsoft.Json.JsonProperty("CheckDateTime")]
        public DateTime CheckDateTimeUtc { get; set; }

        [Newtonsoft.Json.JsonProperty("Receipt")]
        public string Receipt { get; set; }

        public bool IsRestore { get; set; } = false;
	}

	public class AllYouCanEatSubscriptionsManager : SubscriptionsManager
	{
		// Private

		private PurchaseInfo SubscriptionPurchaseInfo { get; set; }

		// Public

        public static Dictionary <SubscriptionPeriod, string> AllYouCanEatSubscriptionOptions
        {
            // Reads and writes the same static dictionary as the base class, so assigning it here
            // also changes what the base class uses.
            get => SubscriptionOptions;
            set => SubscriptionOptions = value;
        }

		public AllYouCanEatSubscriptionsManager ()
		{
			// Attempt loading purchases saved to preferences (helpful when device offline?)
			SubscriptionPurchaseInfo = GetLastSavedPurchaseInfo();
		}

		public override string GetSubscriptionPeriodLocalizedDescription(SubscriptionPeriod period)
		{
			try
			{
				// The dictionary lookup throws for a period with no SKU. With the default
				// dictionary OneWeek has none, so the catch below returns an empty string.
				var periodUnitPrice = CatalogManager.GetItemLocalizedPrice(null, null, AllYouCanEatSubscriptionOptions[period], PriceTags.Default);
				switch (period)
				{
					case SubscriptionPeriod.OneWeek:
						return $"{LocalizedStrings.OneWeek.ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerWeek, periodUnitPrice)}";
					case SubscriptionPeriod.OneMonth:
						return $"{LocalizedStrings.OneMonth.ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerMonth, periodUnitPrice)}";
					case SubscriptionPeriod.TwoMonths:
						return $"{string.Format(LocalizedStrings.XMonths, "2").ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerYMonths, periodUnitPrice, "2")}";
					case SubscriptionPeriod.ThreeMonths:
						return $"{string.Format(LocalizedStrings.XMonths, "3").ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerYMonths, periodUnitPrice, "3")}";
					case SubscriptionPeriod.SixMonths:
						return $"{string.Format(LocalizedStrings.XMonths, "6").ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerYMonths, periodUnitPrice, "6")}";
					case SubscriptionPeriod.OneYear:
						return $"{LocalizedStrings.OneYear.ToUpper(App.CurrentCulture)} - {string.Format(LocalizedStrings.XPerYear, periodUnitPrice)}";
					default:
						return "";
				}
			}
			catch (Exception) {
				return "";
			}
		}

		public override Task<List<string>> GetSubscriptionsSkus()
		{
			return Task.FromResult(AllYouCanEatSubscriptionOptions.Values.ToList());
		}

		public async override Task<bool> RestorePurchases(List<PurchaseInfo> purchases)
		{
			var subscriptionSkus = await GetSubscriptionsSkus();
			foreach (var sku in subscriptionSkus)
			{
				// Only the first purchase per SKU is checked, and SKUs are tried in dictionary
				// order. The first one whose purchase has not expired is kept, saved and ends the
				// search.
				var skuPurchase = purchases.Where(arg => arg.ProductId.Equals(sku)).FirstOrDefault();
				if (skuPurchase != null && skuPurchase.ExpirationDateTimeUtc >= DateTime.UtcNow)
				{
					SubscriptionPurchaseInfo = skuPurchase;
					await SavePurchaseInfo(skuPurchase);
					return true;
				}
			}
			return false;
		}

		public async override Task<bool> StartSubscription(string sku)
		{
			// A missing store manager is handled like blocked payments: the user sees an alert and
			// nothing is bought.
			if (NativeStoreManager.Current == null || !(await NativeStoreManager.Current.CanMakePayments()))
			{
				await UIManager.Current.DisplayAlertAsync(LocalizedStrings.Error, LocalizedStrings.PaymentsBlockedForUserOrDevice);
				return false;
			}

			// A null result leaves the held purchase and the saved preferences unchanged.
			var purchasedItem = await NativeStoreManager.Current.PurchaseProduct(sku);
			if (purchasedItem == null)
			{
				return false;
			}

			SubscriptionPurchaseInfo = purchasedItem;
			await SavePurchaseInfo(purchasedItem);

			return true;
		}

		/// <summary>
		/// Returns false when there is nothing to check, meaning no purchase is held or it is still
		/// active. Returns true whenever it acted or told the user something: the offline alert, a
		/// successful restore, or the expired alert.
		/// </summary>
		public async override Task<bool> UpdateSubscriptionStatus()
		{
			// Same workaround as iOS:
			// (we check if it's active and return)
			if (SubscriptionPurchaseInfo == null)
			{
				return false;
			}

			if (IsSubscriptionActive())
			{
				// Already active, no purchases to restore!
				return false;
			}


			// Offline, the expired purchase is kept as it is, so the next call checks it again.
			if (!DeviceManager.InternetAvailable)
			{
				// Not connected to Internet
				// Whether it's unlocked already or not, we acknowledge there is no Internet connection
				// to check it -> inform the user as well

				UIManager.Current.DisplayAlert(LocalizedStrings.CannotVerifySubscriptionRenew, LocalizedStrings.NoInternetConnectionExplanation, LocalizedStrings.OK);
				return true;
			}

			// Expired subscription
			SubscriptionPurchaseInfo = null;
			// Cleared in memory and removed from preferences before the store restore, so if the
			// restore finds nothing valid the subscription also stays expired after a restart.
			await SavePurchaseInfo(null);


			if (NativeStoreManager.Current != null)
			{
				if (await NativeStoreManager.Current.CanMakePayments())
				{
					// Attempt to restore purchases from the Store
					var allPurchases = await NativeStoreManager.Current.RestorePurchases();
					if (allPurchases != null && allPurchases.Count() > 0)
					{
						// On success RestorePurchases has already set and saved the restored
						// purchase.
						var restoredReceipt = await RestorePurchases(allPurchases);
						// Will set SubscriptionPurchaseInfo as well
						if (restoredReceipt)
						{
							// Active subscription or restored valid one time purchases
							return true;
						}
                    }
				}
			}

			// Nothing worked, show it as expired
			UIManager.Current.DisplayAlert(LocalizedStrings.YourSubscriptionExpired);

			return true;
		}

		// Lists all SKUs that the user can unlock because of the subscription.
		// e.g. All issues of the magazine available in the CatalogManager.RemoteCatalog
		public async override Task<List<string>> GetAuthorizations()
		{
			try
			{
				if (IsSubscriptionActive())
				{
					// Grants every catalog item that is locked or sold in-app and has a SKU. An
					// inactive subscription or any exception yields an empty list.
					return
						CatalogManager.RemoteCatalog
						              .GetAllItemsFromCatalog(false)
						              .Where(item => (item.Locked || item.InAppPurchase) && !String.IsNullOrEmpty(item.Sku))
						              .Select(item => item.Sku).ToList();
				}
				return new List<string>();
			}
			catch (Exception) {
				return new List<string>();
			}
		}

		public override bool IsSubscriptionActive()
		{
			return SubscriptionPurchaseInfo != null && SubscriptionPurchaseInfo.ExpirationDateTimeUtc >= DateTime.UtcNow;
		}
	}
}
