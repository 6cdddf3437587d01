/*
 * Defines the contract for subscription handling and holds one active manager in the static
 * Current set by Init, with Enabled true only after Init received a non-null manager. It also owns
 * shared pieces: the period-to-SKU dictionary, the localized period description, and persistence
 * of the current purchase. That purchase is stored as AES-CBC encrypted JSON in preferences under
 * "SubscriptionReceipt". SavePurchaseInfo and GetLastSavedPurchaseInfo derive their key the same
 * way, so a stored receipt reads back only while the shelf id's first four characters stay the
 * same. DisplaySubscriptionsPage needs Current to be set first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PCLCrypto;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ValroVan
{
	public abstract class SubscriptionsManager
	{
		// DEFAULT IMPLEMENTATION
		// Clients can provide an 'Inventory' with the Subscription SKUs client wants to use
		public static Dictionary<SubscriptionPeriod, string> SubscriptionOptions = new Dictionary<SubscriptionPeriod, string> () {
			{ SubscriptionPeriod.OneYear, "com.elratia.shelf.subscription12" },
			{ SubscriptionPeriod.OneMonth, "com.elratia.shelf.subscription" }
		};


		public abstract Task<List<string>> GetSubscriptionsSkus();

		public abstract Task<List<string>> GetAuthorizations();

		// Inits the flow to start the IAP
		public abstract Task<bool> StartSubscription(string sku);

		public abstract Task<bool> UpdateSubscriptionStatus();

		public abstract Task<bool> RestorePurchases(List<PurchaseInfo> purchases);

		public abstract bool IsSubscriptionActive();

		// Static


		public static SubscriptionsManager Current { get; private set; }

		public static bool Enabled { get { return Current != null; } }

		// UI - Only used when available
		// This SKU will be used in Paywall pages, where Shelf cannot retrieve prices for subscriptions
		// Typically this SKU is the one for annual subscription (less churn) for the client
		public static string DefaultSubscriptionSku { get; set; }

		public static void Init(SubscriptionsManager manager)
		{
			Current = manager;
		}

		// Shared implementation

		public virtual string GetSubscriptionPeriodLocalizedDescription(SubscriptionPeriod period)
		{
			try
			{
				// Example: with the default map, SixMonths has no entry, so the lookup throws and
				// the catch returns an empty string instead of a price line.
				var periodUnitPrice = CatalogManager.GetItemLocalizedPrice(null, null, SubscriptionOptions[period], PriceTags.Default);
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
			catch (Exception)
			{
				return "";
			}
		}

		protected virtual async Task SavePurchaseInfo(PurchaseInfo purchaseInfo)
		{
			// A null purchase deletes the stored receipt instead of writing one, which is how an
			// expired subscription is cleared.
			if (purchaseInfo == null)
			{
				PreferencesManager.RemoveKey("SubscriptionReceipt");
				return;
            }

            var key = "<SUBSCRIPTION_KEY_BASE64>";

            // allow custom keys for encrypting subscription info
            key = $"{App.Config.Shelf.Id.Substring(0, 4).PadRight(4)}{StringUtils.Base64Decode(key)}";

            // The key text is the shelf id's first four characters, padded with spaces to four,
            // followed by the decoded base string. Its UTF-8 byte count must be a length AES
            // accepts.
            var keyAsBytes = System.Text.Encoding.UTF8.GetBytes(key);
			var dataAsBytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(purchaseInfo));

			// PKCS7 padding lets the JSON be any length. The encrypted bytes are Base64 encoded so
			// they fit in a preference string.
			ICryptographicKey symetricKey = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithm.AesCbcPkcs7).CreateSymmetricKey(keyAsBytes);
			byte[] encrypted = WinRTCrypto.CryptographicEngine.Encrypt(symetricKey, dataAsBytes);
			var base64encryptedString = Convert.ToBase64String(encrypted);

			PreferencesManager.SetString("SubscriptionReceipt", base64encryptedString);
		}

		// Used only on init, with no extra loading to allow pushing notifications
		protected PurchaseInfo GetLastSavedPurchaseInfo()
		{
			// A missing or empty value means no purchase was saved or it was cleared.
			var receipt = PreferencesManager.GetString("SubscriptionReceipt", null);
			if (string.IsNullOrEmpty(receipt))
			{
				// No receipt info
				return null;
			}

            var key = "<SUBSCRIPTION_KEY_BASE64>";

            // allow custom keys for encrypting subscription info
            key = $"{App.Config.Shelf.Id.Substring(0, 4).PadRight(4)}{StringUtils.Base64Decode(key)}";

            // Must match the key built in SavePurchaseInfo byte for byte, or decryption fails.
            var keyAsBytes = System.Text.Encoding.UTF8.GetBytes(key);

			var base64DataAsBytes = Convert.FromBase64String(receipt);

			ICryptographicKey symetricKey = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithm.AesCbcPkcs7).CreateSymmetricKey(keyAsBytes);

			// A wrong key or damaged data makes decryption or JSON parsing throw. The caller then
			// gets null and treats the user as having no purchase.
			try
			{
				byte[] decrypted2 = WinRTCrypto.CryptographicEngine.Decrypt(symetricKey, base64DataAsBytes);
				var json = System.Text.Encoding.UTF8.GetString(decrypted2, 0, decrypted2.Length);

				var receiptData = JsonConvert.DeserializeObject<PurchaseInfo>(json);

				return receiptData;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static async Task DisplaySubscriptionsPage(ShelfPage parentPage)
		{
			// Reads Current without a null check, so Init must have run with a manager.
			var title = Current.IsSubscriptionActive() ? LocalizedStrings.ManageSubscription : LocalizedStrings.ActivateSubscription;

			// If there is no specific UI defined (e.g. Google Play), let's show the generic one
			ContentView page;

			// The config flag picks the older or the newer view. Both get the same title and
			// parent page and are shown modally.
			if (App.Config.Shelf.UI.Subscriptions.UseLegacyView) {
				page = new ShelfSubscriptionView(title, parentPage);
			}
			else {
				page = new ShelfModernSubscriptionView(title, parentPage);
			}

			await parentPage.ShowModal(page, title, false);
		}
	}
}
