/*
 * Keeps values under long keys in up to 128 section dictionaries, picking the section from the
 * key's seven lowest bits so that no single Dictionary holds every entry. Add creates a section
 * the first time it is needed. Lookups check the root and then the section. Enumeration, ForEach,
 * Count and Clear walk every section in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Кэширование больших размеров данных
    /// </summary>
    public sealed class BigDataDictionaryLong<TValue> : IBigDataDictionaryLong<TValue> {
        /// <summary>
        /// Емкость корневого раздела
        /// </summary>
        private readonly int _capacity;

        /// <summary>
        /// Корневой раздел
        /// </summary>
        private IncrementalDictionary<Dictionary<long, TValue>> _root = new IncrementalDictionary<Dictionary<long, TValue>>(5000);

        /// <summary>
        /// The capacity is only the starting size of each new section dictionary, not a limit on
        /// how many entries are stored.
        /// </summary>
        public BigDataDictionaryLong(int capacity = 1000) {
            _capacity = capacity;
        }

        public bool ContainsKey(long key) {
            var keyC = GetKeyC(key);
            // Checking the root first means a key whose section was never created gives false
            // without a second lookup.
            return _root.ContainsKey(keyC) && _root[keyC].ContainsKey(key);
        }

        /// <summary>
        /// Получаем ключ
        /// </summary>
        private static byte GetKeyC(long key) {
            // Masking with 127 keeps the low seven bits, so sections run from 0 to 127: 1000 and
            // 1128 both land in section 104, and -1 lands in 127.
            return (byte)(key & 127);
        }

        /// <summary>
        /// Добавляем элемент(и)
        /// </summary>
        public void Add(long key, TValue value) {
            var keyC = GetKeyC(key);
            Dictionary<long, TValue> dic;

            if (!_root.ContainsKey(keyC)) {
                dic = new Dictionary<long, TValue>(_capacity);
                _root.Add(keyC, dic);
            }
            else
                dic = _root[keyC];

            // A duplicate key is ignored and the first stored value stays, instead of
            // Dictionary.Add throwing.
            if (!dic.ContainsKey(key))
                dic.Add(key, value);
        }

        /// <summary>
        /// Значения
        /// </summary>
        public IEnumerable<TValue> Values => _root.SelectMany(x => x.Values);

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
        public TValue this[long id] {
            get {
                var keyC = GetKeyC(id);
                // When the key's section does not exist yet, the getter returns default(TValue).
                return _root.ContainsKey(keyC) ? _root[keyC][id] : default(TValue);
            }
        }

        /// <summary>
        /// Получаем перечислитель
        /// </summary>
        public IEnumerator<TValue> GetEnumerator() {
            // Values come lazily from the live sections, so adding to a section while this
            // enumeration runs makes the Dictionary enumerator throw.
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
        public void Clear() {
            if (_root != null) {
                // Each section is emptied before the root drops it.
                foreach (var subList in _root)
                    subList?.Clear();

                _root.Clear();
            }
        }

        /// <summary>
        /// Кол-во элементов
        /// </summary>
        public long Count() {
            long count = 0;

            if (_root != null)
                foreach (var subList in _root) {
                    // The total is summed as a long across sections, and a null section adds zero.
                    count += subList?.Count ?? 0;
                }

            return count;
        }
    }
}
