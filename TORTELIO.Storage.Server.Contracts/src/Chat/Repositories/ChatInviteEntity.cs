/*
 * Links a contact id to a group uid, together with an owner's user id.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public class ChatInviteEntity
    {
        public string GroupUid { get; set; }
        public long ContactId { get; set; }
        public long OwnerUserId { get; set; }
    }
}
