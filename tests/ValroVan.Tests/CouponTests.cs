using System.Linq;
using StandIn;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class CouponTests
    {
        readonly AppFixture app;

        public CouponTests(AppFixture app) => this.app = app;

        [Fact]
        public void RedeemedCouponIsAnAuthorizationOnTheServerWhileTheLicenceCheckStaysInForce()
        {
            app.SignUp(AccountSteps.NewEmail(), "pass");
            try
            {
                int start = app.Screen.Length;
                Host.QueueAnswer("STORIES");
                app.TapMenuItem(LocalizedStrings.RedeemCouponCode);
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("[alert] answer")));

                // The server granted the coupon's SKU to the user ...
                var authorizations = app.OnMain(() => CouponsManager.GetAuthorizations());
                Assert.Equal(new[] { "seldemex.epub.stories" }, authorizations.Select(a => a.Sku));
                // ... but no licence can be signed without the app's key, so the item stays locked.
                Assert.False(authorizations[0].IsValid());
                Assert.Equal(CatalogItem.Status.Locked, app.OnMain(() => CatalogManager.GetItemStatus("epub-stories")));
                Assert.Contains(app.Screen.Skip(start), line => line.StartsWith("[alert] " + LocalizedStrings.Error));

                // A code is granted once per user; then it is refused as invalid, like an unknown one.
                foreach (var code in new[] { "STORIES", "NO-SUCH-CODE" })
                {
                    start = app.Screen.Length;
                    Host.QueueAnswer(code);
                    app.TapMenuItem(LocalizedStrings.RedeemCouponCode);
                    app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("[alert] answer")));
                    Assert.Contains(app.Screen.Skip(start), line => line.Contains(LocalizedStrings.InvalidCouponCode));
                }
            }
            finally
            {
                app.DeleteAccount();
            }
        }

        [Fact]
        public void RedeemingACouponAsksToLogInFirst()
        {
            app.TapMenuItem(LocalizedStrings.RedeemCouponCode);
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() != null);

            int start = app.Screen.Length;
            Assert.True(app.LogIn("reader@example.com", "reader123"));
            app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("[prompt] " + LocalizedStrings.RedeemCouponCode)));
            app.LogOut();
        }
    }
}
