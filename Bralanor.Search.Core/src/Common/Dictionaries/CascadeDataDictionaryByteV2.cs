/*
 * Maps string keys to values by spreading them over 256 inner CustomDictionaryLinked buckets, one
 * per value of the low byte of the key's first character. Each lookup, add or remove computes that
 * byte, picks the bucket from _root and then calls the bucket's own method, so it only touches one
 * bucket. Aggregate views such as Count, Keys, Values and enumeration walk all 256 buckets in
 * index order. Add, ContainsKey and the indexer ignore null or empty keys.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    public sealed class CascadeDataDictionaryByteV2<TValue> : IEnumerable<TValue>, IDictionary<string, TValue>
    {
        private readonly int _capacity;
        private CustomDictionaryLinked<string, TValue>[] _root;
        public CascadeDataDictionaryByteV2(int capacity)
        {
            // The argument sizes each bucket created here, while _capacity, which Clear uses for
            // the buckets it rebuilds, is set to 256.
            _capacity = 256;
            _root = new CustomDictionaryLinked<string, TValue>[256];
            // There is one bucket for every byte value 0–255, so any first character indexes an
            // existing entry in _root.
            for (int i = 0; i < 256; i++)
            {
                byte index = (byte)i;
                _root[index] = new CustomDictionaryLinked<string, TValue>(capacity);
            }
        }
        public CascadeDataDictionaryByteV2() : this(256) { }
        public bool ContainsKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            var rootKey = GetRootKey(key);
            var root = _root[rootKey];
            // Checking the bucket's count first skips the inner lookup for first characters that
            // no key has used yet.
            if (root.Count == 0)
            {
                return false;
            }
            return root.ContainsKey(key);
        }

        /// <summary>
        /// Only the low 8 bits of the first char survive the cast, so characters above 255 share
        /// buckets with ASCII ones: 'a' (97) and U+0161 (353 = 256 + 97) both land in bucket 97.
        /// Null or empty input maps to bucket 0.
        /// </summary>
        private byte GetRootKey(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            return (byte)value[0];
        }
        /// <summary>
        /// Nothing is added here: the method returns the bucket for the given character so that
        /// callers can work on it directly.
        /// </summary>
        public CustomDictionaryLinked<string, TValue> AddKey(char key)
        {
            byte rootKey = (byte)key;
            return _root[rootKey];
        }
        public void Add(string key, TValue value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            byte rootKey = (byte)key[0];
            _root[rootKey].Add(key, value);
        }
        private CustomDictionaryLinked<string, TValue> GetRoot(string key)
        {
            var rootKey = GetRootKey(key);
            return _root[rootKey];
        }

        /// <summary>
        /// Returns true only when the key was absent and has now been added; unlike Add it does not
        /// screen out empty keys, which it passes on to bucket 0.
        /// </summary>
        public bool AddIfNotExists(string key, TValue value)
        {
            var rootKey = GetRootKey(key);
            var root = _root[rootKey];
            var isContainsKey = root.ContainsKey(key);
            if (!isContainsKey)
            {
                root.Add(key, value);
            }
            return !isContainsKey;
        }
        /// <summary>
        /// Concatenates the bucket values lazily in bucket order, whereas Keys and the explicit
        /// IDictionary.Values copy everything into an array at the time of the call.
        /// </summary>
        public IEnumerable<TValue> Values => _root.SelectMany(x => x.Values);

        public ICollection<string> Keys => _root.SelectMany(x => x.Keys).ToArray();

        ICollection<TValue> IDictionary<string, TValue>.Values => _root.SelectMany(x => x.Values).ToArray();

        /// <summary>
        /// Recomputed on every call by summing all 256 bucket counts.
        /// </summary>
        public int Count => _root.Sum(x => x.Count);

        public bool IsReadOnly => false;
        public void ForEach(Action<TValue> action)
        {
            foreach (var item in _root)
            {
                foreach (var values in item.Values)
                {
                    action.Invoke(values);
                }
            }
        }
        public TValue this[string key]
        {
            get
            {
                if (string.IsNullOrEmpty(key))
                {
                    return default;
                }
                var rootKey = GetRootKey(key);
                var root = _root[rootKey];
                TValue value;
                // Any exception from the bucket's indexer is swallowed, and the result then comes
                // from TryGetValue instead.
                try
                {
                    value = root[key];
                }
                catch
                {
                    root.TryGetValue(key, out TValue value1);
                    value = value1;
                }
                return value;
            }
            set
            {
                // Setting removes the old entry first so that Add can insert the new value; an
                // empty key skips both steps, since Add ignores it as well.
                if (!string.IsNullOrEmpty(key))
                {
                    GetRoot(key).Remove(key);
                }
                Add(key, value);
            }
        }
        /// <summary>
        /// Returns every value in the bucket of the key's first character, not just the entry for
        /// this key: GetByKey("apple") also yields the value stored under "avocado".
        /// </summary>
        public IEnumerable<TValue> GetByKey(string key)
        {
            var rootKey = GetRootKey(key);
            if (_root[rootKey] != null)
            {
                return _root[rootKey].Values;
            }
            else
            {
                return new List<TValue>(0);
            }
        }
        public IEnumerator<TValue> GetEnumerator()
        {
            return _root.SelectMany(x => x.Values).GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public void Clear()
        {
            _root = new CustomDictionaryLinked<string, TValue>[256];
            for (int i = 0; i < 256; i++)
            {
                _root[i] = new CustomDictionaryLinked<string, TValue>(_capacity);
            }
        }
        /// <summary>
        /// Null or empty keys resolve to bucket 0 and are passed on to it.
        /// </summary>
        public bool Remove(string key)
        {
            var root = GetRoot(key);
            if (root == null)
            {
                return false;
            }
            return root.Remove(key);
        }
        public bool TryGetValue(string key, out TValue value)
        {
            var root = GetRoot(key);
            if (root != null && root.ContainsKey(key))
            {
                value = root[key];
                return true;
            }
            value = default;
            return false;
        }

        public void Add(KeyValuePair<string, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Only the key is compared and the pair's value is ignored, as it is in
        /// Remove(KeyValuePair).
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item)
        {
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(KeyValuePair<string, TValue> item)
        {
            return Remove(item.Key);
        }

        /// <summary>
        /// Enumerating as key-value pairs is not supported, and neither is CopyTo; plain
        /// enumeration yields the values only.
        /// </summary>
        IEnumerator<KeyValuePair<string, TValue>> IEnumerable<KeyValuePair<string, TValue>>.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }
}
