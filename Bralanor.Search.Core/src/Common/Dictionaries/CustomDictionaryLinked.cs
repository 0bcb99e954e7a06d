/*
 * A plain Dictionary presized to the given capacity; it adds no members or behavior of its own.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Dictionary bucket of CascadeDataDictionaryByteV2.
    /// </summary>
    public sealed class CustomDictionaryLinked<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public CustomDictionaryLinked(int capacity) : base(capacity)
        {
        }
    }
}
