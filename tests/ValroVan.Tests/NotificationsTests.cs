using System.Collections.Generic;
using ValroVan;
using Xunit;

namespace ValroVan.Tests
{
    public class NotificationsTests
    {
        [Fact]
        public void SubscriptionForOneSenderIgnoresOtherSenders()
        {
            var item = new object();
            var other = new object();
            var received = new List<object>();
            Notifications.Subscribe(this, Notifications.Message.CatalogOperationProgressChanged, item, (o, p) => received.Add(o), callActionOnMainThread: false);

            Notifications.SendMessage(Notifications.Message.CatalogOperationProgressChanged, other, Notifications.MessageParameters.Empty);
            Notifications.SendMessage(Notifications.Message.CatalogOperationProgressChanged, item, Notifications.MessageParameters.Empty);
            Notifications.Unsubscribe(this, Notifications.Message.CatalogOperationProgressChanged, null);
            Notifications.SendMessage(Notifications.Message.CatalogOperationProgressChanged, item, Notifications.MessageParameters.Empty);

            Assert.Equal(new[] { item }, received);
        }
    }
}
