/*
 * A single search hit: internal and external id, optional score, matched terms and per-field
 * highlights.
 */
using Bralanor.Search.Core.Common.Entities.Terms;
using System.Collections.Generic;


namespace Bralanor.Search.Core.Searcher;

public sealed class ShortDocs
{
    public string ExternalId;

    public long Id;
    public double? Score;
    public List<Term> Terms;
    public HighlightFieldResult Highlights;


    public override string ToString()
    {
        return $"ExternalId:{ExternalId};Score:{Score};";
    }
}
