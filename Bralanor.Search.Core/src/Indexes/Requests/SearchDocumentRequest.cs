/*
 * Holds the parameters of a document search as settable properties with no validation or defaults.
 * Count and Offset therefore start at zero, and every reference or nullable property, including
 * the four date bounds, Order and TotalHitsLimit, starts null.
 */
using Bralanor.Search.Core.Common.Entities.Searchers;
using Bralanor.Search.Core.Indexes.Entities;
using System;
using System.Collections.Generic;

namespace Bralanor.Search.Core.Indexes.Requests
{
	public sealed class SearchDocumentRequest
	{
		public List<string> Ids { get; set; }
		public string Query { get; set; }
		public DateTime? StartTimestamp { get; set; }
		public DateTime? EndTimestamp { get; set; }
		public DateTime? StartPublish { get; set; }
		public DateTime? EndPublish { get; set; }
		public string Field { get; set; }
		public int Count { get; set; }
		public int Offset { get; set; }

		public List<string> Fields { get; set; }
		public List<FilterData> Filters { get; set; }
		public SortOrder? Order { get; set; }
		public string OrderField { get; set; }
		public string IndexName { get; set; }
		public bool IsShort { get; set; }
		public int? TotalHitsLimit { get; set; }
	}
}
