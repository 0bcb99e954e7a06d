/*
 * Implements a string-keyed IDictionary by splitting entries into sections: the first character of
 * a key picks a Dictionary held in a ConcurrentDictionary root, and the whole key is stored in
 * that section. AddKey, GetRoot and AddIfNotExists create sections on demand, each with the
 * capacity given to the constructor. Only the root is a concurrent collection; the sections are
 * plain Dictionary objects. Count, Keys and the interface Values rebuild their results by walking
 * every section on each call.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Каскадный словарь
    /// </summary>
    public sealed class CascadeDataDictionary<TValue> : IDictionary<string, TValue> {
        /// <summary>
        /// Емкость корневого раздела
        /// </summary>
        private readonly int _capacity;

        /// <summary>
        /// Корневой раздел
        /// </summary>
        private ConcurrentDictionary<char, Dictionary<string, TValue>> _root;

        /// <summary>
        /// Each new section starts with this capacity; it does not limit the number of keys.
        /// </summary>
        public CascadeDataDictionary(int capacity) {
            _capacity = capacity;
            _root = new ConcurrentDictionary<char, Dictionary<string, TValue>>();
        }

        public CascadeDataDictionary() : this(256) {
        }

        /// <summary>
        /// Содержит ключ
        /// </summary>
        public bool ContainsKey(string key) {
            // Null or empty keys are turned away here because GetKeyC reads the first character.
            if (string.IsNullOrEmpty(key))
                return false;

            var keyC = GetKeyC(key);
            return _root.ContainsKey(keyC) && _root[keyC].ContainsKey(key);
        }

        /// <summary>
        /// Получаем ключ
        /// </summary>
        private char GetKeyC(string value) {
            // The first character decides the section, case-sensitively: "кот" and "кит" share
            // section 'к', while "Кот" goes to 'К'.
            return value[0];
        }

        /// <summary>
        /// Добавляем ключ с заначением
        /// </summary>
        public Dictionary<string, TValue> AddKey(char key) {
            // Returns the section for a character, creating and registering an empty one if it is
            // missing, so callers can fill it directly.
            if (!_root.ContainsKey(key)) {
                var list = new Dictionary<string, TValue>(_capacity);
                _root[key] = list;
                return list;
            }

            return _root[key];
        }

        /// <summary>
        /// Добавляем элемент(и)
        /// </summary>
        public void Add(string key, TValue value) {
            // Null or empty keys are dropped without error; a duplicate key reaches
            // Dictionary.Add, which throws ArgumentException.
            if (string.IsNullOrEmpty(key))
                return;

            var keyC = GetRoot(key);
            keyC.Add(key, value);
        }

        /// <summary>
        /// Добавляем корневой раздел
        /// </summary>
        private Dictionary<string, TValue> GetRoot(string key) {
            var keyC = GetKeyC(key);
            Dictionary<string, TValue> dic;

            // A missing section is created with the configured capacity and registered through
            // TryAdd before the key goes into it.
            if (!_root.ContainsKey(keyC)) {
                dic = new Dictionary<string, TValue>(_capacity);
                if (_root.TryAdd(keyC, dic))
                    dic = _root[keyC];
            }
            else
                dic = _root[keyC];

            return dic;
        }

        /// <summary>
        /// Add value if not exists in dictionary
        /// </summary>
        public bool AddIfNotExists(string key, TValue value) {
            // Returns true when the value was stored, and false when the key was already present,
            // in which case the old value stays.
            var keyC = GetKeyC(key);

            Dictionary<string, TValue> dic;
            var exists = false;
            // A section created just now cannot hold the key, so exists stays false and the value
            // is added.
            if (!_root.ContainsKey(keyC)) {
                dic = new Dictionary<string, TValue>(_capacity);
                if (_root.TryAdd(keyC, dic))
                    dic = _root[keyC];
            }
            else {
                dic = _root[keyC];
                exists = dic.ContainsKey(key);
            }

            if (!exists)
                dic.Add(key, value);

            return !exists;
        }

        /// <summary>
        /// Значения
        /// </summary>
        public IEnumerable<TValue> Values => _root.SelectMany(x => x.Value.Values);

        /// <summary>
        /// Ключи
        /// </summary>
        public ICollection<string> Keys => _root.SelectMany(x => x.Value.Keys).ToArray();

        /// <summary>
        /// Значения
        /// </summary>
        ICollection<TValue> IDictionary<string, TValue>.Values {
            // This interface form copies all values into an array, unlike the public Values, which
            // is a lazy enumeration.
            get { return _root.SelectMany(x => x.Value.Values).ToArray(); }
        }

        /// <summary>
        /// Кол-во ключей
        /// </summary>
        public int Count => _root.Sum(x => x.Value.Keys.Count);

        /// <summary>
        /// Read only
        /// </summary>
        public bool IsReadOnly => false;

        /// <summary>
        /// Loop for each element
        /// </summary>
        public void ForEach(Action<TValue> action) {
            foreach (var node in _root.Values)
                foreach (var subNode in node.Values)
                    action(subNode);
        }

        /// <summary>
        /// Индексатор
        /// </summary>
        public TValue this[string key] {
            get {
                if (string.IsNullOrEmpty(key))
                    return default(TValue);

                var keyC = GetKeyC(key);
                if (_root.ContainsKey(keyC)) {
                    var dic = _root[keyC];
                    // Dictionary's indexer throws for an absent key, and the catch turns that into
                    // a TryGetValue call. A missing key in an existing section therefore yields
                    // default(TValue), as for "xyz" when only "xa" is in section 'x'.
                    try {
                        return dic[key];
                    }
                    catch {
                        dic.TryGetValue(key, out var outValue);
                        return outValue;
                    }
                }

                // When there is no section for the first character, the getter also returns
                // default(TValue).
                return default(TValue);
            }
            // Setting stores into the key's section and replaces any value already there; null or
            // empty keys are dropped as in Add.
            set { if (!string.IsNullOrEmpty(key)) GetRoot(key)[key] = value; }
        }

        /// <summary>
        /// Get by key
        /// </summary>
        public IEnumerable<TValue> GetByKey(string key) {
            var keyC = GetKeyC(key);
            // Returns every value in the section that shares the key's first character, not just
            // the value for this key: "abc" gives the values of "a1" and "abz" alike.
            return _root.ContainsKey(keyC) ? _root[keyC].Values : new List<TValue>(0);
        }

        /// <summary>
        /// Получаем перечислитель
        /// </summary>
        public IEnumerator<TValue> GetEnumerator() {
            return _root.SelectMany(x => x.Value.Values).GetEnumerator();
        }

        /// <summary>
        /// Получаем перечислитель
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Очищаем данные
        /// </summary>
        public void Clear() {
            // Clears the root, dropping all sections at once; later adds create fresh sections.
            _root?.Clear();
        }

        /// <summary>
        /// Удаляем элемент
        /// </summary>
        public bool Remove(string key) {
            // Goes through GetRoot, so removing a key whose section is absent leaves a new empty
            // section behind and returns false.
            var dic = GetRoot(key);
            return dic != null && dic.Remove(key);
        }

        /// <summary>
        /// Попытка получить значения
        /// </summary>
        public bool TryGetValue(string key, out TValue value) {
            // Like Remove, this creates an empty section when none exists for the key's first
            // character.
            var dic = GetRoot(key);
            if (dic != null && dic.ContainsKey(key)) {
                value = dic[key];
                return true;
            }

            value = default(TValue);
            return false;
        }

        /// <summary>
        /// Добавляет значения
        /// </summary>
        public void Add(KeyValuePair<string, TValue> item) {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Содержит значения
        /// </summary>
        public bool Contains(KeyValuePair<string, TValue> item) {
            // Only the key is checked; the pair's value is not compared.
            return ContainsKey(item.Key);
        }

        /// <summary>
        /// Копирует значения
        /// </summary>
        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex) {
            // Pairs are written section by section starting at arrayIndex, so the array needs room
            // for Count entries from that point.
            foreach (var node in _root.Values)
                foreach (var pair in node)
                    array[arrayIndex++] = pair;
        }

        /// <summary>
        /// Удаляет значения
        /// </summary>
        public bool Remove(KeyValuePair<string, TValue> item) {
            return Remove(item.Key);
        }

        IEnumerator<KeyValuePair<string, TValue>> IEnumerable<KeyValuePair<string, TValue>>.GetEnumerator() {
            // Pairs are streamed lazily from the live sections, in the root's section order.
            return _root.SelectMany(x => x.Value).GetEnumerator();
        }
    }
}
