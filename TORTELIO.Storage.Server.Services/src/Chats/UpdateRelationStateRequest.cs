/*
 * Input for changing one relation: the owner user, the related contact's id and the state to set.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Services.Chats
{
    public class UpdateRelationStateRequest
    {
        public User Owner { get; set; }
        public long RelationContactId { get; set; }
        public ChatUserRelationState State { get; set; }
    }
}
