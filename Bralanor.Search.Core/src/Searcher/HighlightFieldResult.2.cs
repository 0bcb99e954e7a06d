/*
 * Maps a field name to the terms that matched in that field.
 */
using System.Collections.Generic;


namespace Bralanor.Search.Core.Searcher;

public sealed class HighlightFieldResult
{
    public Dictionary<string, HighlightFieldCollection> Fields;
}
