using System.Collections.Generic;
using System.Linq;
using ShelfCmsServer;
using StandIn;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class LibraryTests
    {
        readonly AppFixture app;

        public LibraryTests(AppFixture app) => this.app = app;

        ShelfLibraryContainerPage OpenLibrary()
        {
            app.TapMenuItem(LocalizedStrings.Library);
            app.WaitUntil(() => AppFixture.Shown<ShelfLibraryContainerPage>() != null);
            return app.OnMain(() => AppFixture.Shown<ShelfLibraryContainerPage>());
        }

        /// <summary>Taps the library's tab showing a page of type T, as its tab bar does.</summary>
        T ShowTab<T>(ShelfLibraryContainerPage library) where T : ShelfPage
        {
            var page = app.OnMain(() => library.Children.OfType<T>().First());
            app.OnMain(() => library.CurrentPage = page);
            app.WaitUntil(() => AppFixture.WebView(page)?.Data != null);
            return page;
        }

        [Fact]
        public void DeviceTabListsInstalledItemsCloudTabWhatCanBeRestoredAndAnItemIsRemoved()
        {
            const string itemId = "embed-map";
            bool wasInstalled = app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(itemId));
            app.Install(itemId);
            var library = OpenLibrary();
            try
            {
                var device = ShowTab<ShelfLibraryDevicePage>(library);
                app.WaitUntil(() => AppFixture.WebView(device).Data.Contains("data-DetailLink=\"" + itemId + "\""));

                // Nothing is restorable: no licence can be signed without the app's key.
                var cloud = ShowTab<ShelfLibraryCloudPage>(library);
                app.WaitUntil(() => AppFixture.WebView(cloud).Data.Contains(LocalizedStrings.LibraryIsEmpty));

                device = ShowTab<ShelfLibraryDevicePage>(library);
                Host.QueueAnswer(LocalizedStrings.RemoveFromLibrary);
                Host.QueueAnswer(LocalizedStrings.RemoveFromLibrary);
                app.Tap(device, "OpenItemMenu", itemId);
                app.WaitUntil(() => !CatalogManager.LibraryCatalog.IsItemAvailable(itemId));
                app.WaitUntil(() => { lock (AppFixture.WebView(device).EvaluatedJavascript) return AppFixture.WebView(device).EvaluatedJavascript.Any(j => j.StartsWith("ValroVan.updateItemDisplay(\"" + itemId + "\",\"Downloadable\"")); });
            }
            finally
            {
                app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync());
            }
            if (wasInstalled)
                app.Install(itemId);
        }

        [Fact]
        public void ItemWithdrawnFromTheCatalogLeavesTheDeviceTabOnceRemoved()
        {
            const string itemId = "embed-map";
            bool wasInstalled = app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(itemId));
            app.Install(itemId);
            ItemData withdrawn = null;
            int withdrawnIndex = 0;
            var references = new List<(SectionData Section, int Index)>();
            app.Server.Publish(data =>
            {
                withdrawn = data.Item(itemId);
                withdrawnIndex = data.Items.IndexOf(withdrawn);
                data.Items.Remove(withdrawn);
                foreach (var section in data.Pages.SelectMany(p => p.Sections).Where(s => s.Items.Contains(itemId)))
                {
                    references.Add((section, section.Items.IndexOf(itemId)));
                    section.Items.Remove(itemId);
                }
            });
            try
            {
                SyncCatalog();
                var library = OpenLibrary();
                try
                {
                    // Still on the device from the library's own data, then gone for good.
                    var device = ShowTab<ShelfLibraryDevicePage>(library);
                    app.WaitUntil(() => AppFixture.WebView(device).Data.Contains("data-DetailLink=\"" + itemId + "\""));
                    Host.QueueAnswer(LocalizedStrings.RemoveFromLibrary);
                    Host.QueueAnswer(LocalizedStrings.RemoveFromLibrary);
                    app.Tap(device, "OpenItemMenu", itemId);
                    app.WaitUntil(() => !AppFixture.WebView(device).Data.Contains("data-DetailLink=\"" + itemId + "\""));
                    Assert.Null(app.OnMain(() => CatalogManager.GetItem(itemId)));
                }
                finally
                {
                    app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync());
                }
            }
            finally
            {
                app.Server.Publish(data =>
                {
                    data.Items.Insert(withdrawnIndex, withdrawn);
                    foreach (var reference in references)
                        reference.Section.Items.Insert(reference.Index, itemId);
                });
                SyncCatalog();
            }
            if (wasInstalled)
                app.Install(itemId);
        }

        void SyncCatalog()
        {
            int start = app.Screen.Length;
            app.TapMenuItem(LocalizedStrings.SynchronizeCatalog);
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("web view loads: file:")));
        }

        [Fact]
        public void NewVersionsAreListedUnderUpdatesOnceCheckedAndUpdateAllFetchesThem()
        {
            var itemIds = new[] { "html-notes", "pdf-guide" };
            foreach (var itemId in itemIds)
                app.Install(itemId);
            app.Server.Publish(data => { foreach (var itemId in itemIds) data.Item(itemId).Version++; });
            var library = OpenLibrary();
            try
            {
                var updates = ShowTab<ShelfLibraryUpdatesPage>(library);
                Assert.Contains(LocalizedStrings.NoUpdatesAvailable, app.OnMain(() => AppFixture.WebView(updates).Data));

                // Checking reloads the catalog and shows the library's updates again.
                app.Tap(updates, "CheckForLibraryUpdates");
                app.WaitUntil(() => AppFixture.Shown<ShelfLibraryContainerPage>() is ShelfLibraryContainerPage shown && shown != library);
                updates = app.OnMain(() => AppFixture.Shown<ShelfLibraryUpdatesPage>());
                app.WaitUntil(() => AppFixture.WebView(updates)?.Data?.Contains("updateAllLibrary") == true);
                var html = app.OnMain(() => AppFixture.WebView(updates).Data);
                Assert.All(itemIds, itemId => Assert.Contains("data-DetailLink=\"" + itemId + "\"", html));

                app.Tap(updates, "UpdateAllLibrary");
                app.WaitUntil(() => CatalogManager.GetUpdatableItemsIds().Count == 0 && CatalogManager.GetCurrentOperations().Count == 0);
                Assert.All(itemIds, itemId => Assert.True(app.OnMain(() => CatalogManager.GetItem(itemId).LibraryVersionNumber) > 1));
            }
            finally
            {
                app.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync());
            }
        }
    }
}
