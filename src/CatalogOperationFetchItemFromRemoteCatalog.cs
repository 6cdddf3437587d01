using System;
using System.Collections.Generic;


namespace ValroVan
{
	/// <summary>
	/// Fetches a catalog item from the remote store, passing the format, connectivity, login,
	/// subscription and purchase checks before any download is started.
	/// </summary>
	public class CatalogOperationFetchItemFromRemoteCatalog : CatalogOperationFetchItemBase
	{
		public CatalogOperationFetchItemFromRemoteCatalog(CatalogItem item)
			: base(item)
		{
		}

		protected RemoteCatalogManager Catalog
		{
			get
			{
				return CatalogManager.RemoteCatalog;
			}
		}

		public override async void Run()
		{
			base.Run();

			// The operation cannot be stopped while login and purchase steps are in flight; it
			// only becomes stoppable once the download has been handed to the downloader.
			Status = States.RunningUnstoppable;
			// The first label is only a guess: an item that is already restorable never goes
			// through a purchase, so it shows the preparing text.
			if (!CatalogManager.IsItemRestorable(Item) && Item.InAppPurchase)
				SetProgress(0, LocalizedStrings.PurchasingEllipsis, frequent: false);
			else
				SetProgress(0, LocalizedStrings.PreparingDownloadEllipsis, frequent: false);

			// Unsupported formats are rejected before any network or login work, so the user is
			// never charged for content that cannot be opened.
			if (!ViewerManager.IsPayloadFormatSupported(Item.PayloadFormat))
			{
				StopWithError(string.Format(LocalizedStrings.ThisContentIsNotCompatibleWithThisVersionOfX, LocalizedStrings.AppTitle));
				return;
			}

			// Check current device online state
			if (!DeviceManager.InternetAvailable)
			{
				// Appears to be offline. (which means don't attempt login on a potentially offline device)
				StopWithError(LocalizedStrings.NoInternetConnection);
				return;
			}

			// The user must be logged-in if the user has logged in before and reopens the app.
			// We must do this to ensure that the user details have been fetched by the time we request the download.
			if (!string.IsNullOrEmpty(LoginManager.CurrentUser))
			{
				if (!LoginManager.Current.IsLoggedIn())
				{
					// Restoring the earlier session comes before the login-page check below, which
					// only looks at whether a current user name is set, not whether that user is
					// logged in.
					if (!await LoginManager.Current.LoginCurrentUser())
					{
						// If the previous user logged-in state fails then we cannot continue and will show a relevant message
						StopWithError(LocalizedStrings.PreviousLoginFailed);
						// If the login page is declined the operation ends as completed, not
						// failed, since the error has already been reported above.
						if (LoginManager.Mandatory && !await LoginManager.Current.DisplayLoginPageAsync())
						{
							CompletedSuccessfully();
							return;
						}
						return;
					}
				}
			}

			// Display login page only if login is mandatory or if a lock / iap requires login and user not logged in.
			if (((LoginManager.Mandatory || (Item.Locked && LoginManager.LoginRequired.GetLockedItems) || (Item.InAppPurchase && LoginManager.LoginRequired.InAppPurchases)) && string.IsNullOrEmpty(LoginManager.CurrentUser)) && !await LoginManager.Current.DisplayLoginPageAsync())
			{
				CompletedSuccessfully();
				return;
			}

			// Flag indicating whether or not to update restorables list before download
			bool resetRestorablesList = false;

			// Check whether expired content is being reset
			if (SubscriptionsManager.Enabled)
			{
				// The short-circuit skips the subscription update once a reset is already needed;
				// the order keeps the network call only where it can change the result.
				resetRestorablesList = resetRestorablesList || await SubscriptionsManager.Current.UpdateSubscriptionStatus();
			}

			// Get the selected locked item reset mode
			var lockedItemResetMode = App.Config.Shelf.Auth.LockedItems.Mode;
			// Both reset modes force a rebuild of the restorables list, so locked items are
			// checked against fresh rights rather than the cached list.
			resetRestorablesList = resetRestorablesList || lockedItemResetMode == ShelfAuthLockedItemsMode.Reset || lockedItemResetMode == ShelfAuthLockedItemsMode.ResetAndExpire;

			// If necessary, update the list of items which are not restorable
			if (resetRestorablesList)
				await CatalogManager.UpdateRestorablesList();

			// Try restoring purchase / authorization
			if (!CatalogManager.IsItemRestorable(Item))
			{
				if (Item.InAppPurchase)
				{
					try
					{
						if (!await NativeStoreManager.Current.CanMakePayments())
						{
							StopWithError(LocalizedStrings.PaymentsBlockedForUserOrDevice);
							return;
						}

						SetProgress(0, LocalizedStrings.PurchasingEllipsis, frequent: false);
						PurchaseInfo purchaseInfo = await NativeStoreManager.Current.PurchaseProduct(Item.SkuForIAP);
						// A missing or empty receipt is treated as a cancelled purchase: the
						// operation completes quietly and nothing is downloaded.
						if ((purchaseInfo == null) || (purchaseInfo.Receipt == null) || string.IsNullOrEmpty(purchaseInfo.Receipt))
						{
							CompletedSuccessfully();
							return;
						}

						// The receipt is stored before the local authorization is set, so a
						// failure here leaves the item unauthorized and is reported by the outer
						// catch.
						await Catalog.SetItemPurchaseReceipt(Item, purchaseInfo.Receipt);

						// Update the locally stored list of restorable items
						CatalogManager.SetProductAuthorization(new ProductAuth(Item.Sku), true);

						// Analytics failures are caught here so they cannot turn a finished
						// purchase into a failed download.
						try
						{                            
							Analytics.Current.TrackEvent(purchaseInfo.IsRestore ? "inapp_purchase_restore" : "inapp_purchase", new Dictionary<string, string> {
								{ "itemId", Item.Id },
								{ "sku", Item.Sku },
								{ "format", Item.PayloadFormat },
								{ "price", Item.LocalizedPrice },
							});
						}
						catch (Exception ex)
						{
							Analytics.Current.TrackError(ex, new Dictionary<string, string> {
								{ "Description", "Trying to track InAppPurchase" },
								{ "CatalogItemId", CatalogItemId },
							});
						}
					}
					catch (Exception ex)
					{
						StopWithError(ex.Message);
						return;
					}
				}
				else if (Item.Locked)
				{
					StopWithError(LocalizedStrings.ThisItemIsLocked);
					return;
				}
			}

			SetProgress(0, LocalizedStrings.PreparingDownloadEllipsis, frequent: false);

			// Get download URL.
			string payloadDownloadUrl = "";
			try
			{
				payloadDownloadUrl = await CatalogManager.RemoteCatalog.GetItemPayloadDownloadUrl(Item);
			}
			catch (Exception ex)
			{
				StopWithError(ex.Message);
				return;
			}

			if (string.IsNullOrEmpty(payloadDownloadUrl))
			{
				StopWithError("Error getting download link");
				return;
			}

			// Create downloader.
			var fileDownloader = DownloadManager.MakeFileBackgroundDownloader();
			AttachToDownloader(fileDownloader);

			// Start the download
			fileDownloader.DownloadFileAsync(Item.Title, payloadDownloadUrl, Item.Id + ".download", (long)(Item.FileSizeMB * 1024 * 1024));

			// Free, unlocked items are marked authorized once the download starts, unless strict
			// login mode asks for rights from the server only.
			if (!Item.Locked && !LoginManager.StrictMode)
			{
				CatalogManager.SetProductAuthorization(new ProductAuth(Item.Sku), true);
			}
			Status = States.RunningStoppable;

			// Immediately download non local cover images
			Dictionary<string, string> imageUrls = Catalog.GetItemLocalizedMetadata(Item.Id, CatalogItem.LocalizableProperties.LocalizedCoverImages);
			DownloadCoverImages(imageUrls);
		}

	}
}
