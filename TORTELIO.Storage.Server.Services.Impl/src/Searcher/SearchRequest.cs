/*
 * Describes a search: the query text, the entity type, the requesting user and a field to search,
 * with paging from PagingRequestBase. IsCount asks for a count only.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Impl.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
	public sealed class SearchRequest : PagingRequestBase
	{
		public string Query { get; set; }
		public EntityTypes Type { get; set; }
		public User User { get; set; }
		public string SearchField { get;set; }
		public bool IsCount { get; set; }
	}
}
