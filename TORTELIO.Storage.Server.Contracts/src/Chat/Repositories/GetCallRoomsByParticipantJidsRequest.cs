/*
 * Paged query input for call rooms, given a list of participant jids and a separate user jid.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public sealed class GetCallRoomsByParticipantJidsRequest
    {
        public List<string> Jids { get; set; }
        public string UserJid { get; set; }
        public QueryPaging Paging { get; set; }
    }
}
