/*
 * Wraps a batch of contacts to be indexed together.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class IndexingContactMessage
    {
        public List<Contact> Contacts { get; set; }
    }
}
