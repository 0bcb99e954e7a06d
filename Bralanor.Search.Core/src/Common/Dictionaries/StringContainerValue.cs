using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Контейнер для хранения строк, каждый символ строки хранится в своем контейнере
    /// </summary>
    public sealed class StringContainerValue<TValue> where TValue : class
    {
        /// <summary>
        /// One lock per node guards its bucket table and its stored word. An add keeps each node's
        /// lock while it calls the child, so it holds every lock on its path at once.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Конструктор
        /// </summary>
        public StringContainerValue(char key, short depth)
        {
            Key = key;
            _depth = depth;
            // A node starts with one bucket. While _size is 1 it can hold a whole word in _key
            // instead of child nodes.
            _size = 1;
        }

        /// <summary>
        /// Родительский контейнер
        /// </summary>
        public StringContainerValue<TValue> Parent { get; set; }

        /// <summary>
        /// Содержит ли контейнер дочерний контейнер с указанным ключом
        /// </summary>
        public bool ContainsKey(char key)
        {
            return FindEntry(key) != null;
        }

        /// <summary>
        /// Получить дочерний контейнер
        /// </summary>
        public StringContainerValue<TValue> this[char key] => FindEntry(key);

        /// <summary>
        /// Содержимое контейнера в виде строки
        /// </summary>
        public override string ToString()
        {
            // A node in the single-word state returns its whole word. Otherwise the word is
            // rebuilt from the Key of this node and its ancestors, which gives only the prefix up
            // to this node.
            if (!string.IsNullOrEmpty(_key))
            {
                return _key;
            }
            StringBuilder b = new StringBuilder();
            var list = new List<char>(33);

            this.Fill(list);

            b.Append(list.ToArray());

            return b.ToString();
        }

        /// <summary>
        /// Собрать строковое представление контейнера
        /// </summary>
        public void Fill(List<char> list)
        {
            // The parent goes first, so the characters come out in order from root to leaf.
            if (Parent != null)
            {
                Parent.Fill(list);
            }
            list.Add(Key);
        }

        /// <summary>
        /// Ключ
        /// </summary>
        public char Key;

        /// <summary>
        /// Значение, если null, значит это не конец слова
        /// </summary>
        public TValue Value { get; protected set; }

        /// <summary>
        /// Добавить значение
        /// </summary>
        public void Add(string key, TValue val)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Adding the word already held in _key changes nothing, and the first value stays. A
            // repeated word stored further down is passed on until it reaches the node that holds
            // it.
            if (key.Equals(_key))
            {
                // Если нужно добавить уже существующий, выходим
                return;
            }
            // Keys are always passed whole. depth is the index of the character that picks the
            // child below this node. Example: at root 'C' (depth 0), "CAT" picks its child by
            // key[1], 'A'.
            int depth = _depth + 1;
            string oldKey = null;

            // The check is repeated under the lock so that two threads cannot both split the same
            // node. The first word is kept here. A second distinct word splits the node: the old
            // word moves to a child and Value is cleared, unless the old word ends on this node and
            // keeps Value here, and the table grows from 1 to 2 buckets.
            if (_size == 1)
            {
                lock (_sync)
                {
                    if (_size == 1)
                    {
                        if (string.IsNullOrEmpty(_key))
                        {
                            _key = key;
                            Value = val;
                            return;
                        }
                        oldKey = _key;
                        _key = null;
                        Resize();
                        if (!string.IsNullOrEmpty(oldKey) && oldKey.Length > depth)
                        {
                            LocalAdd(oldKey, depth, Value);
                            Value = null;
                        }
                    }
                }
            }
            // A word that ends on this node keeps its value here; the first value stays.
            if (key.Length == depth)
            {
                Value ??= val;
                return;
            }
            LocalAdd(key, depth, val);
        }

        /// <summary>
        /// Does nothing when the key has no character at position depth, that is, when the word
        /// ends on this node.
        /// </summary>
        private void LocalAdd(string key, int depth, TValue value)
        {
            if (key.Length > depth)
            {
                char k = key[depth];
                lock (_sync)
                {
                    StringContainerValue<TValue> entry = FindEntry(k);
                    // Если этот символ не существует
                    if (entry == null)
                    {
                        // Добавить его
                        entry = Insert(k);
                    }

                    // Добавить остаток, начиная с текущей позиции
                    entry.Add(key, value);
                }
            }
        }

        private StringContainerValue<TValue> Insert(char key)
        {
            int index = GetIndex(key);
            short depth = (short)(_depth + 1);
            // Parent is set so that Fill and ToString can rebuild the word by walking up.
            StringContainerValue<TValue> entry = new StringContainerValue<TValue>(key, depth) { Parent = this };
            {
                List<StringContainerValue<TValue>> bucket = Buckets[index];
                if (bucket == null)
                {
                    bucket = new List<StringContainerValue<TValue>>(3);
                    Buckets[index] = bucket;
                }
                bucket.Add(entry);
                _count++;
                // The table doubles once there is one child per bucket. Example: after a split
                // there are 2 buckets, and the second child brings _count to 2, so the table grows
                // to 4.
                if (_count == Buckets.Length)
                {
                    Resize();
                }
            }
            return entry;
        }

        /// <summary>
        /// key &amp; 0xFFFF is the character code itself. Example: 'b' (98) with 4 buckets goes to
        /// 98 % 4 = 2.
        /// </summary>
        public int GetIndex(char key)
        {
            return (key & 0xFFFF) % _size;
        }

        /// <summary>
        /// Every child is rehashed with the new modulus. Example: 'b' moves from bucket 0 (98 % 2)
        /// to bucket 2 (98 % 4).
        /// </summary>
        private void Resize()
        {
            int newSize = _size * 2;
            List<StringContainerValue<TValue>>[] newBuckets = new List<StringContainerValue<TValue>>[newSize];
            for (int i = 0; i < Buckets.Length; ++i)
            {
                List<StringContainerValue<TValue>> bucket = Buckets[i];
                if (bucket != null)
                {
                    for (int j = 0; j < bucket.Count; ++j)
                    {
                        StringContainerValue<TValue> entry = bucket[j];

                        int newbucket = (entry.Key & 0xFFFF) % newSize;
                        // Работа с крупными словарями, когда инициируется перенумерация
                        if (newBuckets[newbucket] == null)
                        {
                            newBuckets[newbucket] = new List<StringContainerValue<TValue>>(2);
                        }
                        newBuckets[newbucket].Add(entry);
                    }
                }
            }
            this._size = (short)newSize;
            _buckets = newBuckets;
        }

        /// <summary>
        /// The table is created on first read with the current _size. Any read allocates it,
        /// including one from GetChildren.
        /// </summary>
        private List<StringContainerValue<TValue>>[] Buckets => _buckets ??= new List<StringContainerValue<TValue>>[_size];

        private StringContainerValue<TValue> FindEntry(char key)
        {
            // This checks the field, not the property, so a lookup on a node without children
            // allocates nothing.
            if (_buckets == null)
            {
                return null;
            }
            int index = GetIndex(key);
            List<StringContainerValue<TValue>> bucket = Buckets[index];
            if (bucket != null)
            {
                foreach (var el in bucket)
                {
                    if (el?.Key == key)
                    {
                        return el;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Получить контейнер по строке (ключу)
        /// </summary>
        public StringContainerValue<TValue> Get(string value)
        {
            // Follows value one character per level, starting at index _depth + 1. Returns the
            // node for the last character, or null when a character has no child. Example: from
            // root 'C', "CAT" goes to 'A', then returns its child 'T'. A word still held whole in
            // _key is not reached this way.
            int depth = _depth + 1;
            if (value.Length > depth)
            {
                // Found a character
                char k = value[depth];
                StringContainerValue<TValue> entry = FindEntry(k);
                if (entry != null && value.Length > depth + 1)
                {
                    return entry.Get(value);
                }
                else return entry;
            }
            return null;
        }

        /// <summary>
        /// Получить контейнер по строке (ключу) с учетом "*", "?"
        /// </summary>
        public List<StringContainerValue<TValue>> Gets(string value)
        {
            var list = new List<StringContainerValue<TValue>>();
            int depth = _depth + 1;
            if (value.Length > depth)
            {
                // Found a character
                char k = value[depth];
                // The pattern character at _depth + 1 decides the step. '*' returns this node's
                // whole subtree, '?' tries every child, and any other character must match a
                // child's Key.
                switch (k)
                {
                    case '*':
                        // '*' takes every descendant at any depth, so nothing after the '*' is
                        // checked.
                        List<StringContainerValue<TValue>> l = GetChildren()?.ToList();
                        if (l?.Count > 0)
                        {
                            list.AddRange(l);
                        }
                        break;
                    case '?':
                        if (_buckets != null)
                        {
                            foreach (var arr in _buckets)
                            {
                                if (arr != null)
                                {
                                    foreach (var el in arr)
                                    {
                                        var children = el.GetChildren();
                                        // When '?' is the last pattern character, a child with no
                                        // children whose word has the pattern's length counts as a
                                        // match. Each child is also searched with the same pattern,
                                        // and the next level reads the next position.
                                        if ((value.Length == (depth + 1)) && !children.Any() && el.ToString().Length == value.Length)
                                        {
                                            list.Add(el);
                                        }


                                        var lst = el.Gets(value);
                                        if (lst?.Count > 0)
                                        {
                                            list.AddRange(lst);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        // A node in the single-word state has no children to follow, so its word
                        // is compared directly. With wildcards, the word must match the pattern
                        // position by position up to the first '*' or the pattern's end, with '?'
                        // matching any character, so "CATS" matches "CA?". Without wildcards,
                        // the whole word must be equal.
                        if (_size == 1 && !string.IsNullOrEmpty(_key))
                        {
                            if (value.Contains("?") || value.Contains("*"))
                            {
                                if (MatchesPattern(_key, value))
                                {
                                    list.Add(this);
                                }
                            }
                            else if (_key == value)
                            {
                                list.Add(this);
                            }
                        }
                        else
                        {
                            StringContainerValue<TValue> entry = FindEntry(k);
                            // The child is followed only when the pattern goes on past this
                            // character. A '*' right after it also lets the child itself match, so
                            // "CA*" yields the 'A' node as well as everything below it.
                            if (entry != null && value.Length > depth + 1)
                            {
                                if(value[depth + 1] == '*')
                                {
                                    list.Add(entry);
                                }

                                var lst = entry.Gets(value);
                                if (lst?.Count > 0)
                                {
                                    list.AddRange(lst);
                                }
                            }
                            else if (entry != null && entry.ToString().Length == value.Length)
                            {
                                list.Add(entry);
                            }
                        }
                        break;
                }
            }
            return list;
        }

        /// <summary>
        /// Найти контейнеры с учетом "*" и "?"
        /// </summary>
        public List<StringContainerValue<TValue>> Find(string value)
        {
            if (!string.IsNullOrEmpty(_key))
            {
                // These are the single-word shortcuts. A trailing '*' needs the rest as a prefix,
                // and a trailing '?' also needs equal lengths. Example: "CAT" matches "CA?" but
                // not "C?".
                if (value.EndsWith("*") && _key.StartsWith(value.Replace("*", "")))
                {
                    return new List<StringContainerValue<TValue>>() { this };
                }
                if (value.EndsWith("?"))
                {
                    string w = value.Replace("?", "");
                    if (_key.StartsWith(w) && _key.Length == value.Length)
                    {
                        return new List<StringContainerValue<TValue>>() { this };
                    }
                }
                if (!value.Contains("*") && _key.Length == value.Length && MatchesPattern(_key, value))
                {
                    return new List<StringContainerValue<TValue>>() { this };
                }
            }

            // With no children and no shortcut match, there is nothing to search.
            if (_buckets == null)
            {
                return new List<StringContainerValue<TValue>>(0);
            }

            List<StringContainerValue<TValue>> stack = Gets(value);
            var o = stack.Count;
            return stack;
        }

        private static bool MatchesPattern(string word, string pattern)
        {
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '*')
                {
                    return true;
                }
                if (i >= word.Length || (pattern[i] != '?' && pattern[i] != word[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private void AddChildren(List<StringContainerValue<TValue>> found, List<StringContainerValue<TValue>> list)
        {
            foreach (StringContainerValue<TValue> sd in found)
            {
                list.AddRange(GetChildren(sd));
            }
        }

        private List<StringContainerValue<TValue>> GetChildren(StringContainerValue<TValue> entry)
        {
            if (entry == null)
            {
                // A null entry gives an empty list.
                return new List<StringContainerValue<TValue>>(0);
            }
            return entry.GetChildren().ToList();
        }

        /// <summary>
        /// Получить дочерние контейнеры
        /// </summary>
        public IEnumerable<StringContainerValue<TValue>> GetChildren()
        {
            // Returns the whole subtree depth-first, each node before its descendants, not just
            // the direct children.
            List<StringContainerValue<TValue>> list = new List<StringContainerValue<TValue>>();
            foreach (List<StringContainerValue<TValue>> arr in Buckets.Where(x => x != null))
            {
                foreach (StringContainerValue<TValue> el in arr)
                {
                    list.Add(el);
                    list.AddRange(el.GetChildren());
                }
            }
            return list;
        }

        private List<StringContainerValue<TValue>>[] _buckets;

        /// <summary>
        /// Number of direct children. It is compared with the bucket count to trigger growth.
        /// </summary>
        private short _count;
        private short _size;

        /// <summary>
        /// Index in the word of this node's Key. A root node has 0.
        /// </summary>
        private readonly short _depth = 0;

        /// <summary>
        /// Holds the whole word while the node is in the single-word state. It is cleared when the
        /// node splits.
        /// </summary>
        private string _key = null;

    }
}
