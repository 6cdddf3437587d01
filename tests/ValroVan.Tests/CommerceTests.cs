using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.InAppBilling;
using StandIn;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class CommerceTests
    {
        readonly AppFixture app;

        public CommerceTests(AppFixture app) => this.app = app;

        [Fact]
        public void BuyingSubscribingAndRestoringWithUnpaidBillingGrantNothing()
        {
            // Buying asks to log in first; once logged in the purchase goes to the store, which
            // answers unpaid, so nothing is downloaded.
            app.Tap("ActionLinkClicked", "pdf-premium");
            app.WaitUntil(() => AppFixture.Shown<ShelfLoginPage>() != null);
            app.SignUp(AccountSteps.NewEmail(), "pass");
            try
            {
                app.WaitUntil(() => CatalogManager.GetCatalogItemCurrentOperation("pdf-premium") == null);
                Assert.Equal(CatalogItem.Status.Purchasable, app.OnMain(() => CatalogManager.GetItemStatus("pdf-premium")));
                Assert.False(app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable("pdf-premium")));

                // The subscription screen offers both periods; subscribing is not paid either.
                app.TapMenuItem(LocalizedStrings.ManageSubscription);
                app.WaitUntil(() => AppFixture.Shown<ShelfModernSubscriptionView>() != null);
                var options = app.OnMain(() => ((ShelfSubscriptionViewModel)AppFixture.Shown<ShelfModernSubscriptionView>().BindingContext).Options);
                Assert.Equal(new[] { "com.elratia.shelf.subscription12", "com.elratia.shelf.subscription" }, options.Select(o => o.Sku));
                int start = app.Screen.Length;
                app.OnMain(() => AppFixture.FindAll<Button>(AppFixture.Shown<ShelfModernSubscriptionView>()).First(b => b.Text == LocalizedStrings.Subscribe).SendClicked());
                app.WaitUntil(() => app.Screen.Skip(start).Count(line => line.StartsWith("loading")) == 2);

                // Restoring from the same screen finds nothing to restore.
                start = app.Screen.Length;
                app.OnMain(() =>
                {
                    var restore = AppFixture.FindAll<Label>(AppFixture.Shown<ShelfModernSubscriptionView>()).SelectMany(l => (IEnumerable<Span>)l.FormattedText?.Spans ?? Enumerable.Empty<Span>()).First(s => s.Text == LocalizedStrings.RestorePurchases);
                    ((TapGestureRecognizer)restore.GestureRecognizers[0]).SendTapped(null);
                });
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.Contains(LocalizedStrings.RestorePurchasesNothingToRestore)));
                Assert.Null(app.OnMain(() => AppFixture.Shown<ShelfModernSubscriptionView>()));
                Assert.False(app.OnMain(() => SubscriptionsManager.Current.IsSubscriptionActive()));
            }
            finally
            {
                app.DeleteAccount();
            }
        }

        [Fact]
        public void StorePricesOfTheSubscriptionsAreShownOnceTheCatalogIsSynchronized()
        {
            InAppBillingImplementation.Products.Add((ItemType.Subscription, new InAppBillingProduct { ProductId = "com.elratia.shelf.subscription12", LocalizedPrice = "€59.99", CurrencyCode = "EUR", MicrosPrice = 59990000 }));
            InAppBillingImplementation.Products.Add((ItemType.Subscription, new InAppBillingProduct { ProductId = "com.elratia.shelf.subscription", LocalizedPrice = "€5.99", CurrencyCode = "EUR", MicrosPrice = 5990000 }));
            try
            {
                int start = app.Screen.Length;
                app.TapMenuItem(LocalizedStrings.SynchronizeCatalog);
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("web view loads: file:")));
                app.TapMenuItem(LocalizedStrings.ManageSubscription);
                app.WaitUntil(() => AppFixture.Shown<ShelfModernSubscriptionView>() != null);

                // The yearly price comes with its monthly equivalent.
                var options = app.OnMain(() => ((ShelfSubscriptionViewModel)AppFixture.Shown<ShelfModernSubscriptionView>().BindingContext).Options);
                Assert.Equal(new[] { "€59.99 (€5.00 per month) after 7 day trial", "€5.99 per month after 7 day trial" }, options.Select(o => o.DisplayDescription));
                app.OnMain(() => Application.Current.MainPage.Navigation.PopAsync());
            }
            finally
            {
                InAppBillingImplementation.Products.Clear();
            }
        }

        [Fact]
        public void PaidPurchaseReachesTheBackendWhileTheLicenceCheckStaysInForce()
        {
            var purchase = new InAppBillingPurchase { ProductId = "seldemex.pdf.premium", TransactionIdentifier = "test-" + Guid.NewGuid(), TransactionDateUtc = DateTime.UtcNow, State = PurchaseState.Purchased };
            InAppBillingImplementation.Products.Add((ItemType.InAppPurchase, new InAppBillingProduct { ProductId = purchase.ProductId, LocalizedPrice = "€ 2,99", CurrencyCode = "EUR", MicrosPrice = 2990000 }));
            InAppBillingImplementation.Owned.Add((ItemType.InAppPurchase, purchase));
            app.SignUp(AccountSteps.NewEmail(), "pass");
            try
            {
                int start = app.Screen.Length;
                app.Tap("ActionLinkClicked", "pdf-premium");
                app.WaitUntil(() => app.Screen.Skip(start).Any(line => line.StartsWith("[alert] answer")));

                // The receipt was stored with the backend, which now holds the SKU for the user ...
                var authorizations = app.OnMain(() => CouponsManager.GetAuthorizations());
                Assert.Contains("seldemex.pdf.premium", authorizations.Select(a => a.Sku));
                // ... while the app cannot sign the item's licence without its key: nothing is downloaded.
                Assert.Contains(app.Screen.Skip(start), line => line.StartsWith("[alert] " + string.Format(LocalizedStrings.ErrorFetchingX, "Premium Guide")));
                Assert.False(app.OnMain(() => CatalogManager.LibraryCatalog.IsItemAvailable("pdf-premium")));
            }
            finally
            {
                InAppBillingImplementation.Products.Clear();
                InAppBillingImplementation.Owned.Clear();
                app.DeleteAccount();
            }
        }
    }
}
