/*
 * Declares chat storage lookups and updates, most of them keyed by a user id: room membership and
 * call checks, a per-room push switch, single and bulk EoChatGroup member changes, last-active
 * dates, an application check by login, and user geolocations.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatRepository
    {
        /// <summary>
        /// groupType is optional and defaults to null, so callers may pass only the user id.
        /// </summary>
        ChatRoomData GetChatMembers(long userId, List<string> groupType = null);
        ChatRoomMembers GetRoomMembers(string roomName, long userId);
        ChatRoomMembers GetRoom(string roomName, long userId);
        bool CanCallToGroup(CanCallToRequest request);
        bool CanCallToUser(CanCallToRequest request);
        void SetPushEnabled(bool isEnabled, string roomUid, long userId);
        bool IsPushEnabled(string roomName, long userId);


        List<ChatRoomMember> GetEoChatGroups(string jid);
        void AddEoChatGroupMember(ChatRoomMember roomMember, long userId);
        /// <summary>
        /// The Bulk variants take a ChatRoomMembers value in place of one ChatRoomMember, with the
        /// same acting userId.
        /// </summary>
        void AddEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId);
        void DeleteEoChatGroupMember(ChatRoomMember roomMember, long userId);
        void DeleteEoChatGroupMemberBulk(ChatRoomMembers roomMember, long userId);
        void BanEoChatGroupMember(ChatRoomMember roomMember, long userId);

        DateTime? GetLastActiveDate(long userId);
        void InsertLastActiveDate(long userId);
        /// <summary>
        /// Takes a day count rather than a user id, unlike the other last-active methods.
        /// </summary>
        void DeleteLastActiveDate(int days);

        bool HasApplication(string login);

        void AddGeolocation(ChatUserGeolocation location);

        List<ChatUserGeolocation> GetChatUserGeolocations(List<long> contactsIds);
    }
}
