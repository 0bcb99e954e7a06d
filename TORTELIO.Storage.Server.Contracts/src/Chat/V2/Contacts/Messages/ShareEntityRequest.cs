/*
 * Grants one AccessType on the listed entities of one EntityTypes kind to the given user and role
 * ids, on behalf of User, with Recursive and Notify flags.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class ShareEntityRequest
    {
        public List<long> Ids { get; set; }

        public List<long> UserIds { get; set; }

        public List<long> RoleIds { get; set; }

        public AccessType Type { get; set; }

        public User User { get; set; }

        public EntityTypes EntityType { get; set; }

        public bool Recursive { get; set; }

        public bool Notify { get; set; }
    }
}
