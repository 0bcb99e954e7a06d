/*
 * Links an owner to each user named in an AddUserMemberMessage by building a pair of relations.
 * The owner's side gets state PosPending and the member's side gets PendingPos. The handler also
 * switches off the owner's recommendation for that member. A member is skipped if it is the owner
 * itself, has no contact id, or is already among the contact ids of the owner's Pos-state
 * relations. All pairs are saved in one call at the end.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Contracts.Models;
using Bralanor.Msa.Common.Services.MessageHandling;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class AddUserMemberMessageHandler: IMessageHandler<AddUserMemberMessage>
    {
        readonly IChatUserRelationsRepository _chatUserRelationsRepository;

        readonly IUserRepository _userRepository;

        readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;

        public AddUserMemberMessageHandler(
            IChatUserRelationsRepository chatUserRelationsRepository,
            IUserRepository userRepository,
            IChatUserRecommendationRepository chatUserRecommendationRepository)
        {
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _userRepository = userRepository;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
        }

        public void Handle(AddUserMemberMessage message)
        {
            // This list is read once before the loop and is not updated as pairs are built.
            var currentContactIds = _chatUserRelationsRepository.GetPosState(message.OwnerId).Select(x => x.ContactId).ToList();
            var user = _userRepository.Get(message.OwnerId);
            // An owner without a contact id cannot hold the other side of a pair.
            if (user == null || !user.ContactId.HasValue)
            {
                return;
            }

            var relations = new List<ChatUserRelation>();
            var relationUsers = _userRepository.GetByJids(message.MemberJds);
            foreach (var relationUser in relationUsers)
            {
                // An owner listed among the member jids gets no relation to itself.
                if (relationUser.Id == message.OwnerId)
                {
                    continue;
                }

                if (!relationUser.ContactId.HasValue)
                {
                    continue;
                }

                var contactId = relationUser.ContactId.Value;
                if (currentContactIds.Contains(contactId))
                {
                    continue;
                }

                // This is the owner's side of the pair: it is owned by the message owner and
                // points at the member's contact id.
                var relation = new ChatUserRelation
                {
                    Name = relationUser.Name,
                    UserId = relationUser.Id,
                    Enable = true,
                    OwnerId = message.OwnerId,
                    ContactId = contactId,
                    State = ChatUserRelationState.PosPending
                };
                relations.Add(relation);

                // This is the mirrored side: it is owned by the member, points at the owner's
                // contact id and uses the opposite pending state.
                relation = new ChatUserRelation
                {
                    Name = user.Name,
                    UserId = user.Id,
                    Enable = true,
                    OwnerId = relationUser.Id,
                    ContactId = user.ContactId.Value,
                    State = ChatUserRelationState.PendingPos
                };
                relations.Add(relation);

                // HasValue was checked above, so GetValueOrDefault yields the same contactId.
                _chatUserRecommendationRepository.SwitchOff(message.OwnerId, relationUser.ContactId.GetValueOrDefault());
            }            
            // Save is still called when every member was skipped, with an empty list.
            _chatUserRelationsRepository.Save(relations);
        }
    }
}
