using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class WalkthroughTests
    {
        readonly AppFixture app;

        public WalkthroughTests(AppFixture app) => this.app = app;

        static Button DefaultAction => AppFixture.FindAll<Button>(Application.Current.MainPage.Navigation.ModalStack.Last()).Last();

        [Fact]
        public void WalkthroughInTheAppLanguageAdvancesToItsLastSlideThenCloses()
        {
            var path = Path.Combine(Path.GetTempPath(), "walkthrough-" + Guid.NewGuid() + ".json");
            var theme = "\"theme\": { \"background-color\": \"#FFFFFF\", \"indicators-color\": \"#333333\" }";
            File.WriteAllText(path, "[ { \"language-code\": \"xx\", " + theme + ", \"slides\": [ { \"title\": \"Solo\" } ] },"
                + " { \"language-code\": \"en\", " + theme + ", \"slides\": [ { \"title\": \"One\" }, { \"title\": \"Two\" } ] } ]");
            try
            {
                Task shown = null;
                app.OnMain(() => { shown = WalkthroughsManager.Current.DisplayWalkthroughAsync(path, false); });
                app.WaitUntil(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is WalkthroughPage);

                Assert.Equal(LocalizedStrings.Next, app.OnMain(() => DefaultAction.Text));
                app.OnMain(() => ((IButtonController)DefaultAction).SendClicked());
                Assert.Equal(LocalizedStrings.Start, app.OnMain(() => DefaultAction.Text));
                app.OnMain(() => ((IButtonController)DefaultAction).SendClicked());

                app.WaitUntil(() => shown.IsCompleted);
                Assert.Empty(app.OnMain(() => Application.Current.MainPage.Navigation.ModalStack));
                Assert.True(app.OnMain(() => WalkthroughsManager.Current.GetWalkthroughAlreadyDisplayed(path)));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
