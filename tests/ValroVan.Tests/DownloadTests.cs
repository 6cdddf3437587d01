using System.IO;
using System.Linq;
using StandIn;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class DownloadTests
    {
        readonly AppFixture app;

        public DownloadTests(AppFixture app) => this.app = app;

        [Theory]
        [InlineData("pdf-guide", "pdf", "payload.pdf")]
        [InlineData("html-notes", "HTML", "index.html")]
        public void ActionButtonDownloadsAndInstallsAFreeItem(string itemId, string format, string payloadFile)
        {
            app.Install(itemId);

            Assert.True(app.OnMain(() => CatalogManager.LibraryCatalog.GetInstalledItems(false).Exists(i => i.Id == itemId)));
            // The payload (sent as is, or unzipped), its format read from it, and the cover of each of the catalog's languages.
            Assert.True(File.Exists(Path.Combine(app.OnMain(() => CatalogManager.LibraryCatalog.GetItemPayloadFolder(itemId)), payloadFile)));
            Assert.Equal(format, app.OnMain(() => CatalogManager.GetItem(itemId).PayloadFormat));
            var itemFolder = app.OnMain(() => CatalogManager.LibraryCatalog.GetItemFolder(itemId));
            Assert.Equal(app.OnMain(() => CatalogManager.RemoteCatalog.GetAvailableLocalizations().Count), Directory.GetFiles(itemFolder, itemId + ".*.png", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void DownloadWithoutInternetIsRefusedAtOnce()
        {
            int start = app.Screen.Length;
            Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.None;
            try
            {
                // An item sold in-app, so that it is never installed here.
                app.Tap("ActionLinkClicked", "pdf-premium");
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("[alert] " + LocalizedStrings.NoInternetConnection)));
            }
            finally
            {
                Xamarin.Essentials.Connectivity.NetworkAccess = Xamarin.Essentials.NetworkAccess.Internet;
            }
            Assert.Null(app.OnMain(() => CatalogManager.GetCatalogItemCurrentOperation("pdf-premium")));
        }

        [Fact]
        public void DownloadStopsWhenTheSavedLoginCanNoLongerBeRestored()
        {
            const string itemId = "html-notes";
            var email = AccountSteps.NewEmail();
            app.SignUp(email, "first-pass");
            if (app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(itemId)))
                app.OnMain(() => CatalogManager.LibraryCatalog.Remove(itemId));
            // The password changes elsewhere and the session ends, so the saved login is refused.
            Assert.True(app.OnMain(() => ShelfCmsBackend.Current.EditPassword(email, "first-pass", "second-pass")));
            app.OnMain(() => ShelfCmsBackend.Current.Logout());
            int start = app.Screen.Length;

            app.Tap("ActionLinkClicked", itemId);

            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.PreviousLoginFailed)));
            System.Threading.Thread.Sleep(2000);
            Assert.False(app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(itemId)));
            Assert.Null(app.OnMain(() => LoginManager.CurrentUser));
        }

        /// <summary>A queued operation whose claim on the disk can grow, as a download's does when its size becomes known.</summary>
        sealed class Claim : CatalogOperation
        {
            public Claim(string id) : this(CatalogManager.GetItem(id)) { }
            public Claim(CatalogItem item) : base(item) { }
            public ulong Bytes = 1;
            public override ulong RequiredBytes => Bytes;
            public override string ErrorTitle => "";
            protected override void OnAddedToQueue() { }
        }

        [Fact]
        public void DownloadIsRefusedWhileQueuedOperationsClaimMoreThanIsFree()
        {
            // Items sold in-app, so that they are never fetched here.
            var queued = app.OnMain(() => new Claim("pdf-premium"));
            Assert.True(app.OnMain(() => CatalogManager.TryRunOperation(queued, out _, out _)));
            try
            {
                queued.Bytes = FileManager.GetAvailableSystemDiskSpace() + 1;
                var (run, message) = app.OnMain(() => (CatalogManager.TryRunOperation(new Claim("epub-stories"), out var error, out _), error));

                Assert.False(run);
                Assert.Equal(LocalizedStrings.InsufficientSpaceForDownload, message);
            }
            finally
            {
                app.OnMain(() => CatalogManager.OperationCompleted(queued));
            }
        }

        [Fact]
        public void DownloadLeftByAStoppedRunIsInstalledAtStartThoughTheCatalogNoLongerHasItsItem()
        {
            // An item the catalog no longer lists, whose id is not its SKU.
            var item = app.OnMain(() => Newtonsoft.Json.JsonConvert.DeserializeObject<CatalogItem>(Newtonsoft.Json.JsonConvert.SerializeObject(CatalogManager.GetItem("html-notes"))));
            item.Id = "withdrawn-notes";
            var queued = new Claim(item);
            Assert.True(app.OnMain(() => CatalogManager.TryRunOperation(queued, out _, out _)));
            // The run stops while the download is queued: its operations are gone, its preferences stay.
            app.OnMain(() => ((System.Collections.Generic.List<CatalogOperation>)CatalogManager.GetCurrentOperations()).Remove(queued));
            var downloaded = Path.Combine(Host.DataDirectory, item.Id + ".zip");
            File.Copy(Path.Combine(app.Server.DataFolder, "www", "payloads", "html-notes.zip"), downloaded, true);
            try
            {
                Assert.Empty(app.OnMain(() => CatalogManager.ProcessCompletedDownloads(new[] { downloaded }, out _, out _, false).ToList()));
                app.WaitUntil(() => CatalogManager.LibraryCatalog.IsItemAvailable(item.Id));
            }
            finally
            {
                app.WaitUntil(() => CatalogManager.GetCatalogItemCurrentOperation(item.Id) == null);
                app.OnMain(() => CatalogManager.LibraryCatalog.Remove(item.Id));
            }
        }

        [Fact]
        public void RunningDownloadShowsItsProgressOnThePageAndStopsWhenAsked()
        {
            const string itemId = "audio-songs";
            bool wasInstalled = app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(itemId));
            if (wasInstalled)
                app.OnMain(() => CatalogManager.LibraryCatalog.Remove(itemId));
            app.Server.HoldPayloads = true;
            try
            {
                app.Tap("ActionLinkClicked", itemId);
                app.WaitUntil(() => CatalogManager.GetCatalogItemCurrentOperation(itemId)?.Progress > 0);
                var progress = app.OnMain(() => CatalogManager.GetCatalogItemCurrentOperation(itemId).Progress);
                var shown = "ValroVan.updateItemProgressValue(\"" + itemId + "\"," + Newtonsoft.Json.JsonConvert.SerializeObject(progress) + ");";
                app.WaitUntil(() => { lock (AppFixture.ShelfWebView().EvaluatedJavascript) return AppFixture.ShelfWebView().EvaluatedJavascript.Contains(shown); });
                lock (app.OnMain(() => AppFixture.ShelfWebView()).EvaluatedJavascript)
                {
                    var js = app.OnMain(() => AppFixture.ShelfWebView()).EvaluatedJavascript;
                    // The first progress is shown at once, before the download reports any.
                    Assert.True(js.IndexOf("ValroVan.updateItemProgressValue(\"" + itemId + "\",0.0);") < js.IndexOf(shown));
                    Assert.Contains(js, j => j.StartsWith("ValroVan.updateItemDisplay(\"" + itemId + "\",\"OperationInProgressStoppable\",\"" + LocalizedStrings.Stop + "\""));
                }

                // Tapping the button again asks whether to stop, and stopping leaves nothing behind.
                Host.QueueAnswer(LocalizedStrings.Stop);
                app.Tap("ActionLinkClicked", itemId);
                app.WaitUntil(() => CatalogManager.GetCatalogItemCurrentOperation(itemId) == null);
            }
            finally
            {
                app.Server.HoldPayloads = false;
            }
            Assert.Equal(CatalogItem.Status.Downloadable, app.OnMain(() => CatalogManager.GetItemStatus(itemId)));
            app.WaitUntil(() => Directory.GetFiles(Host.DataDirectory, itemId + ".download", SearchOption.AllDirectories).Length == 0);
            if (wasInstalled)
                app.Install(itemId);
        }
    }
}
