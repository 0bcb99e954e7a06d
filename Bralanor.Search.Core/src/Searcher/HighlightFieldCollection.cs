/*
 * Holds the matched terms that were found in one field for highlighting.
 */
using Bralanor.Search.Core.Documents;
using System.Collections.Generic;


namespace Bralanor.Search.Core.Searcher;

public sealed class HighlightFieldCollection
{
    public List<IndexFieldTerm> Items { get; set; }
}
