/*
 * An in-memory cache built on Microsoft's MemoryCache. Each key is turned into a string through
 * ToString, and each entry expires a fixed number of minutes after it was last written. The
 * indexer setter and Update write entries, and both reset one shared expiration policy before each
 * Set. The GetExists overloads read many keys at once and skip misses. The single-parameter form
 * fixes the key type to string.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;

namespace Bralanor.Search.Api.Host
{
    public class Cache<TValue> : Cache<string, TValue>, ICache<TValue> where TValue : class
    {
        public Cache()
        {
        }
    }

    public class Cache<TKey, TValue> : ICache<TKey, TValue>
    where TValue : class
    {
        private readonly int _minutes;
        private readonly MemoryCache _cache;
        private readonly MemoryCacheEntryOptions _policy;

        public Cache() : this(1)
        {
        }

        public Cache(int minutes)
        {
            _minutes = minutes;
            _cache = new MemoryCache(new MemoryCacheOptions());
            _policy = new MemoryCacheEntryOptions().SetAbsoluteExpiration(System.TimeSpan.FromMinutes(minutes));
        }

        public TValue this[TKey key]
        {
            get
            {
                // Get<TValue> returns default on a miss, which is null here because TValue is
                // constrained to a class.
                return _cache.Get<TValue>(key.ToString());
            }
            set
            {
                // The one _policy instance is reused for every write, so its absolute expiry is
                // moved to now plus _minutes before each Set. With the default of 1, an entry
                // written at time T expires at T plus one minute.
                _policy.AbsoluteExpiration = new System.DateTimeOffset(System.DateTime.Now.AddMinutes(_minutes));
                _cache.Set(key.ToString(), value, _policy);
            }
        }

        public List<TValue> GetExists(List<TKey> keys)
        {
            List<TValue> results = new List<TValue>(keys.Count);
            foreach (TKey key in keys)
            {
                TValue itemValue = _cache.Get<TValue>(key.ToString());
                if (itemValue != null)
                {
                    results.Add(itemValue);
                }
            }

            return results;
        }

        /// <summary>
        /// Works like the overload above, but also collects the missed keys in input order, so the
        /// caller can load them and pass the loaded values to Update.
        /// </summary>
        public List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists)
        {
            notExists = new List<TKey>();
            List<TValue> results = new List<TValue>(keys.Count);
            foreach (TKey key in keys)
            {
                TValue itemValue = _cache.Get<TValue>(key.ToString());
                if (itemValue != null)
                {
                    results.Add(itemValue);
                }
                else
                {
                    notExists.Add(key);
                }
            }

            return results;
        }

        public void Update(List<TValue> values, System.Func<TValue, TKey> func)
        {
            foreach (TValue itemValue in values)
            {
                // func derives each value's key; two values with the same key leave only the later
                // one in the cache.
                TKey indexIdKey = func.Invoke(itemValue);
                this[indexIdKey] = itemValue;
            }
        }

        public void Clear()
        {
            // Eviction goes through Compact rather than disposing the cache, so this instance
            // stays usable afterwards.
            _cache.Compact(100);
        }
    }
}
