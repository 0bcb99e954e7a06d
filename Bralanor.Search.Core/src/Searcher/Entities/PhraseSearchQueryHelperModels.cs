/*
 * Two internal records: a list of term ids, and a found span with start, end and distance.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Searcher.Entities
{
	internal sealed class PhraseBacket
	{
		public List<long> TermdIds;
	}
	internal sealed class PhraseFoundPosition
	{
		public int Start;
		public int End;
		public int Distance;
	}
}
