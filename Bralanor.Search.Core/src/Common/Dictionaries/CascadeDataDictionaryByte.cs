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
    public sealed class CascadeDataDictionaryByte<TValue> : IDictionary<string, TValue> {
        /// <summary>
        /// Емкость корневого раздела
        /// </summary>
        private readonly int _capacity;

        /// <summary>
        /// Корневой раздел
        /// </summary>
        private Dictionary<string, TValue>[] _root;

        /// <summary>
        /// All 256 sections are built up front, one for each low byte of a first character, each
        /// sized for capacity entries; _capacity becomes 256 whatever is passed.
        /// </summary>
        public CascadeDataDictionaryByte(int capacity) {
            _capacity = 256; 
            _root = new Dictionary<string, TValue>[256];
            for (var i = 0; i < 256; i++) {
                var key = (byte)i;
                _root[key] = new Dictionary<string, TValue>(capacity);
            }
        }

        public CascadeDataDictionaryByte() : this(256) {
        }

        /// <summary>
        /// Содержит ключ
        /// </summary>
        public bool ContainsKey(string key) {
            if (string.IsNullOrEmpty(key)) {
                return false;
            }

            var keyC = GetRootKey(key);
            var dic = _root[keyC];
            // An empty section answers without hashing the key.
            if (dic.Count == 0) {
                return false;
            }

            return dic.ContainsKey(key);
        }

        /// <summary>
        /// Получаем ключ
        /// </summary>
        private byte GetRootKey(string value) {
            if (string.IsNullOrEmpty(value)) {
                // Null or empty keys map to section 0 instead of throwing.
                return 0;
            }

            // Only the low byte of the first character counts, so characters 256 apart share a
            // section: Cyrillic 'а' (U+0430) and '0' (U+0030) both go to 0x30.
            return (byte)value[0];
        }

        /// <summary>
        /// Получение индекса раздела
        /// </summary>
        /// <param name="key">Ключ для разбития</param>
        /// <returns>Индекс раздела</returns>
        public static int GetPartIndex(string key) {
            // Same mapping as GetRootKey, so indexes into the counts passed to EnsureCapacity
            // match the sections.
            return string.IsNullOrEmpty(key) ? 0 : (byte)key[0];
        }

        /// <summary>
        /// Изменение емкости
        /// </summary>
        /// <param name="counts">Статистика кол-ва в разделе</param>
        /// <param name="headroomDivider">Запас (0 = 0% от 1/divider)</param>
        public void EnsureCapacity(int[] counts, int headroomDivider = 16)
        {
            if (counts == null)
                return;

            // Counts beyond 256 are ignored, and zero or negative counts leave a section as it is.
            var l = Math.Min(counts.Length, _root.Length);
            for (var i = 0; i < l; i++)
            {
                var count = counts[i];
                if (count <= 0)
                    continue;

                var part = _root[i];
                // Integer headroom: count 100 with divider 16 adds 6, so a section holding 40 is
                // prepared for 146.
                var v = headroomDivider > 0 ? count / headroomDivider : 0;
                // Summed in long and capped at 1,073,741,823, so the target cannot overflow int.
                part.EnsureCapacity((int)Math.Min(1_073_741_823L, (long)part.Count + count + v));
            }
        }

        /// <summary>
        /// Trim exccess memory
        /// </summary>
        public void TrimExcess() {
            // Shrinks each section's storage to what it holds; later adds grow it again.
            foreach (var part in _root) {
                part.TrimExcess();
            }
        }

        /// <summary>
        /// Добавляем ключ с заначением
        /// </summary>
        public Dictionary<string, TValue> AddKey(char key) {
            // Nothing is created: the section for the character's low byte always exists already.
            var keyC = (byte)key;
            return _root[keyC];
        }

        /// <summary>
        /// Добавляем элемент(и)
        /// </summary>
        public void Add(string key, TValue value) {
            // Null or empty keys are dropped silently instead of throwing.
            if (string.IsNullOrEmpty(key))
                return;

            // Same low-byte mapping as GetRootKey; Dictionary.Add throws for a duplicate key.
            var keyC = (byte)key[0];
            _root[keyC].Add(key, value);
        }

        /// <summary>
        /// Добавляем корневой раздел
        /// </summary>
        private Dictionary<string, TValue> GetRoot(string key) {
            var keyC = GetRootKey(key);
            return _root[keyC];
        }

        /// <summary>
        /// Add value if not exists in dictionary
        /// </summary>
        public bool AddIfNotExists(string key, TValue value)
        {
            // Unlike Add, an empty key is stored in section 0, while TryAdd throws for null; a
            // duplicate returns false and keeps the old value.
            var c = GetRootKey(key);
            return _root[c].TryAdd(key, value);
        }

        /// <summary>
        /// Значения
        /// </summary>
        public IEnumerable<TValue> Values => _root.SelectMany(x => x.Values);

        /// <summary>
        /// Ключи
        /// </summary>
        public ICollection<string> Keys => _root.SelectMany(x => x.Keys).ToArray();

        /// <summary>
        /// Значения
        /// </summary>
        ICollection<TValue> IDictionary<string, TValue>.Values => _root.SelectMany(x => x.Values).ToArray();

        /// <summary>
        /// Кол-во ключей
        /// </summary>
        public int Count => _root.Sum(x => x.Keys.Count);

        /// <summary>
        /// Read only
        /// </summary>
        public bool IsReadOnly => false;

        /// <summary>
        /// Loop for each element
        /// </summary>
        public void ForEach(Action<TValue> action) {
            foreach (var node in _root)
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

                var keyC = GetRootKey(key);
                var dic = _root[keyC];
                // A missing key makes the Dictionary indexer throw; the catch turns that into
                // default.
                try
                {
                    return dic[key];
                }
                catch
                {
                    dic.TryGetValue(key, out var outValue);
                    return outValue;
                }
            }
            // Setting replaces the value of a key that exists; null or empty keys are dropped.
            set {
                if (string.IsNullOrEmpty(key))
                    return;

                GetRoot(key)[key] = value;
            }
        }

        /// <summary>
        /// Get by key
        /// </summary>
        public IEnumerable<TValue> GetByKey(string key) {
            var keyC = GetRootKey(key);
            // Every section exists, so this returns the whole section for the key's first byte,
            // even when it is empty.
            return _root[keyC] != null ? _root[keyC].Values : new List<TValue>(0);
        }

        /// <summary>
        /// Получаем перечислитель
        /// </summary>
        public IEnumerator<TValue> GetEnumerator() {
            return _root.SelectMany(x => x.Values).GetEnumerator();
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
        public void Clear()
        {
            // Installs fresh sections sized for 11 entries, not the constructor's capacity;
            // sections obtained earlier through AddKey keep their entries.
            _root = new Dictionary<string, TValue>[256];
            for (var i = 0; i < 256; i++)
            {
                var key = (byte)i;
                _root[key] = new Dictionary<string, TValue>(11);
            }
        }

        /// <summary>
        /// Удаляем элемент
        /// </summary>
        public bool Remove(string key) {
            // Empty keys reach section 0; a null key throws inside Dictionary.Remove.
            var dic = GetRoot(key);
            return dic != null && dic.Remove(key);
        }

        /// <summary>
        /// Попытка получить значения
        /// </summary>
        public bool TryGetValue(string key, out TValue value) {
            // A null key throws inside ContainsKey; an empty one is looked up in section 0.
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
            // Matches on the key only; the pair's value is not compared.
            return ContainsKey(item.Key);
        }

        /// <summary>
        /// Копирует значения
        /// </summary>
        public void CopyTo(KeyValuePair<string, TValue>[] array, int arrayIndex) {
            // No bounds check: the array needs room from arrayIndex for Count pairs, or the write
            // throws.
            foreach (var node in _root)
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
            // Pairs come in section order 0 to 255, then in each Dictionary's own order.
            return _root.SelectMany(x => x).GetEnumerator();
        }
    }
}
