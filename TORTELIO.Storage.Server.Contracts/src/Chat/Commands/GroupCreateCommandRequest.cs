/*
 * Request to create a chat group, carrying a group name and member user ids; its CreateGroup tag
 * is fixed by the type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupCreateCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.CreateGroup;

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public List<long> UsersIds { get; set; }
    }
}
