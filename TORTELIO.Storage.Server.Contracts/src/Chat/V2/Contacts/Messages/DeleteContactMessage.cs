/*
 * Message listing the ids of contacts to delete in one batch.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class DeleteContactMessage
    {
        public List<long> Ids { get; set; }
    }
}
