using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher;

/// <summary>
/// One page of search results, keyed by internal document id, with the total hit count.
/// </summary>
public sealed class TopFieldDocs
{
    public Dictionary<long, ShortDocs> FoundDocs { get; set; }
    public int TotalHits { get; set; }

    public string Shard { get; set; }
}
