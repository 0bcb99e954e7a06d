/*
 * Groups words by their first character, with one StringContainer root per character, each created
 * at depth 0. Every lookup, search, count and depth listing picks or walks these roots and hands
 * them the whole word or depth. Only root selection and creation are locked here.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Enumeration yields the roots only, one per distinct first character, not each stored word.
    /// </summary>
    public sealed class StringDictionary : IEnumerable<StringContainer>
    {
        private readonly Dictionary<char, StringContainer> _root;

        private readonly object _lock = new object();

        /// <summary>
        /// Конструктор
        /// </summary>
        public StringDictionary()
        {
            // The capacity of 70 only presizes the map, and more distinct first characters still
            // fit.
            _root = new Dictionary<char, StringContainer>(70);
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
        public StringContainer this[string word]
        {
            get
            {
                if (string.IsNullOrEmpty(word))
                {
                    return null;
                }
                // The first character only selects the root. The full word, including that
                // character, is passed on to it.
                char k = word[0];
                if (_root.ContainsKey(k))
                {
                    return _root[k].Get(word);
                }
                return null;
            }
        }

        /// <summary>
        /// Найти контейнеры по строке (ключу) с учетом "*" и "?"
        /// </summary>
        public List<StringContainer> Find(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return new List<StringContainer>(0);
            }
            char k = word[0];
            List<StringContainer> list = new List<StringContainer>();
            if (_root.ContainsKey(k))
            {
                StringContainer sd = _root[k];
                list.AddRange(sd.Find(word));

            }
            // A pattern starting with '*' may match words of any first character, so every root is
            // searched with the same pattern, in addition to a root keyed by '*' itself.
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
        public void Add(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            StringContainer cont = null;
            char k = value[0];
            // Only choosing or creating the root is locked, so two threads adding words with the
            // same new first letter get one shared root. The cont.Add call below runs outside this
            // lock.
            lock (_lock)
            {
                if (_root.ContainsKey(k))
                {
                    cont = _root[k];
                }
                else
                {
                    cont = new StringContainer(k, 0);
                    _root[k] = cont;
                }
            }

            cont.Add(value);
        }

        /// <summary>
        /// Depth 0 returns the roots themselves. Deeper levels are gathered from each root's
        /// Get(depth) and concatenated in map order.
        /// </summary>
        public List<StringContainer> Get(int depth)
        {
            // Получить список ключей на заданной глубине

            if (depth == 0)
            {
                return _root.Values.ToList();
            }
            var list = new List<StringContainer>();

            foreach (var item in _root)
            {
                list.AddRange(item.Value.Get(depth));
            }

            return list;
        }

        public IEnumerator<StringContainer> GetEnumerator()
        {
            return _root.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Clear this instance.
        /// </summary>
        public void Clear()
        {
            if (_root != null)
            {
                // Each root is cleared before the map is emptied, so nodes still referenced
                // elsewhere are emptied too.
                foreach (var el in _root)
                {
                    el.Value?.Clear();
                }
                _root.Clear();
            }
        }

        /// <summary>
        /// Get count
        /// </summary>
        /// <value>The count.</value>
        public long Count
        {
            get
            {
                // Get count
                long c = 0;
                // The total is the sum of what each root reports, not the number of roots.
                if (_root != null)
                {
                    foreach (var el in _root)
                    {
                        if (el.Value != null)
                        {
                            c += el.Value.Count;
                        }
                    }
                }
                return c;
            }
        }

    }
}
