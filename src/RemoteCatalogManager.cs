/*
 * Abstract base for catalog managers backed by a remote source. It declares link, localized
 * metadata, payload URL, purchase receipt, authorization, SKU mapping and push notification
 * operations for subclasses to implement. Authorization receipts live in each catalog item's
 * preferences under the "auth" key, and the two clearing methods work on that key. Licensing key,
 * app update and maintenance checks have default answers that report nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValroVan
{
    public abstract class RemoteCatalogManager : CatalogManager
    {
        public bool IsAvailable { get; protected set; }
        public bool IsLoadedFromNetwork { get; protected set; }

        public abstract List<CatalogLink> GetLinks();
        public abstract Dictionary<string, string> GetItemLocalizedMetadata(string itemId, CatalogItem.LocalizableProperties key);        
        public abstract Task<string> GetItemPayloadDownloadUrl(CatalogItem item);        
        public abstract Task SetItemPurchaseReceipt(CatalogItem item, string receipt, string customStore = null);        
        public abstract Task SetPurchaseReceipt(string sku, string label, string receipt, bool isSubscription, string customStore = null);        
        public virtual void ClearRestorableItems()
        {
            // Passes the "auth" key to RemoveCatalogItemsPreferencesKeys, dropping stored receipts
            // for items regardless of their locked state.
            RemoveCatalogItemsPreferencesKeys("auth");
        }        
        public virtual void ClearLockedRestorableItems(List<string> excludeList = null)
        {
            // A null exclude list is treated as empty.
            if (excludeList == null)
                excludeList = new List<string>();
            var items = GetAllItemsFromCatalog(false);
            foreach (var item in items)
            {
                var itemSku = item.Sku;               
                // Only locked items that are not excluded and have a non-empty receipt are
                // blanked, and blanking sets the preference to "" rather than removing it.
                if (item.Locked && !excludeList.Contains(itemSku) && !String.IsNullOrEmpty(GetCatalogItemPreference(itemSku, "auth")))
                    SetCatalogItemPreference(itemSku, "auth", "");
            }
        }
        public abstract List<string> GetItemsSkus();        
        public abstract Task<bool> SetPushNotificationsEnabled(bool value, string token);
        public abstract Task<List<ProductAuth>> GetAuthorizations();
        public abstract List<CatalogItemMetadataKey> GetItemMetadataKeys();
        public abstract string GetItemIdForSku(string sku);
        public virtual string GetLicensingKey()
        {
            return null;
        }
        public virtual Task<(bool AvailableVersion, Version AvailableVersionNumber, string AvailableVersionURL, bool AvailableVersionMandatory)> CheckForAppUpdate()
        {
            // The default reports no update available, with a null version and URL and no
            // mandatory flag.
            return Task.FromResult((false, (Version)null, (string)null, false));
        }
        public virtual bool CheckForMaintenance(out string maintenanceMessage)
        {
            // The default reports no maintenance and sets the message to null.
            maintenanceMessage = null;
            return false;
        }
    }
}
