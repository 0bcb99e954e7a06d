/*
 * Marks a character the query builder passes over, since GetQuery ignores items of ItemType.Char.
 * Only the parameterless constructor sets that type here.
 */
using Bralanor.Search.Core.Common;
using System;

namespace Bralanor.Search.Core.Queries.Containers
{
    /// <summary>
    /// SkipCharacter
    /// </summary>
    internal class CharContainer : ItemContainerBase
    {
        public CharContainer() : base()
        {
            ItemType = ItemType.Char;
        }

        public CharContainer(int startIndex) : base(startIndex)
        {
        }

        public CharContainer(int startIndex, int endIndex, string value, string name) : base(startIndex, endIndex, value, name)
        {
        }
    }
}
