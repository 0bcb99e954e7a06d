/*
 * Orders for query hits; None is 0 and so the default.
 */
namespace Bralanor.Search.Core.Indexes.Segments.Querying
{
    internal enum SortMode
    {
        None,
        Relevance,
        Published,
        Timestamp
    }
}
