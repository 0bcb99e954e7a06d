/*
 * Request tagged ChangeMembership that applies one ActionType to a list of user ids in one group.
 * MembershipChangedNotification carries the same group id and action, with ChatUser records.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class MembershipChangeCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.ChangeMembership;

        [DataMember]
        public ActionType Action { get; set; }

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public List<long> UsersIds { get; set; }
    }
}
