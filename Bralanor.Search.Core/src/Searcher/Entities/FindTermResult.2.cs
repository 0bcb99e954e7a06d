/*
 * Result records for term lookups: a single document and term pair, and a per-document match that
 * gathers matched term ids, field terms and scoring values.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Searcher.Entities
{
    public sealed class FindTermResultSingle
    {
        public long DocumentId;
        public long TermId;
    }
    public sealed class FindTermResult
    {
        public long DocumentId;
        public List<long> TermIds;
        public List<IndexFieldTerm> FieldTerms;
        public long DocumentCount;
        public double Tfidf;
        public double Distance;
        internal IndexDocument Document;
        internal ShortDocs ShortDoc;
    }
}
