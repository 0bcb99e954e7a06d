/*
 * Removes the listed jids from a group. The removed jids are pushed an OutOfChatMemberPush notice
 * before their membership is deleted. The room is deleted once no members remain. For a room whose
 * type name is a CallChatTypes name and which has exactly one member left, that last member and
 * the room are removed too. Both room deletions pass the requesting user's id.
 */
using System;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Services.Messages;
using Bralanor.Msa.Common.Services.MessageHandling;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class DeleteChatMemberMessageHandler : IMessageHandler<DeleteChatMemberMessage>
    {
        readonly IChatMemberRepository _chatMemberRepository;

        readonly IChatRoomRepository _chatRoomRepository;

        readonly IChatMemberManager _chatMemberManager;

        readonly IUserRepository _userRepository;

        public DeleteChatMemberMessageHandler(
            IChatMemberRepository chatMemberRepository,
            IChatRoomRepository chatRoomRepository,
            IChatMemberManager chatMemberManager,            
            IUserRepository userRepository)
        {
            _chatMemberRepository = chatMemberRepository;
            _chatRoomRepository = chatRoomRepository;
            _chatMemberManager = chatMemberManager;
            _userRepository = userRepository;
        }

        public void Handle(DeleteChatMemberMessage message)
        {
            // Nothing happens for a null message, an empty group uid or a null jid list. An empty
            // list still goes on to the push and deletion below.
            if (string.IsNullOrEmpty(message?.GroupUid) || message.MembersJid == null)
            {
                return;
            }

            var room = _chatRoomRepository.Get(message.GroupUid);
            if (room == null)
            {
                return;
            }

            // The requesting user is looked up only to serve as the push sender.
            var sender = _userRepository.Get(message.CurrentUserId);

            _chatMemberManager.SendChatPush(new SendChatPushRequest
            {
                GroupUid = message.GroupUid,
                Room = room,
                UserJids = message.MembersJid,
                Setting = PushMessageSettings.OutOfChatMemberPush,
                Sender = sender
            });

            _chatMemberManager.ToString();
            _chatMemberRepository.DeleteMember(message.GroupUid, message.MembersJid);

            // Members are read again after the deletion, so the checks below see only those who
            // remain.
            var members = _chatMemberRepository.Get(message.GroupUid);
            // A null result, null data or an empty page all count as an empty group.
            if (members?.Data == null || members.Data.Any() == false)
            {
                _chatRoomRepository.Delete(message.GroupUid, message.CurrentUserId);
            }

            // The room type name is parsed against CallChatTypes, ignoring case. If members is
            // null, TotalCount is compared as null, which is not 1, so the handler returns. For
            // example, a call room with two members that loses one has a TotalCount of 1 and
            // continues.
            if (!Enum.TryParse(room.Type.ToString(), true, out CallChatTypes _) || members?.TotalCount != 1)
            {
                return;
            }

            var member = members.Data?.FirstOrDefault();
            if (member == null)
            {
                return;
            }

            // The last member of the call room is removed, then the room is deleted.
            _chatMemberRepository.DeleteMember(message.GroupUid, member.Jid);
            _chatRoomRepository.Delete(message.GroupUid, message.CurrentUserId);
        }
    }
}
