/*
 * Pairs a key with a list of items; TValue needs a parameterless constructor.
 */
namespace Bralanor.Search.Core.Documents
{
    using System.Collections.Generic;

    internal interface IIndexContainerValue<TKey, TValue> where TValue : new()
    {
        TKey Id { get; set; }
        List<TValue> Items { get; set; }
    }
}
