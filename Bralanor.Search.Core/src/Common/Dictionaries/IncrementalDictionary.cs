using Bralanor.Search.Core.Common.Collections;

namespace Bralanor.Search.Core.Common.Dictionaries
{
    /// <summary>
    /// Dictionary for keys that grow from zero one by one (ids, line numbers): the keys index
    /// chunked slots directly, with no hashing.
    /// </summary>
    public sealed class IncrementalDictionary<TValue> : ChunkedArray<TValue>
    {
        public IncrementalDictionary(int capacity)
        {
        }
    }
}
