/*
 * Result shapes for searches: a total count with untyped items, plus a variant that adds a topics
 * array.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
	public class SearchResponse
	{
		public int TotalCount { get; set; }
		public List<object> Items { get; set; }
	}

	public sealed class SearchTopicsResponse : SearchResponse
	{
		public object[] Topics { get; set; }
	}
}
