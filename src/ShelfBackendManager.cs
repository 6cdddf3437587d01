/*
 * Talks to remote coupon and subscription web services over HTTP for the logged-in user, acting as
 * an ICouponsManager. The constructor reads the service base URIs and the app id from
 * configuration once. Each request sends its values as a form-encoded POST body. Authorization
 * lookup, coupon redemption and receipt upload need a non-empty current user, and return empty or
 * do nothing without one. The expiry lookup needs only a receipt. Authorization and expiry lookups
 * turn failures into an empty list or null, while redemption and receipt upload throw on a
 * non-success status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroVan
{
	public class ShelfBackendManager : ICouponsManager
	{
		/// <summary>
		/// This is read again on every access, so the next call sees any login or logout made after
		/// construction.
		/// </summary>
		string CurrentUser
		{
			get
			{
				return LoginManager.CurrentUser;
			}
		}
		private readonly string couponsWSuri;
		private readonly string subscriptionsWSuri;
		private readonly string appid;
		private readonly string apikey;
		private static ShelfBackendManager current;

		/// <summary>
		/// The first access creates one shared instance, and every later access returns that same
		/// object.
		/// </summary>
		public static ShelfBackendManager Current
		{ get
			{
				if (current == null)
				{
					current = new ShelfBackendManager();
				}
				return current;
			}
		}

		public ShelfBackendManager()
		{
			couponsWSuri = ShelfInstanceManager.GetConfigValue("shelf.backend.shelf.ws.coupons.uri");
			subscriptionsWSuri = ShelfInstanceManager.GetConfigValue("shelf.backend.shelf.ws.subscriptions.uri");
			appid = ShelfInstanceManager.GetConfigValue("shelf.id");
			apikey = "YOUR_API_KEY";
		}

		public bool GetRedeemCouponRequiresLogin()
		{
			return true;
		}
		public bool GetRedeemCouponRequiresCustomUI()
		{
			return false;
		}

		/// <summary>
		/// Posts the user to the user/authorizations endpoint of the coupons service and wraps each
		/// returned SKU string in a ProductAuth. Any failure is caught, including the exception
		/// thrown below for a non-success status, so the caller gets an empty list instead of an
		/// exception.
		/// </summary>
		public async Task<List<ProductAuth>> GetAuthorizations()
		{
			List<string> restorableSkus = new List<string>();

			if (String.IsNullOrEmpty(CurrentUser))
			{
				// cannot get subscriptions of a non registered user
				return new List<ProductAuth>(); // empty
			}

			string url = Path.Combine(couponsWSuri, "user", "authorizations");
			try
			{
				using (var client = new HttpClient())
				{
					var content = new FormUrlEncodedContent(new[]
					{
						new KeyValuePair<string, string>("apiKey", apikey),
						new KeyValuePair<string, string>("appid", appid),
						new KeyValuePair<string, string>("userId", CurrentUser)
					});

					var result = await client.PostAsync(url, content);

					if (!result.IsSuccessStatusCode)
					{
						// error
						throw new Exception(string.Format("coupons.getAuthorizations HTTP Error {0}", result.StatusCode));
					}

					string resultContent = await result.Content.ReadAsStringAsync();
					// The body must be a JSON array of strings; for example, ["a","b"] becomes two
					// ProductAuth entries.
					restorableSkus = JsonConvert.DeserializeObject<List<string>>(resultContent);
				}
			}
			catch (Exception)
			{
			}
			return restorableSkus.Select(sku => new ProductAuth(sku)).ToList();
		}

		public async Task<List<string>> RedeemCouponCode(string couponCode)
		{
			List<string> restorableSkus = new List<string>();

			if (String.IsNullOrEmpty(CurrentUser))
			{
				// cannot get subscriptions of a non registered user
				return restorableSkus; // empty
			}

			string url = Path.Combine(couponsWSuri, "coupon", "redeem");

			using (var client = new HttpClient())
			{
				var content = new FormUrlEncodedContent(new[]
				{
						new KeyValuePair<string, string>("apiKey", apikey),
						new KeyValuePair<string, string>("appid", appid),
						new KeyValuePair<string, string>("userId", CurrentUser),
						new KeyValuePair<string, string>("couponCode", couponCode)
					});

				var result = await client.PostAsync(url, content);
				// This is checked before the general success test, so a 403 returns an empty list
				// rather than throwing like other error statuses.
				if ((int)result.StatusCode == 403)
				{
					// 403 means coupon already redeemed, that is to say code is already redeemed
					return restorableSkus; //empty
				}

				if (!result.IsSuccessStatusCode)
				{
					// error
					throw new Exception(string.Format("coupons.redeemCouponCode HTTP Error {0}", result.StatusCode));
				}

				string resultContent = await result.Content.ReadAsStringAsync();
				// The SKUs go back to the caller unchanged, and unlike in GetAuthorizations, any
				// exception here reaches the caller.
				restorableSkus = JsonConvert.DeserializeObject<List<string>>(resultContent);
			}

			return restorableSkus;
		}

		public async Task SetItemPurchaseReceipt(CatalogItem item, string receipt)
		{
			if (String.IsNullOrEmpty(CurrentUser))
			{
				// cannot get subscriptions of a non registered user
				return;
			}

			string url = Path.Combine(couponsWSuri, "user", "receipt");

			using (var client = new HttpClient())
			{
				var content = new FormUrlEncodedContent(new[]
				{
						new KeyValuePair<string, string>("apiKey", apikey),
						new KeyValuePair<string, string>("appid", appid),
						new KeyValuePair<string, string>("userId", CurrentUser),
						new KeyValuePair<string, string>("sku", item.Sku),
						new KeyValuePair<string, string>("receipt", receipt)
					});

				// The response body is never read; only the status code decides whether the call
				// throws.
				var result = await client.PostAsync(url, content);

				if (!result.IsSuccessStatusCode)
				{
					throw new Exception(string.Format("user/receipt HTTP Error {0}", result.StatusCode));
				}
			}
		}

		/// <summary>
		/// Only the receipt is posted, with no user id, so this works without a login. It returns
		/// null on any failure, including a missing result object or expirytimemillis field.
		/// </summary>
		public async Task<DateTime?> GetSubscriptionExpirationFromReceipt(string receipt)
		{
			string url = Path.Combine(new string[] { subscriptionsWSuri, "private", "android", "subscription", "get" });

			try
			{
				using (var client = new HttpClient())
				{
					var content = new FormUrlEncodedContent(new[]
					{
						new KeyValuePair<string, string>("apiKey", apikey),
						new KeyValuePair<string, string>("subscriptionReceipt", receipt)
					});

					var result = await client.PostAsync(url, content);

					if (!result.IsSuccessStatusCode)
					{
						throw new Exception(string.Format("android/subscription/get HTTP Error {0}", result.StatusCode));
					}

					var content1 = await result.Content.ReadAsStringAsync();
					var o = JObject.Parse(content1);
					var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					// The field counts milliseconds since the Unix epoch in UTC; for example,
					// 86400000 gives 1970-01-02 00:00 UTC.
					DateTime expiry = epoch.AddMilliseconds(o.SelectToken("result").Value<double>("expirytimemillis"));
					return expiry;
				}
			}
			catch (Exception)
			{
				// error
				return null;
			}
		}
	}
}
