using System;
using System.Linq;
using System.Reflection;
using System.Timers;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class LifecycleTests
    {
        readonly AppFixture app;

        public LifecycleTests(AppFixture app) => this.app = app;

        // No day can pass in a test: the time the app went to sleep is moved back instead.
        static readonly FieldInfo SleepTime = typeof(App).GetField("sleepDateTime", BindingFlags.NonPublic | BindingFlags.Instance);

        // Nor can a week: the review prompt's timer is read, and made to fire.
        static Timer ReviewTimer => (Timer)typeof(App).GetProperty("AppReviewTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        void SleepAndResume(TimeSpan asleep)
        {
            app.OnMain(() => app.Activity.PerformPause());
            Assert.True(App.IsBackgrounded);
            app.OnMain(() => SleepTime.SetValue(Xamarin.Forms.Application.Current, DateTime.Now - asleep));
            app.OnMain(() => app.Activity.PerformResume());
            Assert.False(App.IsBackgrounded);
        }

        int PageLoads(int shown) => app.Screen.Skip(shown).Count(line => line.StartsWith("web view loads: file:"));

        [Fact]
        public void ResumeReloadsTheCatalogOnlyAfterADayAsleep()
        {
            var shown = app.Screen.Length;
            SleepAndResume(TimeSpan.FromHours(23));
            SleepAndResume(TimeSpan.FromHours(25));

            app.WaitUntil(() => PageLoads(shown) == 1);
            System.Threading.Thread.Sleep(200);
            Assert.Equal(1, PageLoads(shown));
            app.Tap("WindowLoad");
        }

        [Fact]
        public void ScreenIsKeptOnWhileADownloadRunsOrAReaderIsOpen()
        {
            app.Install("pdf-guide");
            var proof = app.OnMain(() => CatalogManager.GetItem("xpub-tour").ProofId);
            if (app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable(proof))) app.OnMain(() => CatalogManager.LibraryCatalog.Remove(proof));
            var shown = app.Screen.Length;

            // The sample's download, from the detail's sample button.
            app.OnMain(() => ((ShelfPage)UIManager.Current.RootPage).PerformProofDefaultAction(CatalogManager.GetItem("xpub-tour")));
            app.WaitUntil(() => CatalogManager.GetItemStatus(proof) == CatalogItem.Status.Readable && app.Screen.Skip(shown).Count(line => line.StartsWith("screen ")) == 2);
            Assert.Equal(new[] { "screen kept on", "screen may sleep" }, app.Screen.Skip(shown).Where(line => line.StartsWith("screen ")));
            app.OnMain(() => CatalogManager.LibraryCatalog.Remove(proof));

            shown = app.Screen.Length;
            app.Tap("WindowLoad");
            app.Tap("ActionLinkClicked", "pdf-guide");
            app.WaitUntil(() => app.Screen.Skip(shown).Contains("screen kept on"));
            Assert.NotNull(ViewerManager.CurrentViewer);
            app.OnMain(() => ViewerManager.CloseViewer(false));
            app.WaitUntil(() => app.Screen.Skip(shown).Contains("screen may sleep"));
        }

        [Fact]
        public void ReviewPromptComesAWeekAfterInstallAndIsAskedOnce()
        {
            SleepAndResume(TimeSpan.Zero);
            var delay = TimeSpan.FromMilliseconds(ReviewTimer.Interval);
            Assert.InRange(delay, TimeSpan.FromDays(7) - TimeSpan.FromMinutes(30), TimeSpan.FromDays(7) + TimeSpan.FromMinutes(15));

            var shown = app.Screen.Length;
            try
            {
                StandIn.Host.QueueAnswer("Yes");
                ReviewTimer.Interval = 1;
                app.WaitUntil(() => app.Screen.Skip(shown).Contains("[store review] review requested"));
                Assert.Contains("[confirm] : Do you like ValroVan? Please rate it. {Yes | No}", app.Screen.Skip(shown));

                SleepAndResume(TimeSpan.Zero);
                Assert.Null(ReviewTimer);
            }
            finally
            {
                app.OnMain(() => PreferencesManager.SetBoolean("PromptedForAppReview", false));
                SleepAndResume(TimeSpan.Zero);
            }
        }
    }
}
