// Replacement for the PubSub library's Hub (not served on NuGet): subscribers register typed
// handlers, and publishing a value calls every live subscriber's handlers for its type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PubSub
{
    public class Hub
    {
        private class Handler
        {
            public Delegate Action;
            public WeakReference Sender;
            public Type Type;
        }

        private readonly List<Handler> _handlers = new List<Handler>();
        private readonly object _locker = new object();

        public static Hub Default { get; } = new Hub();

        public void Subscribe<T>(object subscriber, Action<T> handler)
        {
            lock (_locker)
                _handlers.Add(new Handler { Action = handler, Sender = new WeakReference(subscriber), Type = typeof(T) });
        }

        public bool Exists<T>(object subscriber, Action<T> handler)
        {
            lock (_locker)
                return _handlers.Any(h => h.Sender.Target == subscriber && h.Type == typeof(T) && h.Action.Equals(handler));
        }

        // Subscribers are held weakly, so handlers of collected subscribers are dropped here. Each handler
        // runs on the publishing thread, in subscription order, before this returns. A handler's exception
        // ends the returned task, and the handlers after it don't run.
        public Task PublishAsync<T>(T data)
        {
            List<Handler> handlers;
            lock (_locker)
            {
                _handlers.RemoveAll(h => !h.Sender.IsAlive);
                handlers = _handlers.Where(h => h.Type.IsAssignableFrom(typeof(T))).ToList();
            }
            try
            {
                foreach (var h in handlers)
                    ((Action<T>)h.Action)(data);
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
            return Task.CompletedTask;
        }

        public void Unsubscribe<T>(object subscriber, Action<T> handler = null)
        {
            Remove(subscriber, handler, typeof(T));
        }

        // A null handler removes every handler of the subscriber, whatever its type.
        public void Unsubscribe(object subscriber, Delegate handler)
        {
            Remove(subscriber, handler, null);
        }

        private void Remove(object subscriber, Delegate handler, Type type)
        {
            lock (_locker)
                _handlers.RemoveAll(h => !h.Sender.IsAlive || (h.Sender.Target == subscriber
                    && (type == null || h.Type == type) && (handler == null || h.Action.Equals(handler))));
        }
    }
}
