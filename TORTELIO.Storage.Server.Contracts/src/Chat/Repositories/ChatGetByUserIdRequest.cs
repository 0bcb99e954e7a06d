/*
 * Query input for a user's chats, split into pages by QueryPaging and narrowed by a list of group
 * type strings.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public class ChatGetByUserIdRequest
    {
        public QueryPaging Paging { get; set; }
        public long UserId { get; set; }
        public List<string> GroupType { get; set; }
    }
}
