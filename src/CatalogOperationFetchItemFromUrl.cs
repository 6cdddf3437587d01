/*
 * Downloads a catalog item's payload straight from a given URL, without the purchase, login and
 * download-link steps used for remote catalog items. The constructor fills in any missing Id and
 * Title from the URL's file name and marks the item free. Run then hands the URL to a background
 * downloader and fetches a single cover image. Being added to the queue sends an item-added
 * notification, and stopping with an error sends an item-removed notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;


namespace ValroVan
{
	public class CatalogOperationFetchItemFromUrl : CatalogOperationFetchItemBase
	{
		public string PayloadDownloadUrl { get; private set; }

		public CatalogOperationFetchItemFromUrl(string payloadDownloadUrl, CatalogItem item)
			: base(item)
		{
			PayloadDownloadUrl = payloadDownloadUrl;
			if (string.IsNullOrEmpty(Item.Id))
			{
				Item.Id = Path.GetFileNameWithoutExtension(payloadDownloadUrl);
				// Every non-word character is removed, so a URL ending in "my-book v2.epub" gives
				// the Id "mybookv2" while the Title stays "my-book v2".
				Regex rgx = new Regex("[^\\w]");
				Item.Id = rgx.Replace(Item.Id, "");
			}
			if (string.IsNullOrEmpty(Item.Title))
			{
				Item.Title = Path.GetFileNameWithoutExtension(payloadDownloadUrl);
			}
			// The Sku always equals the Id, including an Id the caller supplied.
			Item.Sku = Item.Id;
			Item.ReleaseDate = DateTime.Now;
			Item.LastUpdate = DateTime.Now;
			Item.Free = true;
		}

		public override async void Run()
		{
			base.Run();

			var fileDownloader = DownloadManager.MakeFileBackgroundDownloader();
			AttachToDownloader(fileDownloader);
			fileDownloader.DownloadFileAsync(Item.Title, PayloadDownloadUrl, Item.Id + ".download", (long)(Item.FileSizeMB * 1024 * 1024));

			Status = States.RunningStoppable;

			// Immediately download non local cover images
			if (!string.IsNullOrEmpty(Item.CoverImage) && (Item.CoverImage != CatalogItem.DefaultCoverImageUrl))
			{
				Dictionary<string, string> imageUrls = new Dictionary<string, string>();
				imageUrls.Add("", Item.CoverImage);
				DownloadCoverImages(imageUrls);
			}
		}

		protected override void OnAddedToQueue()
		{
			Notifications.SendMessage(Notifications.Message.CatalogItemAdded, Item);
		}

		protected override void StopWithError(string errorMessage, string errorTitle = null)
		{
			base.StopWithError(errorMessage, errorTitle);
			Notifications.SendMessage(Notifications.Message.CatalogItemRemoved, Item);
		}
	}
}
