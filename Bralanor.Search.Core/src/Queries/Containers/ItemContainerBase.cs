/*
 * Base node of a parsed query tree. Each node records its span, value, name and field, a parent
 * link and a list of children, which every constructor creates through the parameterless one.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Queries.Containers
{
    abstract class ItemContainerBase
    {
        public ItemType ItemType { get; set; }
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }
        public string Field { get; set; }
        public ItemContainerBase Parent { get; set; }

        public List<ItemContainerBase> Children { get; }

        protected ItemContainerBase()
        {
            Children = new List<ItemContainerBase>();
        }

        protected ItemContainerBase(int startIndex) : this()
        {
            StartIndex = startIndex;
        }

        protected ItemContainerBase(int startIndex, int endIndex, string value,string name) : this(startIndex)
        {
            EndIndex = endIndex;
            Value = value;
            Name = name;
        }


        /// <summary>
        /// Flattens the subtree depth-first, with each child listed before its descendants and
        /// without this node itself. A node with children B (which has child C) and D yields B, C,
        /// D.
        /// </summary>
        public List<ItemContainerBase> GetAll()
        {
            var result = new List<ItemContainerBase>();

            Children.ForEach(x =>
            {
                result.Add(x);
                result.AddRange(x.GetAll());
            });

            return result;
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
