/*
 * Totals and hits of a search; callers get null instead when the body is empty.
 */
namespace Bralanor.Search.Core.Rest.Entities;

public sealed class IndexSearchResult
{
    public bool IsReady { get; set; }
    public long TotalHits { get; set; }
    public long ScoreDocs { get; set; }
    public int ReadyIndexes { get; set; }
    public IndexSearchResultHits[] Hits { get; set; }
}
