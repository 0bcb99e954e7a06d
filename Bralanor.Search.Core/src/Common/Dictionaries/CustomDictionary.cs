/*
 * Implements a hash map with separate chaining: each bucket is a list of key/value entries created
 * on demand, and the bucket array itself is only allocated on the first insert. ContainsKey, Get
 * and the Add and setter paths hold _sync while they search or insert, whereas AddWithoutLock and
 * GetWithoutLock leave locking to the caller. Add and the setter never overwrite: adding an
 * existing key or a null value leaves the map unchanged. When the entry count reaches the bucket
 * count, the array doubles and every entry is rehashed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    internal sealed class CustomKeyValue<TKey, TValue>
    {
        public TKey Key;
        public TValue Value;
    }
    internal sealed class CustomDictionary<TKey, TValue>
    {
        private readonly object _sync = new object();
        /// <summary>
        /// This field is never assigned, so it always holds default(TValue); FindEntry returns it
        /// for a missing key.
        /// </summary>
        private readonly TValue _default;
        private List<CustomKeyValue<TKey, TValue>>[] _buckets;
        private int _count;
        /// <summary>
        /// Current bucket count, used as the modulus in GetIndex and doubled by Resize.
        /// </summary>
        private int _size;
        private string _value;
        /// <summary>
        /// The argument only sets the initial bucket count; no array is allocated until the first
        /// insert.
        /// </summary>
        public CustomDictionary(int capatity = 10)
        {
            _size = capatity;
        }
        private List<CustomKeyValue<TKey, TValue>>[] Buckets
        {
            get
            {
                if (_buckets == null)
                {
                    _buckets = new List<CustomKeyValue<TKey, TValue>>[_size];
                }
                return _buckets;
            }
        }
        public int Count => _count;
        public bool ContainsKey(TKey key)
        {
            lock (_sync)
            {
                // Presence is judged by a non-null lookup result; because Add and the setter drop
                // null values, a null result means the key is absent when TValue is a reference
                // type.
                return FindEntry(key) != null;
            }
        }
        public TValue this[TKey key]
        {
            get
            {
                return Get(key);
            }
            set
            {
                // Assigning null is silently ignored, and assigning to an existing key keeps the
                // old value, because LocalAdd only inserts missing keys.
                if (value == null)
                {
                    return;
                }
                LocalAdd(key, value);
            }
        }
        public bool FastAny()
        {
            return _count > 0;
        }
        public void Add(TKey key, TValue value)
        {
            if (value == null)
            {
                return;
            }
            LocalAdd(key, value);
        }
        private void LocalAdd(TKey key, TValue value)
        {
            lock (_sync)
            {
                // The search and the insert run under one lock, so two callers cannot both see the
                // key as missing and both add it.
                if (FindEntry(key) == null)
                {
                    Insert(key, value);
                }
            }
        }
        private CustomKeyValue<TKey, TValue> Insert(TKey key, TValue value)
        {
            var index = GetIndex(key);
            var items = Buckets[index];
            if (items == null)
            {
                items = new List<CustomKeyValue<TKey, TValue>>(1);
                Buckets[index] = items;
            }
            var newItem = new CustomKeyValue<TKey, TValue>
            {
                Key = key,
                Value = value,
            };
            items.Add(newItem);
            Interlocked.Increment(ref _count);
            // Resizing when the count equals the array length keeps the load factor at most one:
            // with the default capacity of 10, the tenth insert grows the array to 20 buckets.
            if (_count == Buckets.Length)
            {
                Resize();
            }
            return newItem;
        }
        public long GetIndex(TKey key)
        {
            // The int hash is widened to long with sign extension, and the mask clears the sign
            // bit, so the index is never negative: a hash of -1 becomes 9223372036854775807, which
            // with 10 buckets gives index 7.
            return (key.GetHashCode() & 0x7FFFFFFFFFFFFFFF) % _size; // Positive
        }
        private void Resize()
        {
            int newSize = _size * 2;
            var newBuckets = new List<CustomKeyValue<TKey, TValue>>[newSize];
            for (int i = 0; i < Buckets.Length; i++)
            {
                var olds = Buckets[i];
                if (olds != null)
                {
                    for (int j = 0; j < olds.Count; j++)
                    {
                        var item = olds[j];
                        // Entries are redistributed with the same formula as GetIndex but with the
                        // new size; _size and _buckets are set together at the end, so later
                        // GetIndex results match the new array.
                        int newIndex = (int)((item.Key.GetHashCode() & 0x7FFFFFFFFFFFFFFF) % newSize);
                        if (newBuckets[newIndex] == null)
                        {
                            newBuckets[newIndex] = new List<CustomKeyValue<TKey, TValue>>(2);
                        }
                        newBuckets[newIndex].Add(item);
                    }
                }
            }
            _size = newSize;
            _buckets = newBuckets;
        }
        private TValue FindEntry(TKey key)
        {
            // Reading _buckets directly rather than through Buckets keeps lookups on an empty map
            // from allocating the array.
            if (_buckets == null)
            {
                return default;
            }
            long index = GetIndex(key);
            var items = Buckets[index];
            if (items == null)
            {
                return _default;
            }

            // This shortcut handles a chain of exactly one entry without creating an enumerator.
            if (items.Count == 1 && items[0].Key.Equals(key))
            {
                return items[0].Value;
            }
            foreach (var item in items)
            {
                if (item != null && item.Key.Equals(key))
                {
                    return item.Value;
                }
            }
            return _default;
        }
        public TValue Get(TKey key)
        {
            lock (_sync)
            {
                return FindEntry(key);
            }
        }
        /// <summary>
        /// Skips both the lock and the duplicate check, so the caller must prevent concurrent
        /// access and make sure the key is absent; otherwise a second entry with the same key is
        /// appended behind the first.
        /// </summary>
        public void AddWithoutLock(TKey key, TValue value)
        {
            if (value == null)
            {
                return;
            }
            Insert(key, value);
        }
        public TValue GetWithoutLock(TKey key)
        {
            return FindEntry(key);
        }
        /// <summary>
        /// Builds a snapshot list bucket by bucket, without taking the lock.
        /// </summary>
        public IEnumerable<TValue> Values
        {
            get
            {
                if (_buckets == null)
                {
                    return new List<TValue>(0);
                }
                var returnValue = new List<TValue>(Count);
                foreach (var items in Buckets)
                {
                    if (items != null)
                    {
                        returnValue.AddRange(items.Select(x => x.Value));
                    }
                }
                return returnValue;
            }
        }
    }
}
