/*
 * Describes the choices offered on a subscription wall and the fields asked for at signup. Each
 * SubscriptionOption rebuilds its label and price description on every read. The label comes from
 * the period and the localized strings. The description comes from prices that CatalogManager
 * returns for the Sku. App.CustomActions hooks can replace either result. If anything throws while
 * building, the text built so far is returned. SignupMeta only carries a field's key, label, value
 * kind, keyboard and mandatory flag.
 */
using System;
using Plugin.InAppBilling;
using Xamarin.Essentials;

namespace ValroVan {
	// =================================================================================
	// Configuration for the subscriptions wall
	// =================================================================================

	public class SubscriptionOption
	{
		// Properties set when building instance

		public SubscriptionPeriod Period { get; set; }
		public string Sku { get; set; }

		// Properties computed when building instance

		public string DisplayName {
			// Nothing is cached, so a change to Period or to the localized strings shows up on the
			// next read.
			get { return GetOptionLabel(); }
		}

		public string DisplayDescription {
			get { return GetOptionDescription(); }
		}

		public string LocalizedPrice { get; set; }
		public bool IsSelected { get; set; }
		public bool IsSuggested { get; set; }
		
		// Helper messages

		private string GetOptionLabel() {
			SubscriptionOption option = this;
			string optionLabel = "";

            // A period not matched by any case below gets an empty label before the hook runs.
            try {
                switch (option.Period) {
                    case SubscriptionPeriod.OneWeek:
                        optionLabel = LocalizedStrings.OneWeek ?? "";
                        break;

                    case SubscriptionPeriod.OneMonth:
                        optionLabel = LocalizedStrings.OneMonth ?? "";
                        break;

                    case SubscriptionPeriod.TwoMonths:
                        // XMonths is a format string that takes the month count. If it is null,
                        // String.Format throws and the catch returns the empty label.
                        optionLabel = String.Format(LocalizedStrings.XMonths, "2") ?? "";
                        break;

                    case SubscriptionPeriod.ThreeMonths:
                        optionLabel = String.Format(LocalizedStrings.XMonths, "3") ?? "";
                        break;

                    case SubscriptionPeriod.SixMonths:
                        optionLabel = String.Format(LocalizedStrings.XMonths, "6") ?? "";
                        break;

                    case SubscriptionPeriod.OneYear:
                        optionLabel = LocalizedStrings.OneYear ?? "";
                        break;

                    default:
                        optionLabel = "";
                        break;
                }

				// The hook receives the option and the default label, and its return value
				// replaces the label entirely. If the hook throws, the default label is returned
				// instead.
				if (App.CustomActions.GetSubscriptionOptionLabel != null)
				{
					return App.CustomActions.GetSubscriptionOptionLabel(this, optionLabel);
				} 
				else
				{
					return optionLabel;
				}
            }
            catch (Exception) {
                return optionLabel;
            }
		}

		private string GetOptionDescription() {
			SubscriptionOption option = this;
			string optionDescription = "";

			try {
				// Both lookups pass only the Sku and a price tag. The Monthly tag asks for a
				// per-month price, which may come back empty.
				string priceTotalFormatted = CatalogManager.GetItemLocalizedPrice(null, null, option.Sku, PriceTags.Default);
				string priceMonthlyFormatted = CatalogManager.GetItemLocalizedPrice(null, null, option.Sku, PriceTags.Monthly);

				// With no monthly price, only the total is shown. A one-month option shows its
				// total through the per-month format. Longer periods give the total followed by
				// the monthly price in brackets, e.g. "T (XPerMonth of M)".
				if (string.IsNullOrEmpty(priceMonthlyFormatted))
				{
					optionDescription = priceTotalFormatted;
				} 
				else if (option.Period == SubscriptionPeriod.OneMonth)
				{
					optionDescription = String.Format(LocalizedStrings.XPerMonth, priceTotalFormatted) ?? "";
				} 
				else
				{
					optionDescription = priceTotalFormatted + " (" + String.Format(LocalizedStrings.XPerMonth, priceMonthlyFormatted) + ")";
				}

				// As with the label, the hook's result replaces the built description, and an
				// exception returns the description built up to that point.
				if (App.CustomActions.GetSubscriptionOptionDescription != null)
				{
					return App.CustomActions.GetSubscriptionOptionDescription(this, optionDescription);
				} 
				else
				{
					return optionDescription;
				}
            }
            catch (Exception) {
                return optionDescription;
            }
		}
	}
	
	public class SignupMeta
	{
		// Properties set when building instance

		public string Key { get; set; }
		public string Label { get; set; }
		/// <summary>
		/// These defaults make a field an optional string unless the builder sets otherwise.
		/// </summary>
		public MetaKind Kind { get; set; } = MetaKind.String;
		public bool Mandatory { get; set; } = false;
		public string GroupLabel { get; set; }
		public Xamarin.Forms.Keyboard Keyboard { get; set; }

		public enum MetaKind
		{
			String,
			Boolean,
			Number
		}
	}
}
