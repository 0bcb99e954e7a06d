/*
 * Handles an AddCallMessage by loading the call's chat room, or building it from the message when
 * none is stored, then adjusting its type, copying message data onto it and saving it. The owner's
 * jid is added to the member list first. As a result, the owner counts toward the more-than-two
 * check and is looked up with the other members. The room's member list is rebuilt from user
 * records on every message rather than merged with the stored one.
 */
using System;
using System.Linq;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Auth;
using Bralanor.Msa.Common.Services.MessageHandling;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public class AddCallMessageHandler: IMessageHandler<AddCallMessage>
    {
        readonly IChatRoomRepository _roomRepository;

        readonly IUserRepository _userRepository;

        readonly IChatMemberRepository _chatMemberRepository;

        public AddCallMessageHandler(
            IChatRoomRepository roomRepository,
            IUserRepository userRepository,
            IChatMemberRepository chatMemberRepository)
        {
            _roomRepository = roomRepository;
            _userRepository = userRepository;
            _chatMemberRepository = chatMemberRepository;
        }

        public void Handle(AddCallMessage message)
        {
            if (message == null)
            {
                return;
            }

            if (!message.MemberJids.FastAny())
            {
                return;
            }

            // The check ignores case and appends to the message's own list. With members ["a","b"]
            // and owner "A", nothing is added. With owner "c", the list grows to three, which
            // triggers the type change below.
            if (!message.MemberJids.Any(x => string.Equals(x, message.OwnerJid, StringComparison.InvariantCultureIgnoreCase)))
            {
                message.MemberJids.Add(message.OwnerJid);
            }

            var room = _roomRepository.Get(message.GroupUid);
            if (room == null)
            {
                // A room is created only when message.Type parses, ignoring case, as a
                // ChatRoomInfoTypesEnum name. Otherwise the message is dropped and nothing is
                // saved.
                if (!Enum.TryParse(message.Type, true, out ChatRoomInfoTypesEnum type))
                {
                    return;
                }

                room = new ChatRoomInfo
                {
                    OwnerId = message.OwnerId,
                    Created = message.Created,
                    OwnerJid = message.OwnerJid,
                    GroupUid = message.GroupUid,
                    Title = message.Title,
                    Description = message.Description,
                    Password = message.Password,
                    IsEnabled = true,
                    Type = type
                };
            }

            // Only Call and TransferCall rooms change: Call becomes ExternalCall and TransferCall
            // becomes TransferExternalCall. This happens when members are already stored for the
            // group or the list holds more than two jids. Two jids and no stored members stay
            // Call.
            if (room.Type == ChatRoomInfoTypesEnum.Call || room.Type == ChatRoomInfoTypesEnum.TransferCall)//call
            {
                if (_chatMemberRepository.Get(message.GroupUid).Data.FastAny() || message.MemberJids.Count > 2)
                {
                    room.Type = room.Type == ChatRoomInfoTypesEnum.Call
                        ? ChatRoomInfoTypesEnum.ExternalCall
                        : ChatRoomInfoTypesEnum.TransferExternalCall;
                }
            }

            // A newly built room takes OwnerId from the message, so its Json is always set. For a
            // stored room, only its owner's message replaces Json, while InviteLink below is
            // always replaced.
            if (message.OwnerId == room.OwnerId)
            {
                room.Json = message.Json;
            }

            room.InviteLink = message.InviteLink;
            
            var users = _userRepository.GetByJids(message.MemberJids);
            // Jids for which GetByJids returns no user add no member.
            room.Members = users.Select(x => x.MapChatMember(room)).ToList();

            _roomRepository.Save(room);
        }
    }
}
