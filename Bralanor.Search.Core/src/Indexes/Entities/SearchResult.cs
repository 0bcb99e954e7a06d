/*
 * Aggregated outcome of a search: hit counts, readiness, documents, matched terms, highlights and
 * scores keyed by string, and the originating request. The constructor pre-creates Documents as a
 * LargeListCollection plus empty Highlights and Score maps, while Terms and Request stay null
 * until set.
 */
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Searcher;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Entities;

public sealed class SearchResult
{
    public SearchResult()
    {
        Documents = new LargeListCollection<IndexDocument>(100, 128);
        Highlights = new Dictionary<string, HighlightFieldResult>();
        Score = new Dictionary<string, double?>();
    }

    public long TotalHits { get; set; }
    public long ScoreDocs { get; set; }
    public bool IsReady { get; set; }
    public int ReadyIndexes { get; set; }
    public IList<IndexDocument> Documents { get; set; }
    public Dictionary<string, List<Term>> Terms { get; set; }
    public SearchQueryRequest Request { get; set; }
    public Dictionary<string, HighlightFieldResult> Highlights;
    public Dictionary<string, double?> Score;
}
