/*
 * Keeps, as public mutable fields, the state of an internal phrase search: found positions, an int
 * slop, a direction flag, the field name, the term-id buckets, the previous field terms and a
 * per-document result map.
 */
using System.Collections.Generic;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;

namespace Bralanor.Search.Core.Searcher.Entities
{
	internal sealed class PhraseQueryContext
	{
		public List<PhraseFoundPosition> Positions = new List<PhraseFoundPosition>();
		public int Slop;
		public bool ShowHighlight { get; set; }
		public List<long>[] backetIds;
		public string field;
		public bool InDirection;
		public List<IndexFieldTerm> Prev;
		public TermBacket[] backets;
		public IDictionary<long, FindTermResult> DocTerms;
	}
}
