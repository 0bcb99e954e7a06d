/*
 * Manages contact relations between chat users, which are stored as a pair of mirrored rows, one
 * owned by each side. UpdateRelationState moves the owner's row and the other user's row through
 * request, approval and decline states according to the requested state. After the update it
 * publishes a recommendation message for each user involved. Invite creates the mirrored pair and
 * switches off the matching recommendation. The read methods filter stored relations to find which
 * imported users already relate to the owner, and which user ids an owner holds.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    public class UserRelationManager : IUserRelationManager
    {
        private readonly IUserRepository _userRepository;
        private readonly IChatUserRecommendationRepository _recommendationRepository;
        private readonly IChatUserRelationsRepository _relationsRepository;
        /// <summary>
        /// Carries a TryFindUserRecommendationMessage for each affected user after a relation
        /// update.
        /// </summary>
        private readonly IRabbitMqService _rabbitMqService;

        public UserRelationManager(
            IUserRepository userRepository, 
            IChatUserRecommendationRepository recommendationRepository, 
            IChatUserRelationsRepository relationsRepository,
            IRabbitMqService rabbitMqService
            )
        {
            _userRepository = userRepository;
            _recommendationRepository = recommendationRepository;
            _relationsRepository = relationsRepository;
            _rabbitMqService = rabbitMqService;
        }

        /// <summary>
        /// Returns the owner's resulting state. If no branch changes it, the previously stored
        /// state is returned, or the enum's zero value when no relation existed. Branches that
        /// touch the other user's row read owner.ContactId.Value, so the owner must have a contact
        /// id there.
        /// </summary>
        public ChatUserRelationState UpdateRelationState(UpdateRelationStateRequest request)
        {
            var owner = request.Owner;

            var existingRelation = _relationsRepository.Get(owner.Id, request.RelationContactId);
            var result = existingRelation?.State;

            // Null when the contact belongs to no registered user; every step on the other user's
            // row is then skipped.
            var slave = _userRepository.GetByContactId(request.RelationContactId);
            switch (request.State)
            {
                case ChatUserRelationState.RequestSend://Отправить запрос
                    // A new request is refused only when the owner's row already shows
                    // ApprovedBySlave. Any other existing state, or no row at all, leads to
                    // Invite.
                    if (slave != null && (existingRelation == null || existingRelation.State != ChatUserRelationState.ApprovedBySlave))
                    {
                        result = ChatUserRelationState.RequestSend;
                        Invite(owner, slave);
                    }
                    break;
                case ChatUserRelationState.Approved://Подтвердить выполенние запроса
                    // Only the other user's mirrored row changes here; the owner's row and the
                    // returned state stay as stored.
                    if (slave != null)
                        _relationsRepository.UpdateState(slave.Id, owner.ContactId.Value, ChatUserRelationState.Approved);
                    break;
                case ChatUserRelationState.ApprovedByUser://Подтвердить владельцем
                    // Approval by the owner needs an existing row in one of the four listed
                    // states. For example, a stored Declined row leaves both rows untouched and
                    // returns Declined.
                    if (result.HasValue)
                    {
                        switch (result)
                        {
                            case ChatUserRelationState.RequestRecived:
                            case ChatUserRelationState.RequestSend:
                            case ChatUserRelationState.ApprovedBySlave:
                            case ChatUserRelationState.ApprovedByUser:
                                result = ChatUserRelationState.ApprovedByUser;
                                _relationsRepository.UpdateState(owner.Id, request.RelationContactId,
                                    result.Value);

                                if (slave != null)
                                    _relationsRepository.UpdateState(slave.Id, owner.ContactId.Value,
                                        ChatUserRelationState.ApprovedBySlave);
                                break;
                        }
                    }

                    break;
                case ChatUserRelationState.Declined://Отклонить
                    // Returning early here also skips both recommendation messages below.
                    if (existingRelation is null) return ChatUserRelationState.Declined;
                    result = ChatUserRelationState.Declined;
                    existingRelation.State = ChatUserRelationState.Declined;
                    // A declined row is kept but disabled, and the other user's mirrored row is
                    // reset to Undefined.
                    existingRelation.Enable = false;
                    _relationsRepository.Update(existingRelation);
                    if (slave != null)
                        _relationsRepository.UpdateState(slave.Id, owner.ContactId.Value, ChatUserRelationState.Undefined);
                    break;
                // Both requested states lead to the same outcome: the owner's row becomes
                // DeclinedBySlave and the other user's row returns to RequestRecived.
                case ChatUserRelationState.RequestRecived://Отклонить
                case ChatUserRelationState.DeclinedBySlave://Отменить
                    result = ChatUserRelationState.DeclinedBySlave;
                    _relationsRepository.UpdateState(owner.Id, request.RelationContactId,
                        result.Value);
                    if (slave != null)
                        _relationsRepository.UpdateState(slave.Id, owner.ContactId.Value,
                            ChatUserRelationState.RequestRecived);
                    break;
            }
            
            _rabbitMqService.Publish(new TryFindUserRecommendationMessage(){UserId = request.Owner.Id});
            if (slave != null)
                _rabbitMqService.Publish(new TryFindUserRecommendationMessage(){UserId = slave.Id});

            return result.GetValueOrDefault();
        }

        /// <summary>
        /// Saves both mirrored rows in one call: the owner's row is RequestSend and the other
        /// user's row is RequestRecived. Both rows are enabled and named after the opposite user.
        /// </summary>
        private void Invite(User owner, User slave)
        {
            _relationsRepository.Save(new List<ChatUserRelation>
            {
                new ChatUserRelation
                {
                    OwnerId = owner.Id,
                    Enable = true,
                    Name = slave.Name,
                    UserId = slave.Id,
                    ContactId = slave.ContactId.Value,
                    State = ChatUserRelationState.RequestSend
                },
                new ChatUserRelation
                {
                    OwnerId = slave.Id,
                    Enable = true,
                    Name = owner.Name,
                    UserId = owner.Id,
                    ContactId = owner.ContactId.Value,
                    State = ChatUserRelationState.RequestRecived
                }
            });
            // Stops recommending the owner's contact to the other user once a request exists
            // between them.
            _recommendationRepository.SwitchOff(slave.Id, owner.ContactId.Value);
        }

        /// <summary>
        /// Picks out the imported user ids whose own relation row points at the owner, either by
        /// user id or by contact id. It returns an empty list when no id has a value or the
        /// repository returns null. Duplicates are dropped: for imported ids [5, 5, 7], where only
        /// user 5 has such a row, the result is [5].
        /// </summary>
        public List<long> GetUsersApprovedByContactList(GetApprovedByContactListRequest request)
        {
            var result = new List<long>();
            var ids = request.ImportedUserIds;

            if (!ids.FastAny(x => x.HasValue))
                return result;
			
            // Only the five listed states are passed to the repository, and rows pointing at
            // someone other than the owner are dropped.
            var oRelations = _relationsRepository
                .Get(ids, new List<ChatUserRelationState>()
                {
                    ChatUserRelationState.Undefined,
                    ChatUserRelationState.RequestSend,
                    ChatUserRelationState.ApprovedByUser,
                    ChatUserRelationState.ApprovedBySlave,
                    ChatUserRelationState.DeclinedBySlave
                })
                ?.Where(x => x.UserId == request.OwnerUser.Id ||
                             x.ContactId == request.OwnerUser.ContactId)
                .ToList();

            var relations = oRelations?.ToList();
            if (relations is null) return result;
            foreach (var userId in request.ImportedUserIds)
            {
                var relation = relations.FirstOrDefault(x => (x.OwnerId == userId) 
                                                             && (x.UserId == request.OwnerUser.Id || x.ContactId == request.OwnerUser.ContactId));
                // Because relation.OwnerId equals userId at this point, the check keeps a repeated
                // imported id from being added twice.
                if (relation != null && !result.FastAny(x => x == relation.OwnerId))
                {
                    result.Add(userId.Value);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Returns the user ids of the relations owned by ownerId, skipping rows without a user id.
        /// It returns null when the repository returns null.
        /// </summary>
        public List<long> GetUserIds(long ownerId)
        {
            var relations = _relationsRepository.Get(ownerId);
            return relations?.Where(x => x.OwnerId == ownerId && x.UserId.HasValue).Select(x => x.UserId.Value)
                .ToList();
        }
    }
}
