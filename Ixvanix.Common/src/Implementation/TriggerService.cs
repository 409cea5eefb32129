/*
 * Sends triggers to subscribers on two channels, the injected Publisher and the PubSub Hub.Default
 * instance. Subscription management goes only through the Hub.
 */
using Ixvanix.Common.Misc;
using PubSub;
using System;
using System.Threading.Tasks;

namespace Ixvanix.Common.Implementation
{
    public class TriggerService : ITriggerService
    {
        public TriggerService(Publisher publisher)
        {
            _publisher = publisher;
        }
        private readonly Publisher _publisher;

        public async Task Push<T>(T trigger)
        {
            // The Publisher uses the ParallelNoWait strategy, and the Hub publish call is not
            // awaited.
            await _publisher.Publish(trigger, PublishStrategy.ParallelNoWait);
            Hub.Default.PublishAsync(trigger);
            await Task.CompletedTask;
        }

        public async Task Subscribe<T>(Object subscriber, Action<T> handler)
        {
            // A subscriber and handler pair that is already registered is not added a second time.
            if (Hub.Default.Exists(subscriber, handler))
                return;
            
            Hub.Default.Subscribe(subscriber, handler);
            await Task.CompletedTask;
        }

        public async Task Unsubscribe<T>(object subscriber, Action<T> handler = null!)
        {
            Hub.Default.Unsubscribe(subscriber, handler);
            await Task.CompletedTask;
        }

        public void UnsubscribeFromAll(object subscriber)
        {
            // A null handler is passed and no handler is named for this subscriber.
            Hub.Default.Unsubscribe(subscriber, null);
        }
    }
}
