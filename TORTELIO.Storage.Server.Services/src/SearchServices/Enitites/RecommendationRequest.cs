/*
 * Paging request extended with an owner id.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Services.SearchServices.Enitites
{
    public class RecommendationRequest : QueryPaging
    {
        /// <summary>
        /// Copies only Offset and PageSize from the given paging, so OwnerId must be set
        /// separately; a null request throws when it is read.
        /// </summary>
        public RecommendationRequest(QueryPaging request)
        {
            Offset = request.Offset;
            PageSize = request.PageSize;
        }

        public long OwnerId { get; set; }
    }
}
