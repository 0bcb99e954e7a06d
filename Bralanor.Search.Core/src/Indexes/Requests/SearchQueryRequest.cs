/*
 * Extends the query request base with ids, date bounds, highlight and short flags, a filter chain
 * and a hit limit, plus two derived checks.
 */
using Bralanor.Search.Core.Common.Entities.Searchers;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Bralanor.Search.Core.Indexes.Requests
{
	public class SearchQueryRequest : SearchQueryRequestBase<Query>
	{
		public List<string> Ids { get; set; }
		public DateTime? StartTimestamp { get; set; }
		public DateTime? EndTimestamp { get; set; }
		public DateTime? StartPublish { get; set; }
		public DateTime? EndPublish { get; set; }
		public bool ShowHighlight { get; set; }
		public bool? IsShort { get; set; }
		public FilterClause Filter { get; set; }
		public int? TotalHitsLimit { get; set; }

		internal bool DeferExternalIds { get; set; }

		/// <summary>
		/// True when any of the four date bounds is set; one bound alone is enough.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public bool NeedFilterByDateDocuments => StartPublish.HasValue
		                                         || EndTimestamp.HasValue 
		                                         || EndPublish.HasValue 
		                                         || StartTimestamp.HasValue;

		/// <summary>
		/// True for any non-empty OrderField, whether or not Order is set.
		/// </summary>
		[ExcludeFromCodeCoverage]
		public bool NeedSortDocuments => !string.IsNullOrEmpty(OrderField);

		/// <summary>
		/// The copy is shallow apart from Query: Ids, Fields and the Filter chain stay shared with
		/// the source. DeferExternalIds is not copied, so a clone starts with it false.
		/// </summary>
		public SearchQueryRequest Clone()
		{
			return new SearchQueryRequest()
			{
				EndPublish = EndPublish,
				EndTimestamp = EndTimestamp,
				Ids = Ids,
				IsShort = IsShort,
				ShowHighlight = ShowHighlight,
				StartPublish = StartPublish,
				StartTimestamp = StartTimestamp,
				Field = Field,
				Fields = Fields,
				Offset = Offset,
				Query = Query.Clone(),
				Order = Order,
				OrderField = OrderField,
				Size = Size,
				Filter = Filter,
				TotalHitsLimit = TotalHitsLimit
			};
		}
	}
}
