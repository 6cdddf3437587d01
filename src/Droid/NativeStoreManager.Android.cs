/*
 * Implements the store interface on Android over an in-app billing service connection, and also
 * holds custom-font renderers, a web chrome client for fullscreen video, and an expansion-file
 * downloader service with its alarm receiver. InitStore creates the one static connection and,
 * once it connects, wires billing events that complete per-product TaskCompletionSources kept in
 * PurchaseCompletionSources. PurchaseProduct adds an entry there and starts the purchase on the
 * main thread, so its task finishes only when one of those events fires. Purchase, price lookup
 * and restore all use IabServiceConnection.BillingHandler directly, so InitStore must have
 * connected first. MakePurchaseInfo turns each platform purchase into a PurchaseInfo with a JSON
 * receipt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using XLabs.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;
using Newtonsoft.Json;
using ValroVan.Droid;
using Xamarin.InAppBilling;
using Plugin.CurrentActivity;

namespace ValroVan.Droid
{
	public class NativeStoreManager_Android : INativeStoreManager
	{
		/// <summary>
		/// Response code that the BuyProductError handler treats as "already owned", turning the
		/// failure into a lookup of the existing purchase instead of a null result.
		/// </summary>
		private const int BillingResponseItemAlreadyOwned = 7;

		/// <summary>
		/// Static, so it is shared by every instance and built at most once per process; InitStore
		/// only creates it while it is still null.
		/// </summary>
		public static InAppBillingServiceConnection IabServiceConnection { get; private set; }
		/// <summary>
		/// Completed by the OnConnected or OnInAppBillingError handler; it is replaced just before
		/// Connect so the returned task belongs to that connection attempt.
		/// </summary>
		private TaskCompletionSource<bool> IabServiceConnectionCompletionSource = new TaskCompletionSource<bool>();
		/// <summary>
		/// Pending purchases keyed by product id; each handler removes the entry before completing
		/// its task, and PurchaseProduct refuses a new purchase while an entry for that product
		/// exists.
		/// </summary>
		private Dictionary<string, TaskCompletionSource<PurchaseInfo>> PurchaseCompletionSources = new Dictionary<string, TaskCompletionSource<PurchaseInfo>>();
		/// <summary>
		/// Starts true, so CanMakePayments reports false until the service has connected.
		/// </summary>
		private static bool HadServiceConnectionError { get; set; } = true;

		/// <summary>
		/// Queried in this order; PurchaseProduct stops at the first type that knows the SKU.
		/// </summary>
		private readonly string[] ItemTypes = new string[2] { "inapp", "subs" };
		/// <summary>
		/// Records the type each SKU was found under in PurchaseProduct, so MakePurchaseInfo can
		/// tell subscriptions from one-time items when no type is passed.
		/// </summary>
		Dictionary<string, string> CachedItemsType = new Dictionary<string, string>();

		public NativeStoreManager_Android()
		{
		}

		/// <summary>
		/// Resolves true only after a successful connect; it returns false at once on a non-shelf
		/// idiom, with an empty key, or when a connection already exists, so a second call reports
		/// false even if the first one connected.
		/// </summary>
		public Task<bool> InitStore()
		{
			if (App.CurrentIdiom != App.Idiom.Shelf)
			{
				return Task.FromResult(false);
			}

			if (IabServiceConnection == null)
			{
				var gpiaplpk = ShelfInstanceManager.gpiaplpk;
				if(string.IsNullOrEmpty(gpiaplpk)) {
					return Task.FromResult(false);
				}
				IabServiceConnection = new InAppBillingServiceConnection(Resolver.Resolve<FormsAppCompatActivity>(), gpiaplpk);
				// Handlers go on BillingHandler only inside OnConnected; the flag and the
				// completion source are set last, after every handler is attached.
				IabServiceConnection.OnConnected += () =>
				{
					IabServiceConnection.BillingHandler.BuyProductError += async (responseCode, sku) =>
					{
						TaskCompletionSource<PurchaseInfo> PurchaseCompletionSource = new TaskCompletionSource<PurchaseInfo>();
						// With exactly one pending purchase the error is charged to it whatever
						// sku was reported; with several, the reported sku must match an entry or
						// the error is dropped.
						if (PurchaseCompletionSources.Count == 1)
						{
							PurchaseCompletionSource = PurchaseCompletionSources.First().Value;
							sku = PurchaseCompletionSources.First().Key;
						}
						else if (!PurchaseCompletionSources.TryGetValue(sku, out PurchaseCompletionSource))
						{
							return;
						}
						PurchaseCompletionSources.Remove(sku);
						// Already owned resolves with the matching purchase from RestorePurchases
						// marked IsRestore, or with null when no owned purchase has that id.
						if (responseCode == BillingResponseItemAlreadyOwned)
						{
							var purchaseInfo = (await RestorePurchases()).Where(r => r.ProductId == sku).FirstOrDefault();
							if (purchaseInfo != null)
							{
								purchaseInfo.IsRestore = true;
							}
							PurchaseCompletionSource.SetResult(purchaseInfo);
						}
						else
						{
							PurchaseCompletionSource.SetResult(null);
						}
					};

					IabServiceConnection.BillingHandler.OnUserCanceled += () =>
					{
						// Cancel carries no sku, so it is only matched when exactly one purchase
						// is pending; with more, they all stay pending.
						if (PurchaseCompletionSources.Count == 1)
						{
							TaskCompletionSource<PurchaseInfo> tcs = PurchaseCompletionSources.First().Value;
							PurchaseCompletionSources = new Dictionary<string, TaskCompletionSource<PurchaseInfo>>();
							tcs.SetResult(null);
						}
					};

					IabServiceConnection.BillingHandler.OnProductPurchased += async (response, purchase, purchaseData, purchaseSignature) =>
					{
						TaskCompletionSource<PurchaseInfo> PurchaseCompletionSource;
						if (!PurchaseCompletionSources.TryGetValue(purchase.ProductId, out PurchaseCompletionSource))
						{
							return;
						}
						// Removed before the await, so a second event for the same product finds
						// no entry and returns.
						PurchaseCompletionSources.Remove(purchase.ProductId);
						PurchaseCompletionSource.SetResult(await MakePurchaseInfo(purchase));
					};

					IabServiceConnection.BillingHandler.OnProductPurchasedError += (responseCode, sku) =>
					{
						TaskCompletionSource<PurchaseInfo> PurchaseCompletionSource;
						if (!PurchaseCompletionSources.TryGetValue(sku, out PurchaseCompletionSource))
						{
							return;
						}
						PurchaseCompletionSources.Remove(sku);
						PurchaseCompletionSource.SetResult(null);
					};

					IabServiceConnection.BillingHandler.OnPurchaseFailedValidation += (purchase, purchaseData, purchaseSignature) =>
					{
						TaskCompletionSource<PurchaseInfo> PurchaseCompletionSource;
						if (!PurchaseCompletionSources.TryGetValue(purchase.ProductId, out PurchaseCompletionSource))
						{
							return;
						}
						PurchaseCompletionSources.Remove(purchase.ProductId);
						PurchaseCompletionSource.SetResult(null);
					};

					IabServiceConnection.BillingHandler.InAppBillingProcesingError += (message) =>
					{
						// Resolves every pending purchase with null; the catch absorbs the
						// exception SetResult throws for a task already completed, then the map is
						// emptied.
						foreach (var PurchaseCompletionSource in PurchaseCompletionSources)
						{
							try
							{
								PurchaseCompletionSource.Value.SetResult(null);
							}
							catch { }
						}
						PurchaseCompletionSources = new Dictionary<string, TaskCompletionSource<PurchaseInfo>>();
					};

					// These errors are received but left without effect on pending purchases.
					IabServiceConnection.BillingHandler.OnPurchaseConsumedError += (responseCode, token) =>
					{
					};

					IabServiceConnection.BillingHandler.OnGetProductsError += (responseCode, ownedItems) =>
					{
					};

					IabServiceConnection.BillingHandler.OnInvalidOwnedItemsBundleReturned += (ownedItems) =>
					{
					};

					IabServiceConnection.BillingHandler.QueryInventoryError += (responseCode, skuDetails) =>
					{
					};

					HadServiceConnectionError = false;
					IabServiceConnectionCompletionSource.SetResult(true);
				};

				// If the connect task already completed, SetResult throws and the handler returns,
				// so a later error does not set HadServiceConnectionError back to true.
				IabServiceConnection.OnInAppBillingError += (error, message) =>
				{
					try {
						IabServiceConnectionCompletionSource.SetResult(false);
					} catch (Exception) {
						return;
					}
					HadServiceConnectionError = true;
				};

				IabServiceConnectionCompletionSource = new TaskCompletionSource<bool>();
				IabServiceConnection.Connect();
				return IabServiceConnectionCompletionSource.Task;
			}
			return Task.FromResult(false);
		}

		public bool CanMakePayments()
		{
			return !HadServiceConnectionError;
		}

		/// <summary>
		/// Returns null at once for an empty sku, a SKU unknown to both types, or a product with a
		/// purchase still pending; otherwise the task completes from the billing events.
		/// </summary>
		public Task<PurchaseInfo> PurchaseProduct(string sku) {
			if(String.IsNullOrEmpty(sku)) {
				return Task.FromResult<PurchaseInfo>(null);
			}
			var itemTypesToQuery = ItemTypes;
			foreach(var itemType in itemTypesToQuery) {
				var skus = new List<string> { sku };
				var queryInventoryAsyncTask = IabServiceConnection.BillingHandler.QueryInventoryAsync(skus, itemType);
				// Blocks the calling thread until each inventory query finishes.
				queryInventoryAsyncTask.Wait();
				var products = queryInventoryAsyncTask.Result;
				if (products.Count > 0)
				{
					var productToPurchase = products.First();
	                // Cached before the pending check, so MakePurchaseInfo knows the type when
	                // OnProductPurchased arrives.
	                CachedItemsType[sku] = itemType;
					if (PurchaseCompletionSources.ContainsKey(productToPurchase.ProductId))
					{
						return Task.FromResult<PurchaseInfo>(null);
					}
					TaskCompletionSource<PurchaseInfo> PurchaseCompletionSource = new TaskCompletionSource<PurchaseInfo>();
					PurchaseCompletionSources.Add(productToPurchase.ProductId, PurchaseCompletionSource);
					// The returned task stays pending until a billing event removes this entry and
					// completes it.
					Device.BeginInvokeOnMainThread(() => { IabServiceConnection.BillingHandler.BuyProduct(productToPurchase); });
					return PurchaseCompletionSource.Task;
		        }
			}

			return Task.FromResult<PurchaseInfo>(null);
		}

		/// <summary>
		/// Queries at most 20 SKUs per call for each type: 45 SKUs give batches 0–19, 20–39 and
		/// 40–44, six queries in all. An empty list runs one pass with an empty batch and returns
		/// an empty dictionary.
		/// </summary>
		public async Task<Dictionary<string, string>> GetProductsLocalizedPrices(List<string> skus) {
			var prices = new Dictionary<string, string>();
			var allproducts = new List<Product>();

			int processed = 0;
			do {
				var skusToQuery = skus.Skip(processed).Take(20).ToList();
				foreach(var itemType in ItemTypes) {
					var products = await IabServiceConnection.BillingHandler.QueryInventoryAsync(skusToQuery, itemType);
                    if(products != null) {
					    allproducts.AddRange(products);
					}
				}
				processed += skusToQuery.Count();
			} while(processed < skus.Count);

			if(allproducts.Count == 0) {
				return prices;
			}
			// A product id returned twice makes Add throw; the catch keeps the first price.
			foreach(var product in allproducts) {
				try {
					prices.Add(product.ProductId, product.Price);
				} catch (Exception) {}
			}
			return prices;
		}

		/// <summary>
		/// Throws instead of returning null when no price came back for the SKU.
		/// </summary>
		public async Task<string> GetProductLocalizedPrice(string sku)
		{
			var prices = await GetProductsLocalizedPrices(new List<string>{sku});
			if (prices.Count < 1) {
				throw new Exception("Error fetching product price from Google Play");
			}
			return prices.First().Value;
		}

		/// <summary>
		/// Passes each type explicitly to MakePurchaseInfo, so subscriptions are recognised without
		/// the CachedItemsType cache.
		/// </summary>
		public async Task<List<PurchaseInfo>> RestorePurchases()
		{
			List<PurchaseInfo> restoredPurchases = new List<PurchaseInfo>();

			foreach (var itemType in ItemTypes) {
				var purchases = IabServiceConnection.BillingHandler.GetPurchases(itemType);
				if (purchases != null && purchases.Count > 0)
				{
					foreach (var purchase in purchases)
					{
						var productId = purchase.ProductId;
						var r = JsonConvert.SerializeObject(purchase);
						restoredPurchases.Add(await MakePurchaseInfo(purchase, itemType));
					}
				}
			}
			return restoredPurchases;
		}

		/// <summary>
		/// Without a type, uses the cached one or falls back to "inapp". An expiration is fetched
		/// from the CMS backend only for subscriptions when the backend setting names one of the
		/// two listed backends; otherwise it stays null.
		/// </summary>
		async Task<PurchaseInfo> MakePurchaseInfo(Purchase purchase, string itemType = null) {
			if (itemType == null) {
				itemType = CachedItemsType.ContainsKey(purchase.ProductId) ? CachedItemsType[purchase.ProductId] : "inapp";
			}
			DateTime? expiration = null;
			if (itemType == "subs") {
				if (ShelfInstanceManager.GetConfigValue ("shelf.subscriptions.backend").Equals("shelf-allyoucaneat") || ShelfInstanceManager.GetConfigValue ("shelf.subscriptions.backend").Equals("elratia-allyoucaneat")) {
					expiration = await ShelfCmsBackend.Current.GetSubscriptionExpirationFromReceipt (JsonConvert.SerializeObject (purchase));
				}
			}

			// PurchaseTime counts milliseconds since the Unix epoch: 86,400,000 gives 1970-01-02
			// 00:00 UTC.
			System.DateTime dtDateTime = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
			return new PurchaseInfo
			{
				ProductId = purchase.ProductId,
				Receipt = JsonConvert.SerializeObject(purchase),
				TransactionDateTimeUtc = dtDateTime.AddMilliseconds(purchase.PurchaseTime),
				ExpirationDateTimeUtc = expiration,
				CheckDateTimeUtc = DateTime.Now
			};
		}
	}

	/// <summary>
	/// Swaps the native typeface for the one TypefaceHelper resolves from FontFamily, keeping the
	/// platform default when it returns null; the button and entry renderers below do the same.
	/// </summary>
	public class CustomFontLabelRenderer : LabelRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
		{
			base.OnElementChanged(e);

			Typeface font = TypefaceHelper.GetTypeface(Element.FontFamily);
			if (font != null)
				Control.Typeface = font;
		}
	}

	public class CustomFontButtonRenderer : ButtonRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
		{
			base.OnElementChanged(e);

			Typeface font = TypefaceHelper.GetTypeface(Element.FontFamily);
			if (font != null)
				Control.Typeface = font;
		}
	}

	public class CustomFontEntryRenderer : EntryRenderer
	{
		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);

			Typeface font = TypefaceHelper.GetTypeface(Element.FontFamily);
			if (font != null)
				Control.Typeface = font;
		}
	}

	/// <summary>
	/// Shows a web view's fullscreen content as a modal page in landscape and undoes that when
	/// fullscreen ends.
	/// </summary>
	public class XReaderWebViewChromeClient : FormsWebChromeClient
	{
		public event EventHandler ExitedFullscreen;
		public bool IsFullscreen { get; private set; } = false;

		/// <summary>
		/// Saved by OnShowCustomView and restored by OnHideCustomView.
		/// </summary>
		Android.Content.PM.ScreenOrientation mOriginalOrientation;

		/// <summary>
		/// Pops the modal pushed by OnShowCustomView, so the two calls must come in pairs.
		/// </summary>
		public override void OnHideCustomView()
		{
			IsFullscreen = false;
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RequestedOrientation = mOriginalOrientation;
			UIManager.Current.Navigation.PopModalAsync();
			ExitedFullscreen?.Invoke(this, EventArgs.Empty);
		}

		public override void OnShowCustomView(Android.Views.View paramView, ICustomViewCallback paramCustomViewCallback)
		{
			IsFullscreen = true;
			mOriginalOrientation = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RequestedOrientation;
			// Landscape that follows the sensor, for as long as fullscreen lasts.
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape;
			var contentPage = new ContentPage
			{
				Content = paramView.ToView()
			};
			UIManager.Current.Navigation.PushModalAsync(contentPage);
		}
	}

	/// <summary>
	/// Expansion-file downloader whose public key is read from a bundled asset file; the receiver's
	/// Java class name lets the download library schedule restarts through SampleAlarmReceiver.
	/// </summary>
	[global::Android.App.Service]
	public class SampleDownloaderService : Google.Android.Vending.Expansion.Downloader.DownloaderService
	{
		public override string PublicKey
		{
			get
			{
				return FileManager.ReadLocalFile (System.IO.Path.Combine("/android_asset/", "PubPlayerResources/license.key"));
			}
		}

		public override byte[] GetSalt()
		{
			return new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
		}

		public override string AlarmReceiverClassName
		{
			get { return Java.Lang.Class.FromType(typeof(SampleAlarmReceiver)).CanonicalName; }
		}

		public SampleDownloaderService() { }
	}

	[global::Android.Content.BroadcastReceiver(Exported = false)]
	public class SampleAlarmReceiver : global::Android.Content.BroadcastReceiver
	{
		public override void OnReceive(global::Android.Content.Context context, global::Android.Content.Intent intent)
		{
			// Restarts the download service only when the library finds a download still needed.
			Google.Android.Vending.Expansion.Downloader.DownloaderService.StartDownloadServiceIfRequired(context, intent, typeof(SampleDownloaderService));
		}

		public SampleAlarmReceiver() { }
	}
}
