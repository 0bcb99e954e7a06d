/*
 * Builds a ChatMember for a user in a chat room, marked enabled and admin only when the user's id
 * equals the owner id, with a null ContactId becoming 0. The first overload takes the room name,
 * push flag and ban end from an existing room-member record; the second takes the room's GroupUid,
 * always enables notifications and leaves UntilDate unset.
 */
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Helpers
{
    public static class UserHelpers
    {
        public static ChatMember MapChatMember(this User user, ChatRoomMember chatRoomMember, long ownerId)
        {
            var member = new ChatMember
            {
                GroupUid = chatRoomMember.RoomName,
                IsEnabled = true,
                CanSendNotification = chatRoomMember.IsPushEnabled,
                Jid = user.Jid,
                UserId = user.Id,
                UntilDate = chatRoomMember.BanUntil,
                ContactId = user.ContactId.GetValueOrDefault(),
                IsAdmin = user.Id == ownerId,
            };

            return member;
        }

        public static ChatMember MapChatMember(this User user, ChatRoomInfo room)
        {
            var member = new ChatMember
            {
                GroupUid = room.GroupUid,
                IsEnabled = true,
                CanSendNotification = true,
                Jid = user.Jid,
                UserId = user.Id,
                ContactId = user.ContactId.GetValueOrDefault(),
                IsAdmin = user.Id == room.OwnerId
            };

            return member;
        }
    }
}
