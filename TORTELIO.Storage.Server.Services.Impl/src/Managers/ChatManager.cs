/*
 * Looks up and creates chat rooms for a user. Rooms come from the repositories and pass through
 * RoomMap, which sets an avatar URL from the configured site URL and calls FileRoom with the
 * requesting user's id. New rooms get a fresh invite link, generated and saved under one lock
 * within this instance. Joining by link finds the room, requires a non-empty invite link after
 * mapping, and invites the user through the member manager with the room owner as inviter.
 */
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using System;
using System.Collections.Generic;
using UrlImageType = TORTELIO.Storage.Server.Contracts.Chat.V2.Users.AvatarType;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    public class ChatManager : IChatManager
    {
        private readonly IChatRepository _chatRepository;
        private readonly IChatRoomRepository _chatRoomRepository;
        private readonly IChatMemberManager _chatMemberManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IChatMemberRepository _chatMemberRepository;

        public ChatManager(IChatRepository chatRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager,
            IMessageSettingsService messageSettingsService,
            IChatMemberRepository chatMemberRepository)
        {
            _chatRepository = chatRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _messageSettingsService = messageSettingsService;
            _chatMemberRepository = chatMemberRepository;
        }

        public ChatRoomData Get(long userId, List<string> groupType = null)
        {
            // A null groupType is passed through to the repository unchanged; each returned room
            // is then mapped in place and the same data object is returned.
            var data = _chatRepository.GetChatMembers(userId, groupType);

            foreach (var room in data.Rooms)
            {
                RoomMap(room, userId);
            }

            return data;
        }

        public ChatRoomInfo GetByLink(string inviteLink, long userId)
        {
            if (string.IsNullOrEmpty(inviteLink))
            {
                return null;
            }

            var chatRoomInfo = _chatRoomRepository.GetByLink(inviteLink);

            if (chatRoomInfo == null)
            {
                return null;
            }

            // Members are loaded by GroupUid before RoomMap runs.
            chatRoomInfo.Members = _chatMemberRepository.Get(chatRoomInfo.GroupUid).Data;

            RoomMap(chatRoomInfo, userId);

            // The link is checked only after RoomMap, so a room whose InviteLink is empty at this
            // point is reported as null, not as an error as Registry does.
            if (string.IsNullOrEmpty(chatRoomInfo.InviteLink))
            {
                chatRoomInfo = null;
            }

            return chatRoomInfo;
        }

        private void RoomMap(ChatRoomInfo room, long userId)
        {
            // The fixed host is used only when the setting is null. For room Id 42 the result is
            // {siteUrl}/api/v2/Chat/GetAvatar?id=42&numPhoto=0&type= followed by the Room value
            // cast to int.
            var siteUrl = _messageSettingsService.Get(MessageKeys.SiteUrl) ?? "http://cdapi.example";
            room.Photo = $"{siteUrl}/api/v2/Chat/GetAvatar?id={room.Id}&numPhoto=0&type={(int) UrlImageType.Room}";

            room.FileRoom(userId);
        }

        /// <summary>
        /// Shared by every new-room save on this instance, so two concurrent saves cannot both pass
        /// NewShortGuid's lookup with the same link before either is stored.
        /// </summary>
        private readonly object _obj = new object();

        public void Save(ChatRoomInfo item)
        {
            // Id 0 marks a new room, and only then is a link assigned; existing rooms keep
            // whatever InviteLink they carry.
            if (item.Id == 0)
            {
                lock (_obj)
                {
                    item.InviteLink = NewShortGuid();
                    _chatRoomRepository.Save(item);
                }
                return;
            }

            _chatRoomRepository.Save(item);
        }

        private string NewShortGuid()
        {
            string link;

            // Retries until the link is non-empty and no stored room has it; each attempt costs
            // one repository lookup.
            do
            {
                link = Guid.NewGuid().ToShortGuid();
            } while (string.IsNullOrEmpty(link) || _chatRoomRepository.GetByLink(link) != null);

            return link;
        }

        public ChatRoomInfo Registry(string link, User user)
        {
            if (string.IsNullOrEmpty(link))
            {
                throw new Exception("Empty link");
            }

            var roomInfo = _chatRoomRepository.GetByLink(link);

            if (roomInfo == null)
            {
                throw new Exception("Chat not foind");
            }

            // Mapped before the link check, as in GetByLink.
            RoomMap(roomInfo, user.Id);
            if (string.IsNullOrEmpty(roomInfo.InviteLink))
            {
                throw new Exception("Link is disabled");
            }

            // The invite is issued in the owner's name with Invite state, and the joining user
            // goes in as CurrentUser.
            var invitedUsers = _chatMemberManager.GetUsersWithCheck(new List<string> { user.Jid });

            _chatMemberManager.Invite(new ChatMemberInvite
            {
                GroupUid = roomInfo.GroupUid,
                MemberUsers = invitedUsers,
                UserId = roomInfo.OwnerId,
                State = ChatMemberStates.Invite,
                PushMessageSettingName = PushMessageSettings.SettingsInviteRequests,
                CurrentUser = user
            });

            return roomInfo;
        }
    }
}
