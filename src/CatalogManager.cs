using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.IO;
using AndroidX.Preference;
using AndroidApp = Android.App.Application;
using Android.Content;


namespace ValroVan
{
    public abstract class CatalogManager
    {
		private static RemoteCatalogManager _remoteCatalog = null;
		private static LibraryCatalogManager _libraryCatalog = null;

		protected static List<CatalogOperation> Operations = new List<CatalogOperation>();
		private static CatalogItemsPreferences CatalogItemsPreferences = null;

		/// <summary>
		/// Gets whether a catalog is created via a remote service rather than being the local one.
		/// </summary>
		public abstract bool IsRemote { get; }

		public abstract CatalogPage GetRootPage();

		public abstract CatalogPage GetPage(string pageId);

		protected abstract CatalogItem GetItemFromCatalog(string itemId);

		public abstract List<CatalogItem> GetAllItemsFromCatalog(bool onlyOnesVisibleInPages = false);

        /// <summary>
        /// Gets access to the remote catalog shared instance (i.e. the one that represents the remote server catalog)
        /// </summary>
        public static RemoteCatalogManager RemoteCatalog
        {
            get { return _remoteCatalog; }
            // This is write-once, so later assignments are ignored.
            set { if (_remoteCatalog == null) _remoteCatalog = value; } // we allow setting the value only once
        }

        /// <summary>
        /// Gets access to the default library catalog shared instance (i.e. the one that represents default library)
        /// </summary>
		public static LibraryCatalogManager LibraryCatalog
        {
            get { return _libraryCatalog; }
            // This is write-once, so later assignments are ignored.
            set { if (_libraryCatalog == null) _libraryCatalog = value; } // we allow setting the value only once
		}

		protected static bool LoggedIn { get; set; }

		private static List<string> TempRestorableSkus { get; set; } = new List<string>();


        #region Initialization

		/// <summary>
		/// Initialization method. Although the default library catalog will always be available, it is simpler to be able to
		/// access it using the static access interface through LibraryCatalog instead of using different instances all through
		/// the code, therefore we do the initialization once from the app.
		/// </summary>
		public static void InitWithLibrary(LibraryCatalogManager libraryCatalog)
        {
			LibraryCatalog = libraryCatalog;
			CatalogItemsPreferences = new CatalogItemsPreferences("CatalogItemsPreferences");
        }

        /// <summary>
        /// A copy is returned, so callers cannot change the priority order.
        /// </summary>
        public List<string> LocalizationsPriority { get => new List<string>(localizationsPriority.ToArray()); }

		public virtual string CurrentLocalization
		{
			get
			{
				if (localizationsPriority != null && localizationsPriority.Count > 0)
				{
					return localizationsPriority.ElementAt(0);
				}
				else
				{
					return "";
				}
			}
			// The chosen code goes first, but only if it is one of the defaults; the other
			// defaults follow in order. With no defaults, the value is used on its own.
			set
			{
				localizationsPriority = new List<string>();
				if (DefaultLocalizationsPriority == null || DefaultLocalizationsPriority.Count == 0)
				{
					localizationsPriority.Add(value);
				}
				else
				{
					if (DefaultLocalizationsPriority.Where((locCode) => locCode == value).FirstOrDefault() != null)
					{
						localizationsPriority.Add(value);
					}
					foreach (var locCode in DefaultLocalizationsPriority)
					{
						if (!locCode.Equals(value))
						{
							localizationsPriority.Add(locCode);
						}
					}
				}
			}
		}

		public string LoadErrorMessage { get; protected set; }

		protected List<CatalogLocalization> LocalizationsList = new List<CatalogLocalization>();
		protected List<string> localizationsPriority = new List<string>();
		protected List<string> DefaultLocalizationsPriority = new List<string>();

		public CatalogManager()
		{
			CurrentLocalization = "en";
		}

		public virtual async Task<bool> Load()
		{
			return true;
		}

		public virtual List<CatalogLocalization> GetAvailableLocalizations()
		{
			List<CatalogLocalization> locs = new List<CatalogLocalization>();

			foreach (CatalogLocalization locInfo in LocalizationsList)
			{
				locs.Add(locInfo);
			}

			return locs;
		}
		#endregion

		#region Item and Status Getters

		/// <summary>
		/// Gets a <see cref="CatalogItem"/> item, by prioritizing the remote catalog over then library.
		/// This will be the most accurate information on the item. If the parameter does not contain an ID, or the item does
		/// not exist in either catalog, then null is returned.
		/// This method accepts either an item identifier of an SKU (Stock Keeping Unit) identifier.
		/// </summary>
		public static CatalogItem GetItem(string itemId = null, string sku = null)
		{
			if (string.IsNullOrEmpty(itemId) && string.IsNullOrEmpty(sku))
			{
				return null;
			}

			CatalogItem remoteItem = null;
			if (RemoteCatalog != null && RemoteCatalog.IsAvailable)
			{
				if (string.IsNullOrEmpty(itemId) && !string.IsNullOrEmpty(sku))
				{
					itemId = RemoteCatalog.GetItemIdForSku(sku);
					if (string.IsNullOrEmpty(itemId))
						return null;
				}

				if (!string.IsNullOrEmpty(itemId))
				{
					remoteItem = RemoteCatalog.GetItemFromCatalog(itemId);
				}
			}
			CatalogItem libraryItem = null;

			// The operation lookup uses itemId as resolved above. When only a SKU was given and
			// the remote catalog is unavailable, itemId stays null, so nothing is found here or in
			// the library.
			CatalogOperation currentOperation = GetCatalogItemCurrentOperation(itemId);
			if (currentOperation != null)
			{
				// A queued operation's item takes priority over the library copy, so an item still
				// being installed is seen with its in-flight data.
				libraryItem = currentOperation.Item; // if there is a library operation, we take its item - it is a copy
			}

			if (libraryItem == null)
				libraryItem = LibraryCatalog.GetItemFromCatalog(itemId);

			// The remote item is preferred, but install date, payload format and, when offline,
			// the cover are taken from the library copy. The returned object is changed in place.
			CatalogItem preferredItem = remoteItem != null ? remoteItem : libraryItem;

			if (preferredItem == null)
				return null;

			if (libraryItem != null)
			{
				// Offline, the remote cover would fail to load, so the locally stored cover is
				// used instead.
				if (!DeviceManager.InternetAvailable)
					preferredItem.CoverImage = libraryItem.CoverImage;
				preferredItem.InstallDate = libraryItem.InstallDate;
				preferredItem.PayloadFormat = libraryItem.PayloadFormat;
			}
			else
			{
				preferredItem.InstallDate = null;
			}

			if (!string.IsNullOrEmpty(preferredItem.ProofId))
			{
				preferredItem.ProofInstalled = LibraryCatalog.IsItemAvailable(preferredItem.ProofId);
			}
			else
			{
				preferredItem.ProofInstalled = false;
			}

			// Both version numbers are set on the merged item so callers can compare remote and
			// installed versions. A missing side becomes 0.
			preferredItem.RemoteVersionNumber = remoteItem != null ? remoteItem.RemoteVersionNumber : 0;
			preferredItem.LibraryVersionNumber = libraryItem != null ? libraryItem.LibraryVersionNumber : 0;

			return preferredItem;
		}

		public static CatalogItem GetOriginalItem(CatalogItem item)
		{
			if (!string.IsNullOrEmpty(item?.OriginalId))
			{
				CatalogItem originalItem = GetItem(item.OriginalId);
				if (originalItem != null)
					item = originalItem;
			}

			return item;
		}

		public static CatalogItem GetItemProof(CatalogItem item)
		{
			if (string.IsNullOrEmpty(item?.ProofId))
				return null;
			return GetItem(item.ProofId);
		}

		/// <summary>
		/// Gets the current status for a <see cref="CatalogItem"/> item.
		/// When specifying an item, this method can accept IDs as well as Stock Keeping Unit identifiers.
		/// </summary>
		public static CatalogItem.Status GetItemStatus(string itemId, CatalogItem cachedItem = null, CatalogOperation cachedOperation = null)
		{
			CatalogItem item = null;
			// A cached operation is trusted without checking its id. If the item itself has no
			// operation, an operation on its proof also counts as in progress.
			CatalogOperation operation = cachedOperation ?? Operations.Where(o => o.CatalogItemId == itemId).FirstOrDefault();
			if (operation == null)
			{
				item = cachedItem ?? GetItem(itemId);
				if (item == null)
				{
					return CatalogItem.Status.Unknown;
				}
				if (!string.IsNullOrEmpty(item.ProofId))
				{
					operation = Operations.Where(o => o.CatalogItemId == item.ProofId).FirstOrDefault();
				}
			}

			if (operation != null)
			{
				if (operation.Stoppable)
				{
					return CatalogItem.Status.OperationInProgressStoppable;
				}
				return CatalogItem.Status.OperationInProgressUnstoppable;

			}

			if (item == null)
				item = cachedItem ?? GetItem(itemId);
			if (item == null)
				return CatalogItem.Status.Unknown;
			// An installed item is only Readable in strict login mode when it is public or
			// restorable. Otherwise it falls through to the restore, lock and price checks below.
			if (LibraryCatalog != null && LibraryCatalog.IsItemAvailable(itemId))
			{
				if (!LoginManager.StrictMode || item.IsPublic || IsItemRestorable(item))
				{
					return CatalogItem.Status.Readable;

				}
			}
			// Priority once nothing is running: Readable, then Restorable, Locked, Downloadable
			// (free), and Purchasable last.
			if (IsItemRestorable(item))
			{
				return CatalogItem.Status.Restorable;
			}
			if (item.Locked)
			{
				return CatalogItem.Status.Locked;
			}
			if (item.Free)
			{
				return CatalogItem.Status.Downloadable;
			}

			return CatalogItem.Status.Purchasable;
		}



		public static string GetItemDefaultActionLabel(CatalogItem.Status status, string itemId, CatalogItem cachedItem = null)
		{
			switch (status)
			{
				case CatalogItem.Status.Locked:
					return LocalizedStrings.UnlockItem;

				case CatalogItem.Status.Purchasable:
					// Using custom action implementations (like Plugin.InAppBilling) it is no longer possible to get price info
					// detached of the IO operations, so this method will always return a hardcoded string, since it can't afford to wait for an async parameter
					if (App.CustomActions.PurchaseItemFromPage != null)
					{
						return LocalizedStrings.Purchase;
					}
					string price = GetItemLocalizedPrice(itemId, cachedItem);
					if (!string.IsNullOrEmpty(price))
						return price;
					// With no cached price, the item is shown as coming soon rather than with an
					// empty label.
					return LocalizedStrings.ComingSoon;

				case CatalogItem.Status.Restorable:
					return LocalizedStrings.Download;

				case CatalogItem.Status.Downloadable:
					return LocalizedStrings.Download;

				case CatalogItem.Status.Readable:
					CatalogItem item = cachedItem ?? GetItem(itemId);
					if (item != null)
					{
						if (item.PayloadFormat == CatalogItem.PayloadFormats.XPUB || item.PayloadFormat == CatalogItem.PayloadFormats.SCEpubReader)
						{
							return LocalizedStrings.Read;
						}
						else if (item.PayloadFormat == CatalogItem.PayloadFormats.AudioPlaylist)
						{
							return LocalizedStrings.Listen;
						}
					}
					return LocalizedStrings.Open;

				case CatalogItem.Status.OperationInProgressStoppable:
					return LocalizedStrings.Stop;

				case CatalogItem.Status.OperationInProgressUnstoppable:
					var op = GetCatalogItemCurrentOperation(itemId);
					// A non-blank progress message from the operation replaces the Stop label.
					if (op != null && op.ProgressMessage != null && op.ProgressMessage.Trim().Length > 0)
					{
						return op.ProgressMessage;
					}
					else
					{
						return LocalizedStrings.Stop;
					}

				default:
					return "-";
			}
		}

		/// <summary>
		/// Useful hack to store a catalog item remote info locally while we wait for a purchase.
		/// This makes the item appear available in the shelf with the status Purchasable (because owning the item is not confirmed).
		/// This should be unnecessary for most cases but there can be rare situations that need this.
		/// </summary>
		protected static void SetCatalogItemCache(string itemId, CatalogItem item)
		{
			string serialized = null;
			if (item != null)
			{
				serialized = Newtonsoft.Json.JsonConvert.SerializeObject(item);
			}
			// Passing a null item stores null, which clears the cache entry for that item.
			SetCatalogItemPreference(itemId, "cache", serialized);
		}

		protected static CatalogItem GetCatalogItemCache(string itemId)
		{
			string serialized = GetCatalogItemPreference(itemId, "cache");
			if (string.IsNullOrEmpty(serialized))
			{
				return null;
			}
			try
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<CatalogItem>(serialized);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static List<string> GetRecentItemsIds()
		{
			List<string> ids = new List<string>();
			string idsSer = PreferencesManager.GetString("recentItems", "[]");
			try
			{
				// Trimming on read keeps the list within the configured size even if that size was
				// lowered after the list was saved. Any parse failure gives an empty list.
				int maxCount = App.Config.Shelf.UI.ShelfPage.RecentItemsCount;
				ids = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(idsSer);
				if (ids.Count > maxCount)
				{
					ids = ids.Take(maxCount).ToList();
				}
			}
			catch (Exception)
			{
				ids = new List<string>();
			}
			return ids;
		}

		public static void AddToRecentItems(CatalogItem item)
		{
			int maxCount = App.Config.Shelf.UI.ShelfPage.RecentItemsCount;
			List<string> currentIds = GetRecentItemsIds();

			// A proof is recorded as its original item. If the original cannot be resolved,
			// nothing is recorded, but the proof is still not written back.
			if (item?.IsProof == true)
			{
				// we are registering an access to the proof, but we should record the origin item instead
				// first, we have to take out the proof if it had been added before when it was accessed directly
				if (currentIds.Contains(item.Id))
				{
					currentIds.Remove(item.Id);
				}

				// now we redirect the operation to the original item
				item = GetItem(item.OriginalId);
			}

			if (item == null)
			{
				return;
			}

			string id = item.Id;
			// go through all ids - when we find a particular id that is already in the list, we remove it
			if (currentIds.Contains(id))
			{
				currentIds.Remove(id);
			}
			// if the list didn't already contain the id of this item, we insert it at the first position
			currentIds.Insert(0, id);
			// and then we also remove the last one if there are more ids than wanted
			// (because we couldn't insert duplicates)
			if (currentIds.Count > maxCount)
			{
				currentIds = currentIds.Take(maxCount).ToList();
			}

			PreferencesManager.SetString("recentItems", Newtonsoft.Json.JsonConvert.SerializeObject(currentIds));
		}

		protected static void SetCatalogItemPreference(string sku, string key, string value)
		{
			CatalogItemsPreferences.SetString(sku, key, value);
		}

		protected static string GetCatalogItemPreference(string sku, string key)
		{
			return CatalogItemsPreferences.GetString(sku, key);
		}

		protected static void RemoveCatalogItemsPreferencesKeys(string keyToRemove)
		{
			CatalogItemsPreferences.RemoveKeys(keyToRemove);
		}
		#endregion

		#region Operations

		/// <summary>
		/// Tries to register an operation in the queue to be executed. This method never executes the task, so we don't waste
		/// operations that should later be deferred.
		/// </summary>
		protected static bool TryAddOperation(CatalogOperation op)
		{
			// Only one fetch operation per item may be queued at a time; other operation kinds are
			// not checked here.
			CatalogOperation fetchOp = Operations.Where(o => o is CatalogOperationFetchItemBase && o.CatalogItemId == op.CatalogItemId).FirstOrDefault();
			if (fetchOp != null)
			{
				// a download for the same item is already registered. Check if it is the same one we were asked to include.
				// If it isn't, that means the volume url has changed in the remote catalog, so we must stop the previous operation and
				// continue ours. Otherwise, we return false.
				//
				if (fetchOp is CatalogOperationFetchItemFromUrl alreadyAddedDownload
					&& op is CatalogOperationFetchItemFromUrl newDownload
					&& !alreadyAddedDownload.PayloadDownloadUrl.Equals(newDownload.PayloadDownloadUrl))
				{
					if (!alreadyAddedDownload.TryStop())
						return false; // if we can't stop the previous operation, we can't continue

					// Clearing fetchOp lets the new download with the changed URL be queued once
					// the old one has stopped.
					fetchOp = null; // so the following check is not blocked
				}
			}

			if (fetchOp != null)
				return false;

			// We record the item description before executing the download
			if (op.Item != null)
			{
				// The item is cached under its id, the name of its download file, before the
				// download runs, so completed or orphaned downloads can still be matched to an item
				// if the catalog no longer has it.
				SetCatalogItemCache(op.Item.Id, op.Item);
			}
			Operations.Add(op);
			// The operation is told it is queued only after it is in Operations, so lookups from
			// that call already find it.
			op.WasAddedToQueue();

			return true;
		}

		public static bool TryRunOperations(List<CatalogOperation> ops, out string errorMessage, out string errorExplanation)
		{
			// Free disk space minus the bytes every queued operation still claims, so space
			// already reserved by running downloads is not counted twice. The values are unsigned,
			// so if queued operations claim more than is free the result stops at zero.
			ulong availableSpace = FileManager.GetAvailableSystemDiskSpace();
			foreach (var op in GetCurrentOperations())
			{
				availableSpace = availableSpace > op.RequiredBytes ? availableSpace - op.RequiredBytes : 0;
			}

			ulong requiredBytes = 0;
			foreach (var op in ops)
			{
				requiredBytes += op.RequiredBytes;
			}

			// The space check covers the whole batch: if the sum does not fit, no operation in the
			// list is queued. Example: 500 MB free, 200 MB already claimed, two new items of 200
			// MB each; 400 > 300, so both are refused and the shortfall shown is 100 MB.
			if (requiredBytes > 0 && availableSpace < requiredBytes)
			{
				errorMessage = LocalizedStrings.InsufficientSpaceForDownload;
				errorExplanation = string.Format(LocalizedStrings.InsufficientSpaceForDownloadExplanation, StringUtils.SizeString(requiredBytes - availableSpace));
				return false;
			}

			// Operations that TryAddOperation rejects (same item already being fetched) are
			// skipped without an error, and the method still returns true.
			foreach (var op in ops)
			{
				if (TryAddOperation(op))
				{
					op.Run();
				}
			}
			errorMessage = "";
			errorExplanation = "";
			return true;
		}

		public static bool TryRunOperation(CatalogOperation op, out string errorMessage, out string errorExplanation)
		{
			return TryRunOperations(new List<CatalogOperation> { op }, out errorMessage, out errorExplanation);
		}

		public static IEnumerable<string> ProcessCompletedDownloads(IEnumerable<string> completedDownloadsToProcess, out string errorMessage, out string errorExplanation, bool autoLaunch = false)
		{
			List<string> remainingDownloads = new List<string>();
			List<CatalogOperation> ops = new List<CatalogOperation>();

			// The following list should come from the general config file
			List<string> supportedExtensions = new List<string> { ".xpub", ".zmp", ".epub", ".zip" };

			// Auto-launch is only honoured when exactly one download completed, so several
			// finished files never open at once.
			if (completedDownloadsToProcess.Count() != 1)
				autoLaunch = false;

			foreach (var fullPath in completedDownloadsToProcess)
			{
				// The file name without its extension is taken as the item id, so a downloaded
				// file must be named after its item.
				string itemId = Path.GetFileNameWithoutExtension(fullPath);
				CatalogItem cachedItem = CatalogManager.GetItem(itemId);
				// if it doesn't exist in the current catalog, maybe the cache has it (this may be the case if the app is configured to be only charged from files)
				if (cachedItem == null)
				{
					cachedItem = GetCatalogItemCache(itemId);
				}

				// if it isn't in the catalog, but it is a file with an extension that we know, try to create a virtual item for the file
				if (cachedItem == null && Path.HasExtension(fullPath) && supportedExtensions.Contains(Path.GetExtension(fullPath)) && App.CurrentIdiom == App.Idiom.PubReader)
				{
					cachedItem = new CatalogItem(Path.GetFileName(fullPath), FileManager.GetSize(fullPath));
				}

				if (cachedItem != null)
				{
					try
					{
						CatalogOperationFetchItemFromFile op = new CatalogOperationFetchItemFromFile(cachedItem, fullPath);
						op.OpenAutomatically = autoLaunch;
						ops.Add(op);
					}
					catch (Exception)
					{
						// something wrong with the file that prevented the operation from being created. Delete the file so it doesn't keep bugging us out every time we launch the app
						try
						{
							FileManager.DeleteFile(fullPath);
						}
						catch (Exception)
						{
							// there is nothing we can do if the file can't be deleted
						}
					}
				}
				else
				{
					// Files with no known item go back to the caller so they can be retried later.
					remainingDownloads.Add(fullPath);
				}
			}

			// and then launch the ops
			if (ops.Count > 0)
			{
				if (!TryRunOperations(ops, out errorMessage, out errorExplanation))
				{
					// if we couldn't run all the operations, we keep the completed files (but we take them out of the list of ids to remove from TasksCrossPlatformService)
					// in case a later versio of the app can get the info about some of the volumes that are available now
					return remainingDownloads;
				}
			}
			// Success is reported with null messages here, while TryRunOperations uses empty
			// strings.
			errorMessage = null;
			errorExplanation = null;
			return remainingDownloads;
		}

		public static IEnumerable<IFileBackgroundDownloader> ProcessOrphanedDownloads(IEnumerable<IFileBackgroundDownloader> orphanedDownloadsToProcess)
		{
			List<IFileBackgroundDownloader> remainingOrphanedDownloads = new List<IFileBackgroundDownloader>();
			foreach (var downloader in orphanedDownloadsToProcess)
			{
				string itemId = Path.GetFileNameWithoutExtension(downloader.Destination);
				CatalogItem item = CatalogManager.GetItem(itemId);
				// if it doesn't exist in the current catalog, maybe the cache has it (this may be the case if the app is configured to be only charged from files)
				if (item == null)
				{
					item = CatalogManager.GetCatalogItemCache(itemId);
				}

				if (item != null)
				{
					CatalogOperationFetchItemFromExistingDownload op = new CatalogOperationFetchItemFromExistingDownload(item, downloader);
					if (TryAddOperation(op))
					{
						// The status change is announced before Run, so the UI shows the item as
						// in progress right away.
						Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, item.Id, Notifications.MessageParameters.Empty);
						op.Run();
					}
				}
				else
				{
					remainingOrphanedDownloads.Add(downloader);
				}
			}
			return remainingOrphanedDownloads;
		}

		public static CatalogOperation GetCatalogItemCurrentOperation(string itemid)
		{
			return Operations.Where(op => op.CatalogItemId == itemid).FirstOrDefault();
		}

		public static List<string> GetItemsBeingFetched()
		{
			List<string> items = new List<string>();
			foreach (var op in Operations)
			{
				if (op is CatalogOperationFetchItemBase)
				{
					// if it has an OriginalId, we will identify items with that id instead of the one which currently contains
					if (op.Item != null && !string.IsNullOrEmpty(op.Item.OriginalId))
					{
						items.Add(op.Item.OriginalId);
					}
					else
					{
						items.Add(op.CatalogItemId);
					}
				}
			}
			return items;
		}

		public static bool IsItemBeingFetched(string itemId)
		{
			foreach (var op in Operations)
			{
				if (op is CatalogOperationFetchItemBase && op.Item != null && op.Item.Id.Equals(itemId))
				{
					return true;
				}
			}
			return false;
		}

		public static IReadOnlyList<CatalogOperation> GetCurrentOperations()
		{
			return Operations;
		}

		public static void OperationCompleted(CatalogOperation op)
		{
			// The operation is removed first, so the following check only sees other operations
			// for the item.
			Operations.Remove(op);

			if (op.Item != null)
			{
				if (GetCatalogItemCurrentOperation(op.Item.Id) == null)
				{
					// this operation was the only one for this item, so we can clear the cache
					SetCatalogItemCache(op.Item.Id, null);
				}
				Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, op.Item.Id, Notifications.MessageParameters.Empty);
			}
			Notifications.SendMessage(Notifications.Message.CatalogOperationStatusChanged, null, Notifications.MessageParameters.Empty);
		}
		#endregion

		#region Purchases

		public static bool IsInAppPurchaseAvailable(string sku)
		{
			if (string.IsNullOrEmpty(sku))
				return false;
			string price = GetCatalogItemPreference(sku, "price");
			if (string.IsNullOrEmpty(price))
				return false;
			return true;
		}

		public static string GetItemLocalizedPrice(string itemId = null, CatalogItem cachedItem = null, string sku = null, PriceTags priceTag = PriceTags.Default)
		{
			// With an itemId, the SKU parameter is replaced by the item's SkuForIAP. An unknown
			// item returns null, while a missing SKU returns an empty string.
			if (itemId != null)
			{
				CatalogItem item = cachedItem ?? GetItem(itemId);
				if (item == null)
				{
					return null;
				}
				sku = item.SkuForIAP;
			}
			if (string.IsNullOrEmpty(sku))
			{
				return "";
			}
			string result = "";
			if (priceTag == PriceTags.Default)
			{
				result = GetCatalogItemPreference(sku, "price");
			}
			else if (priceTag == PriceTags.Monthly)
			{
				result = GetCatalogItemPreference(sku, "priceMonthly");
			}
			return result;
		}

		private static void SetItemLocalizedPrices(string sku, Dictionary<PriceTags, string> prices)
		{
			// Price tags missing from the store result are written as null, so stale cached prices
			// are cleared.
			if (prices.ContainsKey(PriceTags.Default))
			{
				SetCatalogItemPreference(sku, "price", prices[PriceTags.Default]);
			}
			else
			{
				SetCatalogItemPreference(sku, "price", null);
			}

			if (prices.ContainsKey(PriceTags.Monthly))
			{
				SetCatalogItemPreference(sku, "priceMonthly", prices[PriceTags.Monthly]);
			}
			else
			{
				SetCatalogItemPreference(sku, "priceMonthly", null);
			}
		}
		#endregion

		#region Restore (Authorizations)

		public static bool IsItemRestorable(CatalogItem item)
		{
			// Temporary SKUs, such as those from subscriptions, are kept only in memory and count
			// as restorable without any stored receipt.
			if (TempRestorableSkus.Contains(item.Sku))
			{
				return true;
			}
			string serAuth = GetCatalogItemPreference(item.Sku, "auth");
			return (!string.IsNullOrEmpty(serAuth) && new ProductAuth(item.Sku, serAuth).IsValid());
		}

		public static List<CatalogItem> GetRestorableItems()
		{
			List<CatalogItem> items = new List<CatalogItem>();
			if (RemoteCatalog == null)
			{
				return items;
			}

			foreach (var sku in RemoteCatalog.GetItemsSkus())
			{
				string serAuth = GetCatalogItemPreference(sku, "auth");
				if (TempRestorableSkus.Contains(sku) || (!string.IsNullOrEmpty(serAuth) && new ProductAuth(sku, serAuth).IsValid()))
				{
					string itemId = RemoteCatalog.GetItemIdForSku(sku);
					if (!string.IsNullOrEmpty(itemId))
					{
						CatalogItem item = RemoteCatalog.GetItemFromCatalog(itemId);
						if (item != null)
						{
							// we made sure that the temporary restorable skus are also included in psv_catalogitems table, but this shouldn't be an issue.
							// Just in case, however, we skip them if they are not, so we know they were added with TempRestorableSkus only.
							if (string.IsNullOrEmpty(item.OriginalId))
							{
								items.Add(item);
							}
						}
					}
				}
			}

			return items;
		}

		public static List<string> GetRestorableItemsIds()
		{
			return GetRestorableItems().Select(i => i.Id).ToList();
		}

		public static List<string> GetRestorableItemsSkus()
		{
			return GetRestorableItems().Select(i => i.Sku).ToList();
		}

		public static void SetProductAuthorization(ProductAuth auth, bool permanent = true)
		{
			if (permanent)
			{
				SetCatalogItemPreference(auth.Sku, "auth", auth.GetReceipt());
			}
			else
			{
				if (!TempRestorableSkus.Contains(auth.Sku))
					TempRestorableSkus.Add(auth.Sku);
			}
		}

		public static async Task UpdateRestorablesList()
		{
			// The temporary SKUs are rebuilt from scratch on every refresh, so subscriptions that
			// have lapsed stop counting.
			TempRestorableSkus.Clear();
			// Each backend is queried at most once. A login manager that queries through the
			// remote catalog marks it as already queried.
			List<object> QueriedBackends = new List<object>();
			var auths = new Dictionary<string, ProductAuth>();

			// first we query the login manager
			if (LoginManager.Current != null)
			{
				// we treat this as a special case, although if the "authorize" call is for a store, it may get collected twice thus slowing down
				// the method
				if (LoginManager.Current is ClassicLoginManager)
				{
					QueriedBackends.Add(((ClassicLoginManager)LoginManager.Current).Backend);
				}
				else
				{
					QueriedBackends.Add(LoginManager.Current);
				}

				if (LoginManager.Current.QueriesAuthorizationsFromRemoteCatalog && RemoteCatalog != null)
				{
					QueriedBackends.Add(RemoteCatalog);
				}

				// If the login manager's authorizations are queried, the remote catalog is not
				// asked again. The collected authorizations are merged by SKU.
				var loginAuths = await LoginManager.Current.GetAuthorizations();
				foreach (var auth in loginAuths)
				{
					AddOrUpdateProductAuthInDict(auth, auths);
				}
			}

			// then RemoteCatalog
			if (RemoteCatalog != null && !QueriedBackends.Contains(RemoteCatalog))
			{
				QueriedBackends.Add(RemoteCatalog);
				var catalogAuths = await RemoteCatalog.GetAuthorizations();
				foreach (var auth in catalogAuths)
				{
					AddOrUpdateProductAuthInDict(auth, auths);
				}
			}

			// then CouponsManager
			if (CouponsManager.Enabled && !QueriedBackends.Contains(CouponsManager.Backend))
			{
				QueriedBackends.Add(CouponsManager.Backend);
				var couponAuths = await CouponsManager.GetAuthorizations();
				foreach (var auth in couponAuths)
				{
					AddOrUpdateProductAuthInDict(auth, auths);
				}
			}

			// then Subscriptions
			if (SubscriptionsManager.Enabled && !QueriedBackends.Contains(SubscriptionsManager.Current))
			{
				QueriedBackends.Add(SubscriptionsManager.Current);
				var subsSkus = await SubscriptionsManager.Current.GetAuthorizations();
				foreach (var sku in subsSkus)
				{
					SetProductAuthorization(new ProductAuth(sku), permanent: false);
				}
			}

			// and, at this point, the temporary authorizations may also have been included if they were obtained
			// from SetProductAuthorization, but it doesn't matter - no sku will be duplicated

			foreach (var auth in auths.Values)
			{
				SetProductAuthorization(auth);
			}

			// Now, we check all the locked books that are available in the library: they can happen if they locked a volume before the app was updated and automatic
			// restoration is on, and then the plan of the user didn't change (in case of an user profile), so the app had no chance to include the missing authorization.
			// So this is just to not let the not authorized volumes sit there while they are now authorized.

			var behavior = App.Config.Shelf.Auth.LockedItems.Mode;
			if (RemoteCatalog != null)
			{
				if (behavior == ShelfAuthLockedItemsMode.Reset || behavior == ShelfAuthLockedItemsMode.ResetAndExpire)
				{
					if (DeviceManager.InternetAvailable)
					{
						// This only runs online and for Reset modes. Only permanent authorizations
						// are passed, not subscription SKUs.
						RemoteCatalog.ClearLockedRestorableItems(auths.Values.Select(auth => auth.Sku).ToList());
					}
				}
			}

			if (App.Config.Shelf.Auth.LockedItems.ClearDownloaded)
			{
				var installedItems = LibraryCatalog.GetInstalledItems(false);
				var itemsToRemove = installedItems.Where(item => {
					// Proofs are excluded. Items are deferred to this filter, so the status is
					// evaluated again when Count and the loop enumerate it.
					return !item.IsProof && GetItemStatus(item.Id, item) == CatalogItem.Status.Locked;
				});
				// Removal happens on a background task while a loading indicator is shown on the
				// main thread. The tcs makes this method wait until that work ends.
				if (itemsToRemove.Count() > 0)
				{
					var tcs = new TaskCompletionSource<bool>();
					Device.BeginInvokeOnMainThread(async () => {
						using (UIManager.Current.Loading("Updating Library..."))
						{
							await Task.Run(async () => {
								foreach (var item in itemsToRemove)
								{
									// we have to recheck, even if we did already because the installed items may not be refreshed
									if (LibraryCatalog.IsItemAvailable(item.Id))
									{
										LibraryCatalog.Remove(item.Id);
									}
								}
							});
						}
						tcs.SetResult(true);
					});
					await tcs.Task;
				}
			}
		}

		public static void AddOrUpdateProductAuthInDict(ProductAuth productAuth, Dictionary<string, ProductAuth> auths)
		{
			// For each SKU the entry with no expiration wins. Otherwise the latest expiration is
			// kept, compared as strings, which only sorts correctly if the formats sort lexically.
			if (auths.ContainsKey(productAuth.Sku) && !string.IsNullOrEmpty(productAuth.Expiration))
			{
				var existingAuth = auths[productAuth.Sku];
				if (string.IsNullOrEmpty(existingAuth.Expiration))
					return;
				if (string.Compare(productAuth.Expiration, existingAuth.Expiration) > 0)
				{
					// this one has a later expiration
					existingAuth.Expiration = productAuth.Expiration;
				}
			}
			else
			{
				auths[productAuth.Sku] = productAuth;
			}
		}
		#endregion

		#region Updates

		/// <summary>
		/// Gets the list of items that are available but not up to date (compared to the remote versions)
		/// </summary>
		public static List<CatalogItem> GetUpdatableItems()
		{
			List<CatalogItem> items = new List<CatalogItem>();
			if (RemoteCatalog == null || LibraryCatalog == null)
			{
				return items;
			}
			if (!RemoteCatalog.IsAvailable)
			{
				return items;
			}
			// In-progress statuses count so an update can be offered during operations. Locked or
			// restorable items are left out until their status changes.
			List<CatalogItem.Status> validStatuses = new List<CatalogItem.Status> {
				// it is not worn updating items in progress
				// but also, the new ones may be locked, so still not availablefor updates until something changes
				CatalogItem.Status.Readable,
				CatalogItem.Status.OperationInProgressStoppable,
				CatalogItem.Status.OperationInProgressUnstoppable
			};


			var installedItems = LibraryCatalog.GetInstalledItems(false);

			return installedItems.Where(i => i.UpdateAvailable && validStatuses.Contains(GetItemStatus(i.Id, i))).ToList();
		}

		public static List<string> GetUpdatableItemsIds()
		{
			List<string> ids = new List<string>();
			foreach (CatalogItem item in GetUpdatableItems())
			{
				if (item != null)
					ids.Add(item.Id);
			}
			return ids;
		}

		/// <summary>
		/// This should be used to cache prices or other IO-heavy, service-related data calculations, so that it can be obtained
		/// in the UI thread without blocking it with service calls.
		/// </summary>
		public static async Task CacheLocalizedPrices()
		{
			if (!DeviceManager.InternetAvailable)
			{
				return;
			}

			if (RemoteCatalog == null || !RemoteCatalog.IsAvailable)
			{
				return;
			}

			// Only paid or locked items need prices. Free, unlocked items are skipped to keep the
			// store query smaller.
			var items = RemoteCatalog.GetAllItemsFromCatalog().Where(x => !x.Free || x.Locked);
			var productsSkus = new List<string>();
			foreach (CatalogItem i in items)
			{
				productsSkus.AddRange(i.AllSkus);
			}

			if (SubscriptionsManager.Enabled)
			{
				productsSkus.AddRange(await SubscriptionsManager.Current.GetSubscriptionsSkus());
			}

			var prices = await NativeStoreManager.Current.GetProductsLocalizedPrices(productsSkus);
			if (prices != null)
			{
				foreach (var kvp in prices)
				{
					SetItemLocalizedPrices(kvp.Key, kvp.Value);
				}
			}
		}
		#endregion
	}
}
