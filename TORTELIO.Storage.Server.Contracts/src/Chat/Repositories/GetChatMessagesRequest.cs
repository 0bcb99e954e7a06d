using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Filter and page of a chat message query; unset fields do not filter.
    /// </summary>
    public class GetChatMessagesRequest
    {
        public List<long> Ids { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public long? UserId { get; set; }
        public long? RoomId { get; set; }
        public int? Count { get; set; }
        public int? Offset { get; set; }
    }
}
