/*
 * Request to remove a chat group by its numeric id; its RemoveGroup tag is fixed by the type.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class GroupRemoveCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.RemoveGroup;

        [DataMember]
        public long GroupId { get; set; }
    }
}
