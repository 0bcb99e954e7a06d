/*
 * Pairs an owner id with paging settings for a paged lookup.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public class GetPagingRecommendation
    {
        public long OwnerId { get; set; }
        public QueryPaging Paging { get; set; }
    }
}
