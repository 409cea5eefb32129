/*
 * Publishes a MediatR notification by routing the handlers MediatR resolves for it through
 * ParallelNoWait. Each call builds a StrategyMediator whose PublishCore override hands the handler
 * list to that method, which starts each handler on the thread pool and returns at once.
 */
using MediatR;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanix.Common.Misc
{
    public enum PublishStrategy
    {
        /// <summary>
        /// Starts every handler on the thread pool and returns without waiting for them.
        /// </summary>
        ParallelNoWait
    }

    /// <summary>
    /// Publishes notifications to their MediatR handlers with a chosen strategy.
    /// </summary>
    public class Publisher
    {
        private readonly ServiceFactory _serviceFactory;

        public Publisher(ServiceFactory serviceFactory)
        {
            _serviceFactory = serviceFactory;
        }

        public Task Publish<TNotification>(TNotification notification, PublishStrategy strategy, CancellationToken cancellationToken = default)
        {
            // Passing the notification as object lets MediatR look handlers up by its runtime
            // type; a new mediator per call carries the publishing function.
            return new StrategyMediator(_serviceFactory, ParallelNoWait).Publish((object)notification!, cancellationToken);
        }

        /// <summary>
        /// Handlers are started, not awaited: the returned task is already complete, so Publish
        /// returns before they finish and their exceptions never reach the caller.
        /// </summary>
        private static Task ParallelNoWait(IEnumerable<Func<INotification, CancellationToken, Task>> handlers, INotification notification, CancellationToken cancellationToken)
        {
            foreach (var handler in handlers)
            {
                // Each handler runs on its own thread-pool task, so handlers may run concurrently
                // and in no fixed order.
                Task.Run(() => handler(notification, cancellationToken));
            }

            return Task.CompletedTask;
        }

        private class StrategyMediator : Mediator
        {
            private readonly Func<IEnumerable<Func<INotification, CancellationToken, Task>>, INotification, CancellationToken, Task> _publish;

            public StrategyMediator(ServiceFactory serviceFactory, Func<IEnumerable<Func<INotification, CancellationToken, Task>>, INotification, CancellationToken, Task> publish)
                : base(serviceFactory)
            {
                _publish = publish;
            }

            /// <summary>
            /// MediatR calls this with every handler resolved for the notification; overriding it
            /// replaces the default publishing loop with the injected function.
            /// </summary>
            protected override Task PublishCore(IEnumerable<Func<INotification, CancellationToken, Task>> allHandlers, INotification notification, CancellationToken cancellationToken)
            {
                return _publish(allHandlers, notification, cancellationToken);
            }
        }
    }
}
