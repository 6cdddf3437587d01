using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class DownloadTests
    {
        readonly AppFixture app;

        public DownloadTests(AppFixture app) => this.app = app;

        [Fact]
        public void ActionButtonDownloadsAndInstallsAFreeItem()
        {
            app.Install("pdf-guide");

            Assert.True(app.OnMain(() => CatalogManager.LibraryCatalog.GetInstalledItems(false).Exists(i => i.Id == "pdf-guide")));
        }
    }
}
