/*
 * Wraps a batch of contacts to be saved together.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class PersistContactMessage
    {
        public List<Contact> Contacts { get; set; }
    }
}
