/*
 * Holds one filter value with its condition, and links to the next clause through Next, forming a
 * singly linked chain.
 */
using Bralanor.Search.Core.Common.Entities.Searchers;
using Bralanor.Search.Core.Documents;
using System.Diagnostics.CodeAnalysis;

namespace Bralanor.Search.Core.Indexes.Requests
{
	public sealed class FilterClause
	{
		public FilterCondition Condition { get; set; }
		public FilterField Value { get; set; }

		public FilterClause Next { get; set; }
	}

}
