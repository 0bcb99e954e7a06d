/*
 * Request for one user's calls, paged by QueryPaging from the chat V2 contracts.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    public class GetUserCallsRequest
    {
        /// <summary>
        /// Параметры пагинации
        /// </summary>
        public QueryPaging Paging { get; set; }

        public long UserId { get; set; }
    }
}
