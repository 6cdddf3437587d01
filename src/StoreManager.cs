/*
 * Maps classes to the SQLite tables named in their Table attributes: magazine_alt_code,
 * purchaseable_product, purchaseable_product_release and subscription. Each public property is one
 * column of its table.
 */
using System;
using SQLite;
using Android.Content.Res;

namespace ValroVan
{
	[Table("magazine_alt_code")]
	public class LanrovanSQLiteMagazineAltCode
	{
		[PrimaryKey]
		public int MagazineId { get; set; }

		[PrimaryKey]
		public string Context { get; set; }

		/// <summary>
		/// This is the only property without PrimaryKey, and it holds the value stored for one
		/// MagazineId and Context.
		/// </summary>
		public string Code { get; set; }
	}

	// common to all stores
	[Table("purchaseable_product")]
	public class LanrovanSQLitePurchaseableProduct
	{
		public string ProductSku { get; set; }
		public string Type { get; set; }
		public string Store { get; set; }
		public string ContentSKU { get; set; }
	}

	// common to all stores
	[Table("purchaseable_product_release")]
	public class LanrovanSQLitePurchaseableProductRelease
	{
		public string PurchaseableProductSku { get; set; }
		public string ContentSKU { get; set; }
		public string Type { get; set; }
		public string Store { get; set; }
		public bool Purchase { get; set; }
	}

	[Table("subscription")]
	public class LanrovanSQLiteSubscription
	{
		/// <summary>
		/// No property in this class carries PrimaryKey.
		/// </summary>
		public string Sku { get; set; }
		public string AppName { get; set; }
		public int Duration { get; set; }
		public string DurationUnit { get; set; }
		public string Magazine { get; set; }
		public string Name { get; set; }
		public string Store { get; set; }
		public bool Active { get; set; }
	}
}
