/*
 * Fetches a catalog item's payload, from a download or a local file, installs it into a per-item
 * folder, and downloads its cover images alongside. AttachToDownloader hooks download events so
 * that completion leads into ProcessFile, which moves a PDF into place or unzips any other format
 * into Payload-N, where N is the number taken in the constructor. Cover downloads run separately
 * into Covers-N and are tracked in CoverDownloaders. CheckProcessingCompletion finishes the
 * operation only once the payload is processed and that list is empty, while download or unzip
 * errors end it through StopWithError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using System.Threading.Tasks;
using XLabs.Ioc;
using XLabs.Serialization;
using PelreRel;

namespace ValroVan
{
    public abstract class CatalogOperationFetchItemBase : CatalogOperation
    {
        IFileBackgroundDownloader PayloadDownloader;
		IZipUtility PayloadUnzipper;
		bool PayloadProcessed;
		public readonly int PayloadVersion;

        /// <summary>
        /// Shares of the progress bar: a PDF spends all of it on downloading, other formats split
        /// it 0.7 for the download and 0.3 for the unzip (set in the constructor).
        /// </summary>
        double kDownloadPerc = 1.0;
		double kProcessPerc = 0.0;

		public string ItemFolder { get; protected set; }
		public string ItemPayloadFolderName { get; protected set; }

		public Dictionary<string, string> ItemCovers { get; protected set; } = new Dictionary<string, string>();

		/// <summary>
		/// Cover downloads still running; each is removed on completion or error, and finishing
		/// waits until the list is empty.
		/// </summary>
		List<IFileDownloader> CoverDownloaders = new List<IFileDownloader>();

		public override string ErrorTitle
		{
			get { return string.Format(LocalizedStrings.ErrorFetchingX, Item.Title); }
		}

		public ulong BytesDone { get; private set; }

		public override ulong RequiredBytes
		{
			get
			{
				if (Item is null || Item.FileSizeMB <= 0) // Zero or less means size unknown. Return 0 to avoid false problems about not enough storage.
					return 0;
				// Reserves 2.5 times the file size minus what has already arrived: 40 MB gives
				// 104,857,600 bytes, and after 10 MiB it drops to 94,371,840.
				return (ulong)(Item.FileSizeMB * (1024 * 1024) * 2.5 - BytesDone);
			}
		}

		public CatalogOperationFetchItemBase(CatalogItem item) : base(item)
        {
            Status = States.Ready;

            ItemFolder = Path.Combine(CatalogManager.LibraryCatalog.LibraryFolder, Item.Id);

			PayloadUnzipper = Resolver.Resolve<IZipUtility>();

            PayloadVersion = CatalogManager.LibraryCatalog.GetUniquePayloadNumber();

            if (item.PayloadFormat != CatalogItem.PayloadFormats.PDF)
            {
                kDownloadPerc = 0.7;
                kProcessPerc = 0.3;
            }
        }

        public override async void Run()
        {
            base.Run();

            // base.Run announces Starting, then the state moves straight to RunningUnstoppable;
            // subclasses set any later state after calling this.
            Status = States.RunningUnstoppable;
        }

		protected override void OnAddedToQueue()
        {
            Notifications.SendMessage(Notifications.Message.CatalogItemStatusChanged, Item.Id, Notifications.MessageParameters.Empty);
        }

        protected void AttachToDownloader(IFileBackgroundDownloader downloader)
        {
            PayloadDownloader = downloader;
            PayloadDownloader.DownloadError += (s, error) =>
                {
                    // With under 100 MB free, a download error is reported as lack of space
                    // instead of the raw error text.
                    if (FileManager.GetAvailableSystemDiskSpace() < kLowDiskSpaceThreshold)
						StopWithError(LocalizedStrings.InsufficientSpacePleaseMakeRoom);
                    else
                        StopWithError($"Download Error: {error}");
                    PayloadDownloader = null;

                    try
                    {
                        Analytics.Current.TrackEvent("download_error", new Dictionary<string, string>() { {"itemId", Item.Id }, {"sku", Item.Sku }, { "format", Item.PayloadFormat } });
                    }
                    catch (Exception ) { }
                };
            PayloadDownloader.DownloadProgressChanged += (s, progress) =>
                {
                    BytesDone = (ulong)progress.BytesDone;
                    // Half of a non-PDF download gives 0.35; the text shows MiB to one decimal, so
                    // 5,767,168 of 41,943,040 bytes reads as 5.5 of 40.0 in the current culture's
                    // number format.
                    SetProgress(progress.BytesDone / (double)progress.BytesTotal * kDownloadPerc,
                        string.Format(LocalizedStrings.XofYMB, ((Math.Round(progress.BytesDone / (double)(1024 * 1024) * 10) / 10).ToString("0.0", App.CurrentCulture.NumberFormat)), (Math.Round(progress.BytesTotal / (double)(1024 * 1024) * 10) / 10).ToString("0.0", App.CurrentCulture.NumberFormat)), frequent: true);
                };
            PayloadDownloader.DownloadCompleted += (s, e) =>
                {
                    PayloadDownloader = null;

                    try
                    {
                        Analytics.Current.TrackEvent("download_completed", new Dictionary<string, string>() { {"itemId", Item.Id }, {"sku", Item.Sku }, { "format", Item.PayloadFormat } });
                    }
                    catch (Exception ex)
                    {
                        Analytics.Current.TrackError(ex, new Dictionary<string, string>() { { "Description", "Trying to track DownloadItem" }, { "CatalogItemId", CatalogItemId } });
                    }

                    // The destination is read through the captured parameter, because the field
                    // was set to null above.
                    ProcessFile(downloader.Destination);
                };
        }

		protected void DownloadCoverImages(Dictionary<string, string> dict)
		{
			// Covers go to Covers-N with a subfolder for each non-empty language key; an empty key
			// puts the file directly in Covers-N, named after the last URL segment.
			var coversFolder = Path.Combine(ItemFolder, $"Covers-{PayloadVersion}");
			FileManager.CreateDirectory(coversFolder);
			foreach (var pair in dict)
			{
				var language = pair.Key;
				var url = pair.Value;
				var filename = Path.GetFileName(url);

				string coverDownloadFile;

				if (string.IsNullOrEmpty(language))
                    coverDownloadFile = Path.Combine(coversFolder, filename);
				else
				{
					var langCoversFolder = Path.Combine(coversFolder, language);
					FileManager.CreateDirectory(langCoversFolder);

					coverDownloadFile = Path.Combine(langCoversFolder, filename);
				}

				var coverDownloader = DownloadManager.MakeFileDownloader();
				CoverDownloaders.Add(coverDownloader);
				// A failed cover leaves the list without adding an entry to ItemCovers, so it
				// doesn't hold back completion.
				coverDownloader.DownloadError += async (s, error) =>
					{
						CoverDownloaders.Remove(coverDownloader);
						await CheckProcessingCompletion();
					};
				coverDownloader.DownloadCompleted += async (s, e) =>
					{
						CoverDownloaders.Remove(coverDownloader);
						// Stores the path relative to ItemFolder: with ItemFolder /lib/a,
						// /lib/a/Covers-3/en/c.jpg becomes Covers-3/en/c.jpg.
						ItemCovers.Add(language, coverDownloadFile.Replace(ItemFolder + "/", ""));
						await CheckProcessingCompletion();
					};

				coverDownloader.DownloadFileAsync(url, coverDownloadFile);
			}
		}

		const ulong kLowDiskSpaceThreshold = 100*1024*1024; // below 100 MB free we consider it "low" enough to show a special error message instead

		protected void ProcessFile(string payloadDownloadFile)
        {
			// Downloading is over: the bar jumps to the download share and the state becomes
			// unstoppable, so TryStop returns false from here on.
			SetProgress(progress: kDownloadPerc, progressMessage: LocalizedStrings.InstallingEllipsis, frequent: false);
            Status = States.RunningUnstoppable;

            // An existing item folder is emptied except for this operation's Covers-N folder,
            // which cover downloads may already be filling.
            if (FileManager.DirectoryExists(ItemFolder))
				FileManager.ClearDirectory(ItemFolder, new List<string> { $"Covers-{PayloadVersion}" });
			else
				FileManager.CreateDirectory(ItemFolder);

            ItemPayloadFolderName = $"Payload-{PayloadVersion}";
            var payloadFolder = Path.Combine(ItemFolder, ItemPayloadFolderName);

            if (Item.PayloadFormat == CatalogItem.PayloadFormats.PDF)
            {
				// A PDF needs no unpacking: it is moved as payload.pdf into an emptied or new
				// Payload-N folder, and the payload counts as processed at once.
				if (FileManager.DirectoryExists(payloadFolder))
					FileManager.ClearDirectory(payloadFolder);
				else
					FileManager.CreateDirectory(payloadFolder);

                FileManager.MoveFile(payloadDownloadFile, Path.Combine(payloadFolder, "payload.pdf"));

                SetProgress(1.0, "", false);
                PayloadProcessed = true;
                CheckProcessingCompletion();
            }
			else
			{
                string payloadUnzipFolder = payloadFolder;

				// On error, StopWithError picks its message by free space, and the downloaded zip
				// is then deleted, just as on success.
				PayloadUnzipper.Error += (s, error) =>
					{
						if (FileManager.GetAvailableSystemDiskSpace() < kLowDiskSpaceThreshold)
							StopWithError(LocalizedStrings.InsufficientSpacePleaseMakeRoom);
						else
							StopWithError($"Unzip Error: {error}");
						if (FileManager.FileExists(payloadDownloadFile))
							FileManager.DeleteFile(payloadDownloadFile);
						PayloadUnzipper = null;
					};
				// Unzip progress fills the remaining share: halfway through the zip gives 0.7 +
				// 0.3 × 0.5 = 0.85.
				PayloadUnzipper.ProgressChanged += (s, progress) => SetProgress(kDownloadPerc + progress * kProcessPerc, LocalizedStrings.InstallingEllipsis, frequent: true);
				PayloadUnzipper.Completed += async (s, e) =>
					{
						FileManager.DeleteFile(payloadDownloadFile);

						SetProgress(1.0, "", false);
						PayloadUnzipper = null;

						PayloadProcessed = true;
						await CheckProcessingCompletion();
					};

				if (FileManager.DirectoryExists(payloadUnzipFolder))
					FileManager.DeleteDirectory(payloadUnzipFolder);

				PayloadUnzipper.UnZipFileAsync(payloadDownloadFile, payloadUnzipFolder);
            }
		}

		protected async Task CheckProcessingCompletion()
		{
			// A stopped or failed operation is already Finished, so late cover callbacks return
			// here instead of finalizing it.
			if (Status == States.Finished)
				return;

			if (PayloadProcessed && CoverDownloaders.Count == 0)
			{
				// both the Payload and the images are done
				await CatalogManager.LibraryCatalog.FinalizeFetchedItem(this);

				// Success is set only after the catalog has finalized the item.
				CompletedSuccessfully();
			}
		}

		public override bool TryStop()
		{
			if (!base.TryStop())
				return false;

			// Cancels an attached download, then finishes the operation as a failure with a null
			// message.
			if (PayloadDownloader != null)
				PayloadDownloader.CancelAsync();
			PayloadDownloader = null;
			StopWithError(null);

			return true;
		}
    }
}
