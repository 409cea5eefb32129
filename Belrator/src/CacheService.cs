/*
 * Wraps one EasyCaching in-memory provider named "m1". The provider is obtained from a service
 * collection built in the constructor, and every method forwards to it. Entries written through
 * Set or GetOrAdd expire 30 days after they are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvanix.Common;
using EasyCaching.Core;
using EasyCaching.InMemory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Provides caching capabilities using EasyCaching.InMemory.
/// </summary>
public sealed class CacheService : ICacheService
{
    private readonly DefaultInMemoryCachingProvider _cachingProvider;
    private readonly IConfiguration _configuration;

    public CacheService(IConfiguration configuration)
    {
        _configuration = configuration;
        var services = new ServiceCollection();
        services.AddEasyCaching(x => x.UseInMemory("m1"));
        var serviceProvider = services.BuildServiceProvider();
        var provider = serviceProvider.GetService<IEasyCachingProviderFactory>();
        _cachingProvider = provider.GetCachingProvider("m1") as DefaultInMemoryCachingProvider;
    }

    /// <summary>
    /// The factory is called only on a miss, and its result is stored with the 30-day expiry.
    /// </summary>
    public T GetOrAdd<T>(string key, Func<T> factory)
    {
        return _cachingProvider.Get(key, factory, TimeSpan.FromDays(30)).Value;
    }

    public void Set(string key, object value)
    {
        _cachingProvider.Set(key, value, TimeSpan.FromDays(30));
    }

    public void Remove(string key)
    {
        _cachingProvider.Remove(key);            
    }

    public bool Exists(string key)
    {
        return _cachingProvider.Exists(key);
    }

    public void Clear()
    {
        _cachingProvider.Flush();
    }

    /// <summary>
    /// Only the values are returned; keys are dropped and the order follows the provider.
    /// </summary>
    public List<T> GetAllWithPrefix<T>(string prefix)
    {
        return _cachingProvider.GetByPrefix<T>(prefix).Values.Select(c => c.Value).ToList();
    }

    /// <summary>
    /// A miss returns default(T), so a stored default value and an absent key look the same to the
    /// caller.
    /// </summary>
    public T Get<T>(string key)
    {
        var cached = _cachingProvider.Get<T>(key);
        if (!cached.HasValue)
        {
            return default;
        }
        return cached.Value;
    }

    /// <summary>
    /// Results are concatenated prefix by prefix. Overlapping prefixes such as "a" and "ab" return
    /// the same entry twice, and entries with a null key are dropped.
    /// </summary>
    public List<KeyValuePair<string, object>> GetAllWithPrefixes(params string[] prefixes)
    {
        var list = new List<KeyValuePair<string, object>>();
        foreach (var prefix in prefixes)
        {
            var current = _cachingProvider.GetByPrefix<object>(prefix).Select(x => new KeyValuePair<string, object>(x.Key, x.Value.Value)).Where(c => c.Key != null).ToList();
            list.AddRange(current);
        }
        return list;
    }

    public void RemoveByPrefix(string prefix)
    {
        _cachingProvider.RemoveByPrefix(prefix);
    }

    /// <summary>
    /// Counts entries under the prefix rather than reading them.
    /// </summary>
    public bool ExistsByPrefix(string prefix)
    {
        var count = _cachingProvider.GetCount(prefix);
        return count > 0;
    }

    public bool IsEmpty()
    {
        int count = _cachingProvider.GetCount("");
        return count == 0;
    }
}
