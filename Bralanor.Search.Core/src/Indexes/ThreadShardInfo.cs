/*
 * Holds an array of index documents together with an integer thread id.
 */
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Indexes
{
    internal sealed class ThreadShardInfo
    {
        public Bralanor.Search.Core.Documents.IndexDocument[] Documents;
        public int ThreadId;

    }
}
