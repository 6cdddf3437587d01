using System;
using System.Linq;
using System.Threading.Tasks;
using ShelfCmsServer;
using StandIn;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class BackendTests
    {
        readonly AppFixture app;

        public BackendTests(AppFixture app) => this.app = app;

        [Fact]
        public void ServerRefusesAWrongPasswordAndALockedPayloadWithoutAuthorization()
        {
            // A backend of its own, so the app's session is left alone.
            var backend = app.OnMain(() => new ShelfCmsBackend());

            Assert.Equal(LoginResultState.FailedWrongCredentials, app.OnMain(() => backend.Login("reader@example.com", "wrong")).State);
            Assert.False(backend.IsLoggedIn());
            var login = app.OnMain(() => backend.Login("reader@example.com", "reader123"));
            Assert.Equal(LoginResultState.Successful, login.State);
            Assert.Equal("demo", login.Profile.Tag);

            var locked = app.OnMain(() => CatalogManager.GetItem("epub-stories"));
            var error = Assert.ThrowsAny<Exception>(() => app.OnMain(() => backend.GetItemPayloadDownloadUrl(locked)));
            Assert.Contains("Forbidden", error.Message);
            var free = app.OnMain(() => CatalogManager.GetItem("pdf-guide"));
            Assert.StartsWith(app.Server.BaseUrl + "cdn/", app.OnMain(() => backend.GetItemPayloadDownloadUrl(free)));
            backend.Logout();
        }

        [Fact]
        public void CatalogsAppVersionKeysOfferAnUpdateOnlyWhenNewer()
        {
            void SetAppUpdateKeys(string version, bool mandatory) => app.Server.Publish(data =>
            {
                data.MetaKeys.RemoveAll(k => k.Name.StartsWith("app-"));
                if (version == null)
                    return;
                var qualifier = mandatory ? "app-mandatory-update-" : "app-update-";
                data.MetaKeys.Add(new MetaKeyData { Name = qualifier + "version-android", Label = new() { { "en", version }, { "it", version } } });
                data.MetaKeys.Add(new MetaKeyData { Name = qualifier + "url-android", Label = new() { { "en", "https://store.example/valrovan" }, { "it", "https://store.example/valrovan" } } });
            });
            string[] SyncCatalog()
            {
                int start = app.Screen.Length;
                app.TapMenuItem(LocalizedStrings.SynchronizeCatalog);
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("web view loads: file:")));
                return app.Screen.Skip(start).ToArray();
            }

            bool mandatoryUpdateShown = false;
            try
            {
                SetAppUpdateKeys("99.0", false);
                Host.QueueAnswer(LocalizedStrings.Update);
                var screen = SyncCatalog();
                Assert.Contains(screen, line => line.StartsWith("[confirm] " + LocalizedStrings.AppUpdateAvailable));
                Assert.Contains("browser opened (External): https://store.example/valrovan", screen);

                SetAppUpdateKeys("0.1", true);
                screen = SyncCatalog();
                Assert.DoesNotContain(screen, line => line.StartsWith("[") || line.StartsWith("browser"));

                SetAppUpdateKeys("99.0", true);
                mandatoryUpdateShown = true;
                int start = app.Screen.Length;
                app.TapMenuItem(LocalizedStrings.SynchronizeCatalog);
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("browser opened")));
                Assert.Contains(app.Screen.Skip(start), line => line.StartsWith("[alert] " + LocalizedStrings.AppMandatoryUpdateAvailable));
            }
            finally
            {
                // Without the keys, the reload that a mandatory update keeps starting ends on the shelf.
                int start = app.Screen.Length;
                SetAppUpdateKeys(null, false);
                if (mandatoryUpdateShown)
                    app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("web view loads: file:")));
            }
        }
    }
}
