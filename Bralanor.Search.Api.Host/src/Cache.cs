/*
 * Caches class values in memory under the string form of their keys, and every write sets the
 * entry to expire a fixed number of minutes after that write. The indexer setter is the only write
 * path, and Update uses it too. GetExists reads many keys at once and can report which keys
 * missed.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;

#pragma warning disable CS8618

namespace Bralanor.Search.Api.Host;

public interface ICache<TValue> : ICache<string, TValue> where TValue : class
{

}

public interface ICache<in TKey, TValue> where TValue : class
{
    TValue this[TKey key] { set; get; }
}

public class Cache<TValue>
    : Cache<string, TValue>
    , ICache<TValue>
    where TValue : class
{

}

public class Cache<TKey, TValue>
    : ICache<TKey, TValue>
    where TValue : class

{
    private readonly Microsoft.Extensions.Caching.Memory.MemoryCache _cache;
    private readonly Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions _policy;
    private readonly int _minutes;

    public Cache()
        : this(1)
    {

    }

    /// <summary>
    /// minutes sets the lifetime of every entry; the parameterless constructor passes 1.
    /// </summary>
    public Cache(int minutes)
    {
        this._minutes = minutes;
        this._cache = new Microsoft.Extensions.Caching.Memory.MemoryCache(
            new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions());
        this._policy = new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions();
        this._policy.SetAbsoluteExpiration(System.TimeSpan.FromMinutes(minutes));
    }

    public TValue this[TKey key]
    {
        get
        {
            // Keys become strings, so two keys with the same ToString text share one entry; a
            // missing or expired key yields null.
            return this._cache.Get<TValue>(key.ToString());

        }
        set
        {
            // The shared policy is restamped on each write, so an entry written at time t with 1
            // minute lasts until about t plus 1 minute, and reads never extend it.
            this._policy.AbsoluteExpiration
                = new System.DateTimeOffset(
                    System.DateTime.Now.AddMinutes(this._minutes));
            this._cache.Set(key.ToString(), value, this._policy);

        }
    }

    public List<TValue> GetExists(List<TKey> keys)
    {
        List<TValue> items = new List<TValue>(keys.Count);

        foreach (var t in keys)
        {
            TValue item = this._cache.Get<TValue>(t.ToString());
            if (item != null)
            {
                items.Add(item);
            }
        }

        return items;
    }

    /// <summary>
    /// Hits come back in key order, and misses are collected in notExists, which a caller can load
    /// and pass to Update.
    /// </summary>
    public List<TValue> GetExists(
        List<TKey> keys,
        out List<TKey> notExists)
    {
        notExists = new List<TKey>();

        List<TValue> values = new List<TValue>(keys.Count);

        foreach (var t in keys)
        {
            TValue item = this._cache.Get<TValue>(t.ToString());
            if (item != null)
            {
                values.Add(item);
            }
            else
            {
                notExists.Add(t);
            }
        }

        return values;
    }

    public void Update(List<TValue> values, System.Func<TValue, TKey> func)
    {
        foreach (var value in values)
        {
            TKey key = func.Invoke(value);
            this[key] = value;
        }
    }

    public void Clear()
    {
#pragma warning disable CA1416
        // Compact takes a fraction of entries to remove, so 100 targets every entry.
        this._cache.Compact(100);
#pragma warning restore CA1416
    }
}
