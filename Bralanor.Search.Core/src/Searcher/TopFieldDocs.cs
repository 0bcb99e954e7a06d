namespace Bralanor.Search.Core.Searcher;

public sealed class TopFieldDocsShard
{
    public List<TopFieldDocs> ShardResult { get; set; }
    public bool IsReady { get; set; }
}

/// <summary>
/// FoundDocs holds only the requested page, so TotalHits can exceed its count.
/// </summary>
public sealed class TopFieldDocs
{
    public Dictionary<long, ShortDocs> FoundDocs { get; set; }
    public int TotalHits { get; set; }
    public string Shard { get; set; }

    // Set when the search skipped resolving external ids: FoundDocs then
    // holds ShortDocs with only Id set, and callers must resolve ExternalId
    // via GetExternalIds.
    internal bool ExternalIdsDeferred { get; set; }
}
