/*
 * Request tagged UpdateGroup by its type, carrying a numeric group id and a group name.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupUpdateCommand : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.UpdateGroup;

        [DataMember]
        public long GroupId { get; set; }

        [DataMember]
        public string GroupName { get; set; }
    }
}
