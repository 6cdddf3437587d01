/*
 * Fetches an item by taking over a download already under way: Run attaches to the given
 * downloader and keeps the operation stoppable while the download lasts. Cover downloads start
 * only when the remote catalog is available.
 */
using System.Net.Http;

namespace ValroVan
{
    public class CatalogOperationFetchItemFromExistingDownload: CatalogOperationFetchItemBase
    {
        IFileBackgroundDownloader CurrentDownloader;
        
        public CatalogOperationFetchItemFromExistingDownload(CatalogItem item, IFileBackgroundDownloader downloader) : base(item)
        {
            CurrentDownloader = downloader;
        }

        public async override void Run()
        {
            base.Run();

            AttachToDownloader(CurrentDownloader);

            Status = CatalogOperation.States.RunningStoppable;

			if (CatalogManager.RemoteCatalog != null && CatalogManager.RemoteCatalog.IsAvailable)
			{
				var covers = CatalogManager.RemoteCatalog.GetItemLocalizedMetadata(Item.Id, CatalogItem.LocalizableProperties.LocalizedCoverImages);
				DownloadCoverImages(covers);
			}
        }
    }
}
