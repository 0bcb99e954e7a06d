/*
 * Holds highlight output for one document: matched index field terms grouped by field name.
 */
using Bralanor.Search.Core.Documents;
namespace Bralanor.Search.Core.Searcher;
public sealed class HighlightFieldResult
{
    public Dictionary<string, HighlightFieldCollection> Fields;
}

public sealed class HighlightFieldCollection
{
    public List<IndexFieldTerm> Items { get; set; }
}
