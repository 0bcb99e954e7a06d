using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    /// <summary>
    /// Data-access contract for chat room records, looked up by invite link, group uid, numeric id
    /// or member JID.
    /// </summary>
    public interface IChatRoomRepository
    {
        void Save (ChatRoomInfo room);
        ChatRoomInfo GetByLink (string inviteLink);
        ChatRoomInfo Get (string groupUid);
        /// <summary>
        /// Batch form of Get by uid. It returns a list, so one call serves many rooms.
        /// </summary>
        List<ChatRoomInfo> Get (IEnumerable<string> groupUid);
        ChatRoomInfo Get (long id);
        List<ChatRoomInfo> GetByUserJid (string jid);
        /// <summary>
        /// Unlike the single-JID form, this one also filters by room type.
        /// </summary>
        List<ChatRoomInfo> GetByUserJid (IEnumerable<string> jid, ChatRoomInfoTypesEnum type);
        /// <summary>
        /// Returns a paged result, so callers must follow the paging to see every room.
        /// </summary>
        EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request);

        /// <summary>
        /// Возвращает Id коллаборативных комнат, в которых находятся JID из параметра
        /// </summary>
        /// <returns>Id коллаб. комнат</returns>
        /// <param name="jids">JID участников, которых надо проверить</param>
        EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest jids);
        
        /// <summary>
        /// Uset for cleanup service
        /// </summary>
        void Delete (string groupUid, long ownerId);

        /// <summary>
        /// Проверяет состоит ли пользователь в публичной комнате
        /// </summary>
        /// <param name="groupUid">Комната в which state groupType == 1</param>
        /// <param name="userId">userId</param>
        bool IsMember (string groupUid, long userId);
        /// <summary>
        /// Обновление даты последней активности
        /// </summary>
        /// <param name="groupUids">Список групп</param>
        void UpdateLastActivity (List<string> groupUids);
        /// <summary>
        /// Produces the invite link that GetByLink resolves back to the room.
        /// </summary>
        string GenerateLink(string groupUid);
    }
}
