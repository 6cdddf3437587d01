/*
 * In-process publish/subscribe hub: callers register a handler for a message type, optionally tied
 * to one sender object, and SendMessage invokes every matching handler with the sender and a
 * parameter bag. The subscription list is static and guarded by one lock. SendMessage copies the
 * matches under the lock and runs the handlers outside it, by default queued onto the main thread.
 * Init discards every subscription.
 */
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ValroVan
{
    public static class Notifications
    {
        public enum Message
        {
            CatalogItemStatusChanged,
            CatalogOperationStatusChanged,
            CatalogOperationProgressChanged,
            LoginStatusChanged,
            LocalizationChanged,
            CatalogItemsAuthorizationsChanged,
            CatalogItemAdded,
            CatalogItemRemoved,
            ViewerOpened,
            ViewerClosed
        }

        private struct Subscription
        {
            public readonly Message Message;
            public readonly object Object;
            public readonly System.Action<object, MessageParameters> Action;
            public readonly bool CallActionOnMainThread;
            public Subscription(Message targetMessage, object targetMessageObject, System.Action<object, MessageParameters> action, bool callActionOnMainThread)
            {
                Message = targetMessage;
                Object = targetMessageObject;
                Action = action;
                CallActionOnMainThread = callActionOnMainThread;
            }
        }

        /// <summary>
        /// Values is created on the first Set, so Empty and default hold no dictionary. Copies made
        /// after the first Set share the same dictionary.
        /// </summary>
        public struct MessageParameters
        {
            private Dictionary<string, object> Values;
            public static MessageParameters Empty => new MessageParameters();
            public void Set<Tkey, Tvalue>(Tkey key, Tvalue value)
            {
                if (Values == null)
                {
                    Values = new Dictionary<string, object>();
                }
                // Keys are stored by ToString, so an enum key such as Message.ViewerOpened is
                // stored as "ViewerOpened". Setting the same key twice throws, because Add rejects
                // duplicates.
                Values.Add(key.ToString(), value);
            }
            public Tvalue Get<Tkey, Tvalue>(Tkey key)
            {
                try
                {
                    // Returns default when nothing was ever Set (the null Values throws and the
                    // exception is caught), when the key is missing, or when the stored value
                    // cannot be cast to Tvalue.
                    return Values.TryGetValue(key.ToString(), out object o) ? (Tvalue)o : default(Tvalue);
                }
                catch { return default(Tvalue); }
            }
        }

        
        /// <summary>
        /// Subscriptions made through Subscribe, each paired with its subscribing object
        /// </summary>
        private static List<System.Tuple<object, Subscription>> Subscriptions = new List<System.Tuple<object, Subscription>>();
        private static readonly object SubscriptionsLock = new object();
        public static void Init()
        {
            lock (SubscriptionsLock)
                Subscriptions = new List<System.Tuple<object, Subscription>>();
        }

        public static void Subscribe(object subscribingObject, Message targetMessage, object targetMessageObject, System.Action<object, MessageParameters> subscribingObjectAction, bool callActionOnMainThread = true)
        {
            // A new subscription is ignored when this subscriber already has one for the message
            // and either no target is given or the targets are the same reference. A handler
            // therefore cannot be replaced without Unsubscribe first.
            lock (SubscriptionsLock)
            if (Subscriptions.Where(t => t.Item1 == subscribingObject && t.Item2.Message == targetMessage && (targetMessageObject == null || t.Item2.Object == targetMessageObject)).FirstOrDefault() == null)
                Subscriptions.Add(new System.Tuple<object, Subscription>(subscribingObject, new Subscription(targetMessage,
                                                                                                           targetMessageObject,
                                                                                                           subscribingObjectAction,
                                                                                                           callActionOnMainThread)));
        }
        public static void Unsubscribe(object subscribingObject, Message targetMessage, object targetMessageObject = null)
        {
            lock (SubscriptionsLock)
            {
            // A null target removes all of this subscriber's subscriptions for the message,
            // whatever object they were tied to.
            var matchingSubscriptions = Subscriptions.Where(t => t.Item1 == subscribingObject && t.Item2.Message == targetMessage && (targetMessageObject == null || t.Item2.Object == targetMessageObject)).ToList();

            if (matchingSubscriptions == null || matchingSubscriptions.Count == 0)
                return;
            foreach (var s in matchingSubscriptions)
                Subscriptions.Remove(s);
            }
        }

        public static void SendMessage(Message targetMessage, object targetMessageObject, MessageParameters targetMessageParameters = default)
        {
            List<System.Tuple<object, Subscription>> subscriptions;
            // A null sent object reaches every subscriber of the message, and a subscription with
            // no object receives every send; otherwise objects are compared with Equals, unlike
            // the reference checks in Subscribe. For example, LoginStatusChanged sent with a
            // catalog reaches subscriptions tied to that catalog and those with no object.
            lock (SubscriptionsLock)
                subscriptions = Subscriptions.Where(t => t.Item2.Message == targetMessage && (targetMessageObject == null || t.Item2.Object == null || t.Item2.Object.Equals(targetMessageObject))).ToList();
            if (subscriptions == null || subscriptions.Count == 0)
                return;
            // The loop runs over the snapshot, so subscribing or unsubscribing inside a handler
            // does not change this send.
            foreach (var s in subscriptions)
            {
                if (s.Item2.CallActionOnMainThread)
                {
                    // Main-thread handlers are queued and may run after SendMessage returns; the
                    // others run synchronously on the caller's thread, in subscription order.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        s.Item2.Action.Invoke(targetMessageObject, targetMessageParameters);
                    });
                }
                else
                {
                    s.Item2.Action.Invoke(targetMessageObject, targetMessageParameters);
                }
            }
        }
    }
}
