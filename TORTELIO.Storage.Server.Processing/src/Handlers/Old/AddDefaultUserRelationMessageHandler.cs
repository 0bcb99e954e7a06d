/*
 * Responds to a new user registration in two stages. First it gives the user an enabled relation
 * in state Pos to each configured default contact. Then it turns chat invites addressed to the
 * user's contact id into member invitations in the inviting owners' groups. Default contact ids
 * are read once, in the constructor, from the "DefaultContactIds" setting. Invites are grouped by
 * owner and group and processed in parallel, one group per iteration, and groups whose room is
 * gone are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using Bralanor.Msa.Common.Services.MessageHandling;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class AddDefaultUserRelationMessageHandler : IMessageHandler<NewUserRegistrationMessage>
    {
        readonly IUserRepository _userRepository;

        readonly ILocalLogger _logger;

        readonly IChatUserRelationsRepository _chatUserRelationsRepository;

        readonly IChatInviteRepository _chatInviteRepository;

        readonly IChatMemberManager _chatMemberManager;

        readonly IChatRoomRepository _chatRoomRepository;

        /// <summary>
        /// The key and value are the same contact id, and only the value is read.
        /// </summary>
        readonly Dictionary<long, long> _defaultContactIds;

        public AddDefaultUserRelationMessageHandler(
            IUserRepository userRepository,
            ILocalLogger logger,
            IChatUserRelationsRepository chatUserRelationsRepository,
            IChatInviteRepository chatInviteRepository,
            IChatMemberManager chatMemberManager,
            IContactManager contactManager,
            IChatRoomRepository chatRoomRepository)
        {
            _userRepository = userRepository;
            _logger = logger;
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _chatInviteRepository = chatInviteRepository;
            _chatMemberManager = chatMemberManager;
            _chatRoomRepository = chatRoomRepository;

            // Distinct comes before ToDictionary because ToDictionary throws on a duplicate key. A
            // setting yielding 5, 7, 5 becomes {5:5, 7:7}.
            _defaultContactIds = contactManager.GetContactIdsFromSettings("DefaultContactIds").Distinct().ToDictionary(x => x, x => x);
        }

        public void Handle(NewUserRegistrationMessage message)
        {
            var userId = message.UserId;
            var mainUser = _userRepository.Get(userId);
            // For an unknown user, the handler logs and stops before creating any relations or
            // invitations.
            if (mainUser == null)
            {
                _logger.Error($"User not found: {userId}");
                return;
            }

            _chatUserRelationsRepository.SetUserId(mainUser);
            var relations = new List<ChatUserRelation>();
            // Each default contact yields one relation owned by the new user and pointing at that
            // contact's user record.
            foreach (var item in _defaultContactIds)
            {
                var user = _userRepository.GetByContactId(item.Value);

                var relation = new ChatUserRelation
                {
                    ContactId = user.ContactId.Value,
                    Enable = true,
                    Jid = user.Jid,
                    Name = user.Name,
                    OwnerId = userId,
                    UserId = user.Id,
                    State = ChatUserRelationState.Pos
                };
                relations.Add(relation);
            }

            // Save is skipped when no default contacts are configured.
            if (relations.Any())
            {
                _chatUserRelationsRepository.Save(relations);
            }

            // Invites are looked up by the new user's contact id, and when there are none the
            // handling ends here.
            var invites = _chatInviteRepository.Get(mainUser.ContactId.Value);
            if (!invites.FastAny())
            {
                return;
            }

            // Invited users and owners are fetched in bulk once, so each parallel iteration only
            // filters these lists and calls the room repository and member manager.
            var allInviteUsers = _userRepository.GetByContactId(invites.Select(x => x.ContactId)).ToList();
            // For example, invites (owner 1, group A, contact 10), (1, A, 11) and (2, A, 10) form
            // two groups. Group (1, A) holds contacts 10 and 11, and group (2, A) holds contact
            // 10.
            var inviteGroups = invites.GroupBy(x => new { x.OwnerUserId, x.GroupUid }).ToList();
            var ownerUsers = _userRepository.Get(invites.Select(x => x.OwnerUserId).ToList()).ToList();
            // Groups run concurrently, so the room repository and member manager are called from
            // several threads at once. A return inside the lambda ends only the current group.
            Parallel.ForEach(inviteGroups, item =>
            {
                // A group's member users are those whose contact id appears among that group's
                // invites.
                var memberUsers = allInviteUsers.Where(x => item.FastAny(y => y.ContactId == x.ContactId)).ToList();
                var owner = ownerUsers.FirstOrDefault(x => x.Id == item.Key.OwnerUserId);
                var room = _chatRoomRepository.Get(item.Key.GroupUid);
                if (room == null)
                {
                    return;
                }
                
                if (memberUsers.FastAny())
                {
                    // The invitation is issued as the group's owner, with members in the Waiting
                    // state and the ServiceInvite push setting.
                    _chatMemberManager.Invite(new ChatMemberInvite
                    {
                        CurrentUser = owner,
                        UserId = item.Key.OwnerUserId,
                        GroupUid = item.Key.GroupUid,
                        MemberUsers = memberUsers,
                        State = Contracts.Chat.Entities.ChatMemberStates.Waiting,
                        PushMessageSettingName = Contracts.Chat.Entities.PushMessageSettings.ServiceInvite
                    });
                }
            });
        }
    }
}
