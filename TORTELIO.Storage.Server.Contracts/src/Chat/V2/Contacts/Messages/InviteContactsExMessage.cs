/*
 * Message naming several contact ids to invite into one group uid, along with an owner id.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class InviteContactsExMessage
    {
        public List<long> ContactIds { get; set; }
        public long OwnerId { get; set; }
        public string GroupUid { get; set; }
    }
}
