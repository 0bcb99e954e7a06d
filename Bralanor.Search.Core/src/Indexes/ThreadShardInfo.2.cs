/*
 * Pairs an integer thread id with an array of index documents.
 */
namespace Bralanor.Search.Core.Indexes;

internal sealed class ThreadShardInfo
{
    public Documents.IndexDocument[] Documents;
    public int ThreadId;
}
