/*
 * Dictionary-like contract keyed by long whose enumeration yields values only; Count is a method
 * returning long, not a property.
 */
namespace Bralanor.Search.Core.Common.Interfaces
{
    using System;
    using System.Collections.Generic;

    public interface IBigDataDictionaryLong<TValue> : IEnumerable<TValue>
    {
        bool ContainsKey(long key);

        void Add(long key, TValue value);

        void Clear();

        long Count();
        IEnumerable<TValue> Values { get; }

        void ForEach(Action<TValue> action);
        TValue this[long id] { get; }

        new IEnumerator<TValue> GetEnumerator();
    }
}
