/*
 * Declares a key-value cache with an indexer, existence checks, bulk reads and bulk update by a
 * key selector. It also covers writes with or without a lifetime in seconds, delete, clear and
 * count. The one-parameter form fixes the key type to string.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services
{
    public interface ICache<TKey, TValue>
    {
        TValue this[TKey key] { get; set; }

        bool IsExists(TKey key);

        bool TryGetValue(TKey key, out TValue value);

        List<TValue> GetExists(List<TKey> keys);


        /// <summary>
        /// Returns the values found and lists the keys that were missing through notExists.
        /// </summary>
        List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists);

        void Update(List<TValue> values, Func<TValue, TKey> func);

        void SetValue(TKey key, TValue value);

        void Delete(TKey key);

        /// <summary>
        /// Overload whose extra int gives the entry's lifetime in seconds.
        /// </summary>
        void SetValue(TKey key, TValue value, int seconds);

        void Clear();

        int Count();
    }

    /// <summary>
    /// A cache keyed by string.
    /// </summary>
    public interface ICache<TValue> : ICache<string, TValue>
    {
    }
}
