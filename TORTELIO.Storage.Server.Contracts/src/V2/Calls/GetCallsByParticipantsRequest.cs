/*
 * Request for calls filtered by a set of participant user ids, with QueryPaging from the chat V2
 * contracts selecting the page.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Contracts.V2.Calls
{
    public class GetCallsByParticipantsRequest
    {
        /// <summary>
        /// Параметры пагинации
        /// </summary>
        public QueryPaging Paging { get; set; }

        /// <summary>
        /// Участники группы
        /// </summary>
        public List<long> UserIds { get; set; }
    }
}
