using System.IO;
using System.Linq;
using Plugin.PushNotification;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class PushTests
    {
        readonly AppFixture app;

        public PushTests(AppFixture app) => this.app = app;

        [Fact]
        public void TokenFromThePushServiceIsRegisteredWithTheBackendForThisDevice()
        {
            PushNotificationManager.GiveToken("push-token-1");

            var state = Path.Combine(app.Server.DataFolder, "state.json");
            app.WaitUntil(() => File.ReadAllText(state).Contains("push-token-1"));
            var tokens = System.Text.Json.JsonDocument.Parse(File.ReadAllText(state)).RootElement.GetProperty("PushTokens");
            var entry = tokens.GetProperty(app.OnMain(() => DeviceManager.DeviceId));
            Assert.Equal("push-token-1", entry.GetProperty("Token").GetString());
            Assert.Equal("and", entry.GetProperty("Platform").GetString());
            Assert.Equal("push-token-1", app.OnMain(() => PushNotificationsManager.Token));
        }

        [Fact]
        public void StartIsRecordedForAnalytics()
        {
            var events = Microsoft.AppCenter.Analytics.Analytics.Events;
            app.WaitUntil(() => { lock (events) return events.Any(e => e.Name == "app_open"); });
            lock (events)
                Assert.Equal("com.valrovan.shelf", events.First(e => e.Name == "launched").Properties["packageName"]);
            lock (Firebase.Analytics.FirebaseAnalytics.GetInstance(null).Events)
                Assert.Contains(Firebase.Analytics.FirebaseAnalytics.GetInstance(null).Events, e => e.Name == "launched");
        }
    }
}
