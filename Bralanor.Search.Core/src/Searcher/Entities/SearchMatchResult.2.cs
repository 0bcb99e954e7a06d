/*
 * Holds matched field terms together with documents keyed by a long id.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public class SearchMatchResult
    {
        public List<IndexFieldTerm> Terms { get; set; }
        public Dictionary<long, IndexDocument> Docs { get; set; }
    }
}
