/*
 * Maps words to values through tries of StringContainerValue nodes, with one root per first
 * character at depth 0. Add picks or creates the root and inserts the word while holding the
 * dictionary lock. The indexer follows the word down with Get, and Find runs the wildcard search
 * across every root when the pattern begins with '*'.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    public sealed class StringValueDictionary<TValue> where TValue : class
    {
        private readonly Dictionary<char, StringContainerValue<TValue>> _root;

        private readonly object _lock = new object();

        /// <summary>
        /// Конструктор
        /// </summary>
        public StringValueDictionary()
        {
            _root = new Dictionary<char, StringContainerValue<TValue>>(70);
        }

        /// <summary>
        /// Проверка ключа в словаре
        /// </summary>
        public bool ContainsKey(string key)
        {
            return this[key] != null;
        }

        /// <summary>
        /// Получить контейнер по строке (ключу)
        /// </summary>
        public StringContainerValue<TValue> this[string word]
        {
            get
            {
                if (string.IsNullOrEmpty(word))
                {
                    return null;
                }
                char k = word[0];
                if (_root.ContainsKey(k))
                {
                    // Get on a depth-0 root reads position 1 first. For "CAT", once its letters
                    // sit in child nodes, the root 'C' finds child 'A', that child reads position
                    // 2 and returns node 'T' because the word ends there.
                    return _root[k].Get(word);
                }
                return null;
            }
        }

        /// <summary>
        /// Найти контейнеры по строке (ключу) с учетом "*" и "?"
        /// </summary>
        public List<StringContainerValue<TValue>> Find(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return new List<StringContainerValue<TValue>>(0);
            }
            char k = word[0];
            List<StringContainerValue<TValue>> list = new List<StringContainerValue<TValue>>();
            if (_root.ContainsKey(k))
            {
                StringContainerValue<TValue> sd = _root[k];
                list.AddRange(sd.Find(word));

            }
            // A leading '*' can match any first character, so each root is searched with the same
            // pattern.
            if (k == '*')
            {
                foreach (var item in _root.Values)
                {
                    list.AddRange(item.Find(word));
                }
            }
            return list;
        }

        /// <summary>
        /// Добавить слово
        /// </summary>
        public void Add(string key, TValue value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            StringContainerValue<TValue> cont = null;
            char k = key[0];
            // Unlike StringDictionary, the insert below also runs inside this lock, so all adds
            // are serialized across all roots.
            lock (_lock)
            {
                if (_root.ContainsKey(k))
                {
                    cont = _root[k];
                }
                else
                {
                    cont = new StringContainerValue<TValue>(k, 0);
                    _root[k] = cont;
                }
                // A repeated key does not replace its value. The node either returns early on an
                // equal stored word or keeps the first value through ??=.
                cont.Add(key, value);
            }
        }
    }
}
