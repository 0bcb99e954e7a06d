/*
 * Models a node in a keyed graph where each item holds a set of string values, children keyed by
 * their Key, and a list of parents. AddChild links both directions. AllValues walks every
 * descendant reachable through children to gather the item's own and inherited values without
 * duplicates.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Common.Repositories.Interfaces
{
    /// <summary>
    /// Элемент викибазы
    /// </summary>
    public sealed class WikiItem
    {
        /// <summary>
        /// Children by Key; adding another child with the same key replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, WikiItem> _children;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="key"></param>
        public WikiItem(string key)
        {
            Key = key;
            // Used as a set: each value is stored as both key and value.
            _values = new Dictionary<string, string>();
            _children = new Dictionary<string, WikiItem>();
            Parents = new List<WikiItem>(2);
        }

        /// <summary>
        /// Значения
        /// </summary>
        private Dictionary<string, string> _values { get; set; }

        /// <summary>
        /// Ключ
        /// </summary>
        public string Key
        {
            get;
            protected set;
        }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Контекст
        /// </summary>
        public string[] Context
        {
            get;
            set;
        }

        /// <summary>
        /// Значение
        /// </summary>
        public string Value
        {
            get;
            set;
        }

        /// <summary>
        /// Описание 
        /// </summary>
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Информация об источнике
        /// </summary>
        public string Info
        {
            get;
            set;
        }

        /// <summary>
        /// Все значения
        /// </summary>
        public List<string> Values
        {
            get
            {
                // A new list is built on each read, so callers may change it without affecting the
                // item.
                return _values.Keys.ToList();
            }
        }

        /// <summary>
        /// Кэш всех значений
        /// </summary>
        public List<string> AllValues
        {
            get
            {
                // Computed anew on every read by walking the whole descendant graph; nothing is
                // cached. For example, if A has value "x" and child B has "x" and "y", A.AllValues
                // gives x and y.
                List<string> items = new List<string>();
                items.AddRange(_values.Keys);

                Dictionary<string, WikiItem> dict = new Dictionary<string, WikiItem>();
                GetChildren(dict);
                foreach (WikiItem item in dict.Values)
                {
                    if (item.Values != null)
                    {
                        items.AddRange(item.Values);
                    };
                }
                return items
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>
        /// Последовательное заполнеие всех дочерних элементов
        /// </summary>
        /// <param name="dict">Словарь</param>
        internal void GetChildren(Dictionary<string, WikiItem> dict)
        {
            if (Children == null)
            {
                return;
            }

            foreach (WikiItem child in Children)
            {
                // Keys already collected are skipped, which ends cycles and visits each key once
                // even when reachable along several paths. Two different items sharing a key count
                // once, and the first one found wins.
                if (dict.ContainsKey(child.Key))
                {
                    continue;
                }
                dict[child.Key] = child;
                child.GetChildren(dict);
            }
        }

        /// <summary>
        /// Все дочерние элементы
        /// </summary>
        public IEnumerable<WikiItem> Children
        {
            get
            {
                return _children.Values;
            }
        }

        /// <summary>
        /// Все родители
        /// </summary>
        public List<WikiItem> Parents
        {
            get;
            set;
        }

        /// <summary>
        /// Добавить элемент как дочерний
        /// </summary>
        /// <param name="item">Элемент</param>
        public void AddChild(WikiItem item)
        {
            // An earlier child with the same key is replaced here but keeps this item in its
            // Parents. Adding the same item twice puts this item in its Parents twice.
            _children[item.Key] = item;
            item.Parents.Add(this);
        }

        /// <summary>
        /// Добавить значения
        /// </summary>
        /// <param name="item">Значение</param>
        public void AddValues(string item)
        {
            // Repeated values are ignored, compared with the default case-sensitive string
            // comparer.
            if (!_values.ContainsKey(item))
            {
                _values.Add(item, item);
            }
        }

        /// <summary>
        /// Описание
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, key "city" is shown as "{city}".
            return "{" + Key + "}";
        }
    }
}
