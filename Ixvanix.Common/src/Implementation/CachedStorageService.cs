/*
 * Wraps a named IStorageService, resolved from the scope by storageKey, and caches one IDatabase
 * per path. Every access to the cache and the inner service goes through one lock. That means
 * concurrent callers asking for the same path get the same instance.
 */
using Ixvanix.Common.Storage;
using Autofac;
using System.Collections.Generic;

namespace Ixvanix.Common.Implementation
{
    public class CachedStorageService : IStorageService
    {
        private readonly Dictionary<string, IDatabase> _databases;
        private readonly object _syncLock = new object();
        private readonly IStorageService _storageService;

        public CachedStorageService(ILifetimeScope scope, string storageKey)
        {
            _databases = new Dictionary<string, IDatabase>();
            _storageService = scope.ResolveNamed<IStorageService>(storageKey);
        }

        /// <summary>
        /// Only the first request for a path reaches the inner service. For example, two calls with
        /// "main" open the database once and return the cached object twice.
        /// </summary>
        public IDatabase GetDatabase(string path = "main")
        {
            lock (_syncLock)
            {
                if (_databases.ContainsKey(path))
                {
                    return _databases[path];
                }

                return _databases[path] = _storageService.GetDatabase(path);
            }
        }

        /// <summary>
        /// A cached database is disposed and evicted before the inner drop. The inner drop runs
        /// even when the path was never cached.
        /// </summary>
        public void DropDatabase(string path = "main")
        {
            lock (_syncLock)
            {
                if (_databases.ContainsKey(path))
                {
                    _databases[path].Dispose();
                    _databases.Remove(path);
                }

                _storageService.DropDatabase(path);
            }
        }
    }
}
