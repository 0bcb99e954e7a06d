/*
 * Holds a total hit count for one entity type.
 */
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
	public sealed class SearchCountResponse
	{
		public int TotalCount { get; set; }

		public EntityTypes Type { get; set; }
	}
}
