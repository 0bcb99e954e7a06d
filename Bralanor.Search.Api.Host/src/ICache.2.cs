/*
 * Contract for a keyed cache with indexer access, bulk lookups that can report missing keys, bulk
 * update through a key selector, and clearing.
 */
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Api.Host
{
    public interface ICache<TKey, TValue>
    {
        TValue this[TKey key] { get; set; }

        List<TValue> GetExists(List<TKey> keys);

        List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists);

        void Update(List<TValue> values, Func<TValue, TKey> func);

        void Clear();
    }
}
