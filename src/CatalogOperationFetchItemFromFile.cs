using System.Net.Http;

namespace ValroVan
{
    /// <summary>
    /// Installs from a local file, so no download happens and no covers are fetched.
    /// </summary>
    public class CatalogOperationFetchItemFromFile: CatalogOperationFetchItemBase
    {
        string FilePath;

        public CatalogOperationFetchItemFromFile(CatalogItem item, string filePath) : base(item)
        {
            FilePath = filePath;
        }

        public async override void Run()
        {
            base.Run();

            ProcessFile(FilePath);
        }

        public override ulong RequiredBytes
        {
            get
            {
                if (Item is null || Item.FileSizeMB <= 0) // Zero or less means size unknown. Return 0 to avoid false problems about not enough storage.
                    return 0;
                // 1.5 times the size because nothing is downloaded; for example 10 MB needs
                // 15,728,640 bytes.
                return (ulong)(Item.FileSizeMB * (1024 * 1024) * 1.5);
            }
        }
    }
}
