/*
 * Term lookup result records. The single form pairs one document id with one term id. The fuller
 * form carries a document id with its matched term ids, document count, score, distance and
 * internal document data.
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
		internal IndexDocument Document;
		internal ShortDocs ShortDoc;
		public double Distance;
	}
}
