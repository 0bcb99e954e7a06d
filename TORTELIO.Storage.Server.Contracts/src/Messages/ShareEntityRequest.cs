/*
 * Share request: entity ids of one EntityType, target user and role ids, access type, a User, and
 * flags for recursion and notification.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Messages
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
