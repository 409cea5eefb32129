// Replacement of EasyCaching.InMemory's provider: entries with an expiry in a dictionary in
// this process. EasyCaching.Core's abstract provider supplies the public Get/Set/... surface that
// CacheService calls; the Base* members below are what that base class requires.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EasyCaching.Core;

namespace EasyCaching.InMemory
{
    public class DefaultInMemoryCachingProvider : EasyCachingAbstractProvider
    {
        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();

        /// <summary>
        /// Takes only a name, whereas EasyCaching's provider is built with its in-memory caching
        /// instances and InMemoryOptions; no such options apply here.
        /// </summary>
        public DefaultInMemoryCachingProvider(string name)
        {
            ProviderName = name;
            ProviderType = CachingProviderType.InMemory;
            ProviderStats = new CacheStats();
            IsDistributedProvider = false;
        }

        private sealed class Entry
        {
            public Entry(object value, TimeSpan expiration)
            {
                Value = value;
                ExpiresAt = DateTime.UtcNow + expiration;
            }

            public object Value { get; }

            public DateTime ExpiresAt { get; }
        }

        // Live entries only: an expired one is dropped when it is met.
        private IEnumerable<KeyValuePair<string, Entry>> Live(Func<string, bool> keyFilter)
        {
            var now = DateTime.UtcNow;
            foreach (var pair in _entries.ToArray())
            {
                if (pair.Value.ExpiresAt <= now) _entries.TryRemove(pair.Key, out _);
                else if (keyFilter(pair.Key)) yield return pair;
            }
        }

        private bool TryGetLive(string cacheKey, out Entry entry)
        {
            if (_entries.TryGetValue(cacheKey, out entry) && entry.ExpiresAt > DateTime.UtcNow) return true;
            if (entry != null) _entries.TryRemove(cacheKey, out _);
            entry = null;
            return false;
        }

        private static Func<string, bool> StartsWith(string prefix) => key => key.StartsWith(prefix ?? string.Empty, StringComparison.Ordinal);

        public override object BaseGetDatabase() => _entries;

        public override bool BaseExists(string cacheKey) => TryGetLive(cacheKey, out _);

        public override Task<bool> BaseExistsAsync(string cacheKey, CancellationToken cancellationToken = default) => Task.FromResult(BaseExists(cacheKey));

        public override void BaseFlush() => _entries.Clear();

        public override Task BaseFlushAsync(CancellationToken cancellationToken = default)
        {
            BaseFlush();
            return Task.CompletedTask;
        }

        public override CacheValue<T> BaseGet<T>(string cacheKey, Func<T> dataRetriever, TimeSpan expiration)
        {
            var cached = BaseGet<T>(cacheKey);
            if (cached.HasValue) return cached;
            // Whatever the retriever returns is stored and reported as a value, null included;
            // EasyCaching's provider, with CacheNulls off, neither stores a null nor reports it as
            // a value.
            var value = dataRetriever();
            BaseSet(cacheKey, value, expiration);
            return new CacheValue<T>(value, true);
        }

        public override CacheValue<T> BaseGet<T>(string cacheKey)
        {
            if (!TryGetLive(cacheKey, out var entry))
            {
                ProviderStats.OnMiss();
                return CacheValue<T>.NoValue;
            }
            ProviderStats.OnHit();
            return new CacheValue<T>((T)entry.Value, true);
        }

        public override IEnumerable<string> BaseGetAllKeysByPrefix(string prefix) => Live(StartsWith(prefix)).Select(p => p.Key).ToList();

        public override Task<IEnumerable<string>> BaseGetAllKeysByPrefixAsync(string prefix, CancellationToken cancellationToken = default) => Task.FromResult(BaseGetAllKeysByPrefix(prefix));

        public override IDictionary<string, CacheValue<T>> BaseGetAll<T>(IEnumerable<string> cacheKeys) => cacheKeys.Distinct().ToDictionary(k => k, k => BaseGet<T>(k));

        public override Task<IDictionary<string, CacheValue<T>>> BaseGetAllAsync<T>(IEnumerable<string> cacheKeys, CancellationToken cancellationToken = default) => Task.FromResult(BaseGetAll<T>(cacheKeys));

        public override async Task<CacheValue<T>> BaseGetAsync<T>(string cacheKey, Func<Task<T>> dataRetriever, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            var cached = BaseGet<T>(cacheKey);
            if (cached.HasValue) return cached;
            var value = await dataRetriever();
            BaseSet(cacheKey, value, expiration);
            return new CacheValue<T>(value, true);
        }

        public override Task<object> BaseGetAsync(string cacheKey, Type type, CancellationToken cancellationToken = default) => Task.FromResult(TryGetLive(cacheKey, out var entry) ? entry.Value : null);

        public override Task<CacheValue<T>> BaseGetAsync<T>(string cacheKey, CancellationToken cancellationToken = default) => Task.FromResult(BaseGet<T>(cacheKey));

        public override IDictionary<string, CacheValue<T>> BaseGetByPrefix<T>(string prefix) => Live(StartsWith(prefix)).ToDictionary(p => p.Key, p => new CacheValue<T>((T)p.Value.Value, true));

        public override Task<IDictionary<string, CacheValue<T>>> BaseGetByPrefixAsync<T>(string prefix, CancellationToken cancellationToken = default) => Task.FromResult(BaseGetByPrefix<T>(prefix));

        public override int BaseGetCount(string prefix = "") => Live(StartsWith(prefix)).Count();

        public override Task<int> BaseGetCountAsync(string prefix = "", CancellationToken cancellationToken = default) => Task.FromResult(BaseGetCount(prefix));

        public override void BaseRemove(string cacheKey) => _entries.TryRemove(cacheKey, out _);

        public override void BaseRemoveAll(IEnumerable<string> cacheKeys)
        {
            foreach (var key in cacheKeys) BaseRemove(key);
        }

        public override Task BaseRemoveAllAsync(IEnumerable<string> cacheKeys, CancellationToken cancellationToken = default)
        {
            BaseRemoveAll(cacheKeys);
            return Task.CompletedTask;
        }

        public override Task BaseRemoveAsync(string cacheKey, CancellationToken cancellationToken = default)
        {
            BaseRemove(cacheKey);
            return Task.CompletedTask;
        }

        public override void BaseRemoveByPrefix(string prefix) => BaseRemoveAll(BaseGetAllKeysByPrefix(prefix));

        public override Task BaseRemoveByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
        {
            BaseRemoveByPrefix(prefix);
            return Task.CompletedTask;
        }

        // "*" in the pattern stands for any run of characters.
        public override void BaseRemoveByPattern(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");
            BaseRemoveAll(Live(regex.IsMatch).Select(p => p.Key).ToList());
        }

        public override Task BaseRemoveByPatternAsync(string pattern, CancellationToken cancellationToken = default)
        {
            BaseRemoveByPattern(pattern);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is checked here, while EasyCaching rejects a blank key, a null value and a zero
        /// or negative expiration. With TimeSpan.Zero the entry gets ExpiresAt equal to the current
        /// time, so TryGetLive already treats it as expired.
        /// </summary>
        public override void BaseSet<T>(string cacheKey, T cacheValue, TimeSpan expiration) => _entries[cacheKey] = new Entry(cacheValue, expiration);

        public override void BaseSetAll<T>(IDictionary<string, T> values, TimeSpan expiration)
        {
            foreach (var pair in values) BaseSet(pair.Key, pair.Value, expiration);
        }

        public override Task BaseSetAllAsync<T>(IDictionary<string, T> values, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            BaseSetAll(values, expiration);
            return Task.CompletedTask;
        }

        public override Task BaseSetAsync<T>(string cacheKey, T cacheValue, TimeSpan expiration, CancellationToken cancellationToken = default)
        {
            BaseSet(cacheKey, cacheValue, expiration);
            return Task.CompletedTask;
        }

        public override bool BaseTrySet<T>(string cacheKey, T cacheValue, TimeSpan expiration)
        {
            TryGetLive(cacheKey, out _);
            return _entries.TryAdd(cacheKey, new Entry(cacheValue, expiration));
        }

        public override Task<bool> BaseTrySetAsync<T>(string cacheKey, T cacheValue, TimeSpan expiration, CancellationToken cancellationToken = default) => Task.FromResult(BaseTrySet(cacheKey, cacheValue, expiration));

        public override TimeSpan BaseGetExpiration(string cacheKey) => TryGetLive(cacheKey, out var entry) ? entry.ExpiresAt - DateTime.UtcNow : TimeSpan.Zero;

        public override Task<TimeSpan> BaseGetExpirationAsync(string cacheKey, CancellationToken cancellationToken = default) => Task.FromResult(BaseGetExpiration(cacheKey));

        public override ProviderInfo BaseGetProviderInfo() => new ProviderInfo
        {
            ProviderName = ProviderName,
            ProviderType = ProviderType,
            CacheStats = ProviderStats,
            IsDistributedProvider = IsDistributedProvider
        };
    }
}
