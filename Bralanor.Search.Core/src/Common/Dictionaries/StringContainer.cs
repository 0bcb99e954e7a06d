using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Node of a character tree of words: each character of a word has its own node, and the
    /// node of a word's last character is marked as a word end.
    /// </summary>
    public sealed class StringContainer
    {
        private readonly object _sync = new object();
        private readonly Dictionary<char, StringContainer> _children = new Dictionary<char, StringContainer>();
        private readonly int _depth;
        private bool _isWord;

        public StringContainer(char key, int depth)
        {
            Key = key;
            _depth = depth;
        }

        public char Key { get; }

        public StringContainer Parent { get; private set; }

        /// <summary>
        /// Number of words ending at this node or below it.
        /// </summary>
        public long Count
        {
            get
            {
                lock (_sync)
                {
                    return (_isWord ? 1 : 0) + _children.Values.Sum(x => x.Count);
                }
            }
        }

        /// <summary>
        /// Adds a whole word whose character at this node's depth is Key.
        /// </summary>
        public void Add(string value)
        {
            var node = this;
            for (var i = _depth + 1; i < value.Length; i++)
            {
                var parent = node;
                lock (parent._sync)
                {
                    if (!parent._children.TryGetValue(value[i], out node))
                    {
                        node = new StringContainer(value[i], i) { Parent = parent };
                        parent._children[value[i]] = node;
                    }
                }
            }
            node._isWord = true;
        }

        /// <summary>
        /// The node of the word's last character, or null when the word is not in the tree.
        /// </summary>
        public StringContainer Get(string value)
        {
            var node = this;
            for (var i = _depth + 1; i < value.Length && node != null; i++)
            {
                lock (node._sync)
                {
                    node._children.TryGetValue(value[i], out node);
                }
            }
            return node;
        }

        /// <summary>
        /// Nodes at the given depth of the tree below this node.
        /// </summary>
        public List<StringContainer> Get(int depth)
        {
            if (depth <= _depth)
            {
                return depth == _depth ? new List<StringContainer> { this } : new List<StringContainer>(0);
            }
            return Children().SelectMany(x => x.Get(depth)).ToList();
        }

        /// <summary>
        /// Word ends at this node or below it whose words match the pattern, where '*' stands for
        /// any characters and '?' for one.
        /// </summary>
        public List<StringContainer> Find(string pattern)
        {
            var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            return GetChildren(true).Prepend(this).Where(x => x._isWord && regex.IsMatch(x.ToString())).ToList();
        }

        /// <summary>
        /// Every node below this one, each before its descendants; with onlyWords only word ends.
        /// </summary>
        public IEnumerable<StringContainer> GetChildren(bool onlyWords)
        {
            foreach (var child in Children())
            {
                if (!onlyWords || child._isWord)
                {
                    yield return child;
                }
                foreach (var item in child.GetChildren(onlyWords))
                {
                    yield return item;
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _children.Clear();
            }
        }

        /// <summary>
        /// The word spelled from the tree's root down to this node.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            for (var node = this; node != null; node = node.Parent)
            {
                builder.Insert(0, node.Key);
            }
            return builder.ToString();
        }

        private List<StringContainer> Children()
        {
            lock (_sync)
            {
                return _children.Values.ToList();
            }
        }
    }
}
