/*
 * Builds and stores a list of suggested contacts for one user when a
 * TryFindUserRecommendationMessage arrives. Candidates come from a search index, the owner's
 * imported phone contacts and related users, the owner's locations and, as a last resort, the
 * relations of related users. Each source appends to one shared list, and Filter drops bad
 * candidates and duplicates after each stage. The later sources run only while the list is small,
 * and at most the first 100 survivors are saved through the recommendation repository.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Models.Enums;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Chats;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Entities;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.SearchServices;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class TryFindUserRecommendationMessageHandler :
        IMessageHandler<TryFindUserRecommendationMessage>
    {
        private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
        private readonly IContactRepository _contactRepository;
        private readonly IChatLocationRepository _chatLocationRepository;
        private readonly IUserRepository _userRepository;
        private readonly ISearchContactsService _searchContactsService;
        private readonly ILocalLogger _logger;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;

        /// <summary>
        /// Used as a set of contact ids that may never be recommended; only the keys are read. The
        /// constructor replaces this initial empty instance.
        /// </summary>
        private readonly Dictionary<long, long> _excludeContactIds = new Dictionary<long, long>();
        public TryFindUserRecommendationMessageHandler(
            IContactManager contactManager,
            IChatUserRelationsRepository chatUserRelationsRepository,
            IContactRepository contactRepository,
            IChatLocationRepository chatLocationRepository,
            IUserRepository userRepository,
            ISearchContactsService searchContactsService,
            ILocalLogger logger,
            IChatUserRecommendationRepository chatUserRecommendationRepository)
        {
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _contactRepository = contactRepository;
            _chatLocationRepository = chatLocationRepository;
            _userRepository = userRepository;
            _searchContactsService = searchContactsService;
            _logger = logger;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
            // ToDictionary throws if the setting lists the same contact id twice, so the
            // configured ids must be distinct.
            _excludeContactIds = contactManager.GetContactIdsFromSettings("ExcludeContactIds", false).ToDictionary(x => x, x => x);
        }

        /// <summary>
        /// The order of the sources matters: Filter keeps the first entry per contact, so index
        /// results win over contact-list, location and relation results for the same contact.
        /// </summary>
        public void Handle(TryFindUserRecommendationMessage message)
        {
            var userId = message.UserId;
            var owner = _userRepository.Get(userId);
            if (owner == null)
            {
                _logger.Error($"User not found: {userId}");
                return;
            }

            var result = new List<ChatUserRecommendation>();
            // Keyed by ContactId, so a user with two relations to the same contact makes
            // ToDictionary throw; excluded contacts are removed first and so are never treated as
            // existing relations.
            var relations = _chatUserRelationsRepository.Get(userId).Where(c => !_excludeContactIds.ContainsKey(c.ContactId)).ToDictionary(x => x.ContactId, x => x);
            var ownerType = (int)owner.Type;
            // The index searched depends on the owner's type.
            var indexName = IndexSettings.GetIndexName(ownerType);
            FindRecommendationInIndexCompany(userId, indexName, owner.ContactId ?? 0, relations, result);
            FindByContactList(userId, ownerType, relations, result);
            // Recommendations already stored for this owner, used by Filter so that nothing is
            // suggested twice.
            var preResult = _chatUserRecommendationRepository.Get(new GetPagingRecommendation
            {
                OwnerId = userId
            }).Data;
            result = Filter(result, preResult, relations);

            // Location matches are added only when fewer than 30 candidates remain, for example 12
            // after the first filter.
            if (result.Count < 30)
            {
                FindByLocations(owner, userId, result);
                result = Filter(result, preResult, relations);
            }

            // Second-degree relations are used only when every earlier source left nothing.
            if (result.Count < 1)
            {
                FindInRelations(relations, result, userId);
                result = Filter(result, preResult, relations);
            }

            if (result.FastAny())
            {
                // Caps the saved batch at 100; nothing is saved when the list is empty.
                _chatUserRecommendationRepository.Save(result.Take(100).ToList());
            }
        }

        /// <summary>
        /// Returns a new list and leaves the input unchanged; the relative order of the kept
        /// entries is preserved.
        /// </summary>
        private List<ChatUserRecommendation> Filter(
            List<ChatUserRecommendation> result,
            List<ChatUserRecommendation> recommendations,
            Dictionary<long, ChatUserRelation> relations)
        {
            var newResult = new List<ChatUserRecommendation>();
            foreach (var res in result)
            {
                // A candidate is kept only if it belongs to a user, is not the owner, has a name,
                // is not already stored, is not excluded, is not already a relation and its
                // contact was not kept earlier in this pass.
                if (res.UserId != null && res.UserId != res.OwnerId
                                       && !string.IsNullOrEmpty(res.Name)
                                       && !recommendations.Any(x => x.ContactId == res.ContactId)
                                       && !_excludeContactIds.ContainsKey(res.ContactId)
                                       && !relations.ContainsKey(res.ContactId)
                                       && !newResult.FastAny(x => x.ContactId == res.ContactId))
                {
                    newResult.Add(res);
                }
            }

            return newResult;
        }

        /// <summary>
        /// Finds contacts that share a location with the owner's contact; an owner without a
        /// contact id is looked up as contact 0.
        /// </summary>
        private void FindByLocations(User user, long ownerId, List<ChatUserRecommendation> result)
        {
            var contactLocations = _chatLocationRepository.Get(user.ContactId ?? 0);
            if (!contactLocations.FastAny())
                return;

            var locations = _chatLocationRepository.GetLocationIds(contactLocations.Select(x => x.LocationId).ToList());
            if (!locations.FastAny())
                return;

            // Caps the lookup at 100 distinct contacts, for example 250 location rows for 140
            // contacts give 100 ids.
            var contactIds = locations.Select(x => x.ContactId).Distinct().Take(100).ToList();
            var contacts = _contactRepository.Get(contactIds);

            if (contactIds.FastAny())
                result.AddRange(contacts.Select(x => Map(ownerId, x, ChatUserRecommendationType.Location)));
        }

        /// <summary>
        /// Adds users found by phone numbers from imported contact data, then adds the users behind
        /// relations that already have a user id.
        /// </summary>
        private void FindByContactList(
            long ownerId,
            int ownerType,
            Dictionary<long, ChatUserRelation> relactions,
            List<ChatUserRecommendation> result)
        {
            var phones = new List<string>();
            foreach (var relaction in relactions)
            {
                var relation = relaction.Value;
                // Only relations without a linked user carry imported contact JSON worth parsing.
                if (!relation.UserId.HasValue && !string.IsNullOrEmpty(relation?.Json))
                {
                    var importedContacts = JsonConvert.DeserializeObject<ImportContact>(relation.Json)?.Contacts;
                    // Keeps only entries whose type text contains "Phone", the name of
                    // ContactType.Phone, so a type such as "MobilePhone" also matches.
                    if (importedContacts.FastAny())
                        phones.AddRange(importedContacts
                            .Where(x => !string.IsNullOrEmpty(x.Type) && x.Type.Contains(nameof(ContactType.Phone)))
                            .Select(x => x.Value).ToList());
                }
            }

            // Users whose contact is already in the result are skipped, so index results keep
            // priority.
            var users = _contactRepository.GetUsersByPhones(phones)?
                .Where(x => !result.FastAny(t => t.ContactId == x.Id))
                .Select(x => x.MapShortContact(true)).ToList();
            if (users.FastAny())
            {
                result.AddRange(users.Select(x =>
                    Map(ownerId, x, ChatUserRecommendationType.Contacts)));
            }

            // Relation users are loaded and mapped through ResultAdd with the same Contacts type.
            var newUserIds = relactions.Where(x => x.Value.UserId != null).Select(x => x.Value.UserId.Value).ToList();
            ResultAdd(result, ownerId, newUserIds, ChatUserRecommendationType.Contacts);
        }

        /// <summary>
        /// Looks for users that the owner's related users are linked to, which gives second-degree
        /// suggestions.
        /// </summary>
        private void FindInRelations(
            Dictionary<long, ChatUserRelation> relactions, List<ChatUserRecommendation> result, long ownerId)
        {
            if (!relactions.FastAny())
                return;

            var userIds = relactions.Values.Where(x => x.UserId != null).Select(x => x.UserId.Value).ToList();
            if (!userIds.FastAny())
                return;

            // Keeps only enabled relations with a user whose state is at least IaT in the enum's
            // order.
            var newRecommendations = _chatUserRelationsRepository.GetPosState(userIds).Where(x =>
                x.UserId != null &&
                x.Enable &&
                x.State >= ChatUserRelationState.IaT).ToList();
            if (!newRecommendations.FastAny())
                return;

            var newUserIds = new List<long>();
            foreach (var recommendation in newRecommendations)
            {
                // Contacts the owner already relates to are skipped, and each new one is logged
                // with the owner and its source.
                if (!relactions.ContainsKey(recommendation.ContactId))
                {
                    newUserIds.Add(recommendation.UserId.Value);
                    _logger.Info($"Owner:{ownerId}, from relation:{recommendation.UserId}, {recommendation.ContactId}");
                }
            }

            ResultAdd(result, ownerId, newUserIds, ChatUserRecommendationType.Relation);
        }

        /// <summary>
        /// Loads users by id and appends them. Map reads ContactId.Value, so a returned user
        /// without a contact id throws.
        /// </summary>
        private void ResultAdd(
            List<ChatUserRecommendation> result, long ownerId, List<long> userIds, ChatUserRecommendationType type)
        {
            if (!userIds.FastAny())
                return;

            var users = _userRepository.Get(userIds).ToList();
            if (users.FastAny())
                result.AddRange(users.Select(user => Map(ownerId, user, type)));
        }

        private void FindRecommendationInIndexCompany(
            long ownerId,
            string indexName,
            long contactId,
            Dictionary<long, ChatUserRelation> relactions,
            List<ChatUserRecommendation> result)
        {
            // The owner's contact id is passed to the search service; an owner without a contact
            // id is searched as 0.
            var contacts = _searchContactsService.FindRecommended(contactId, indexName);
            if (!contacts.FastAny())
                return;

            // Contacts already related to the owner are dropped before mapping.
            var recommendations = contacts.Where(x => !relactions.ContainsKey(x.Id))
                .Select(x => Map(ownerId, x, ChatUserRecommendationType.OtherCompany)).ToList();

            if (recommendations.FastAny())
                result.AddRange(recommendations);
        }

        /// <summary>
        /// The three Map overloads build the same record from a user, a short contact or a full
        /// contact. Every recommendation starts enabled, and the type is stored as its integer
        /// value.
        /// </summary>
        private static ChatUserRecommendation Map(long ownerId, User user, ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                OwnerId = ownerId,
                ContactId = user.ContactId.Value,
                Enable = true,
                Jid = user.Jid,
                Name = user.Name,
                UserId = user.Id,
                RecommendationType = (int)type
            };
        }

        private static ChatUserRecommendation Map(long ownerId, ShortContact contact, ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                ContactId = contact.Id,
                Enable = true,
                Jid = contact.Jid,
                Name = contact.Name,
                OwnerId = ownerId,
                UserId = contact.UserId,
                RecommendationType = (int)type
            };
        }

        /// <summary>
        /// Takes the name from FullName, unlike the other two overloads.
        /// </summary>
        private static ChatUserRecommendation Map(long ownerId, Contact contact, ChatUserRecommendationType type)
        {
            return new ChatUserRecommendation
            {
                ContactId = contact.Id,
                Enable = true,
                Jid = contact.Jid,
                Name = contact.FullName,
                OwnerId = ownerId,
                UserId = contact.UserId,
                RecommendationType = (int)type
            };
        }
    }
}
