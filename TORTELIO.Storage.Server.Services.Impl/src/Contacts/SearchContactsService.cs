/*
 * Searches contacts through a set of REST search services and fills the matched contacts with
 * avatars and user data from repositories. A free-text query becomes a search request. Its field
 * and query form depend on whether the text looks like an email, a phone number or a set of name
 * words. The hit ids are then loaded from the contact repository while avatars load on a parallel
 * task. The search services are created in the background at construction, and again on first use
 * if that call has not yet set its flag. Other members read chat relations, paged recommendations
 * and single contacts, and save invitations as pairs of relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.SearchServices;
using TORTELIO.Storage.Server.Services.SearchServices.Enitites;
using Service.Registry.Common;
using Contact = TORTELIO.Storage.Server.Contracts.Entities.Contact;

namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Holds no per-request state. Only the search service list and its ready flag change after
    /// construction.
    /// </summary>
    public sealed class SearchContactsService : ISearchContactsService
    {
        #region CTOR

        private readonly IContactRepository _contactRepository;
        private readonly IChatUserRelationsRepository _chatUserRelationsRepository;
        private readonly IUserRepository _userRepository;
        private readonly IServiceRegistryFactory _serviceRegistryFactory;
        private readonly ISecuritySettings _securitySettings;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;
        private readonly IAvatarManager _avatarManager;

        #endregion

        #region Fields

        /// <summary>
        /// Splits on runs of whitespace, so "john   smith" gives two words and no empty pieces
        /// between them.
        /// </summary>
        private readonly Regex _regex = new Regex(@"\s+");
        /// <summary>
        /// The whole input, trimmed of outer whitespace, must be one email-like token or one
        /// phone-like token (optional '+', a digit, then digits, spaces or dashes). Anything else
        /// matches neither group.
        /// </summary>
        private readonly Regex _regexTypeDetection = new Regex(@"^\s*(?:(?<email>[\w\d\.\-+]+@[\w\d\.\-]+)|(?<phone>\+?\d[\d\s-]*))\s*$");
        /// <summary>
        /// Replaced as a whole each time IsReady runs its body. Null until the first such run
        /// finishes assigning it.
        /// </summary>
        private List<ISearchService> _searchServices;

        /// <summary>
        /// Set only after every search service has been asked to prepare the contacts index.
        /// </summary>
        private bool _isReadyCall;

        #endregion

        public SearchContactsService(
            IContactRepository contactRepository,
            IChatUserRelationsRepository chatUserRelationsRepository,
            IUserRepository userRepository,
            IServiceRegistryFactory serviceRegistryFactory,
            ISecuritySettings securitySettings,
            IChatUserRecommendationRepository chatUserRecommendationRepository,
            IAvatarManager avatarManager)
        {
            _contactRepository = contactRepository;
            _chatUserRelationsRepository = chatUserRelationsRepository;
            _userRepository = userRepository;
            _serviceRegistryFactory = serviceRegistryFactory;
            _securitySettings = securitySettings;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
            _avatarManager = avatarManager;
            // Starts search service setup without blocking the constructor. GetIds calls IsReady
            // again, so a search made before this finishes builds the list itself.
            Task.Factory.StartNew(() => IsReady(true));
        }

        /// <summary>
        /// With force false, the body runs only until a run has completed. The constructor passes
        /// true so it always rebuilds. Each service gets IsReady with the contacts index settings
        /// before the flag is set.
        /// </summary>
        private void IsReady(bool force = false)
        {
            if (!_isReadyCall || force)
            {
                _searchServices = _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>(null);
                foreach (var searchService in _searchServices)
                {
                    searchService.IsReady(IndexSettings.Contacts);
                }

                _isReadyCall = true;
            }
        }

        /// <summary>
        /// Builds a search request from raw user text. An email or phone goes to its own field as a
        /// quoted phrase, and anything else goes to displayname as prefix terms.
        /// </summary>
        public SearchDocumentRequest GetDocumentRequest(string query, string indexName)
        {
            // The phone check only runs when the email group failed, so text containing '@' is
            // never treated as a phone number.
            var match = _regexTypeDetection.Match(query);
            var field = "displayname";
            if (match.Groups["email"].Success)
            {
                field = "Email";
                query = $"\"{query}\"";
            }
            else if (match.Groups["phone"].Success)
            {
                field = "PhoneNumber";
                query = $"\"{query}\"";
            }
            else
            {
                // Example: " ann  lee" splits to "", "ann" and "lee". The empty piece is skipped,
                // which gives "ann* lee*", so each word matches as a prefix.
                var splitQuery = _regex.Split(query);
                var fixedQuery = new List<string>();
                foreach (var q in splitQuery)
                {
                    if (string.IsNullOrEmpty(q))
                    {
                        continue;
                    }

                    fixedQuery.Add(q + "*");
                }

                query = string.Join(" ", fixedQuery);
            }

            return GetDocumentRequest(query, field, indexName);
        }

        /// <summary>
        /// Requests the searched field and "id" back, and caps each search at 100 hits.
        /// </summary>
        private static SearchDocumentRequest GetDocumentRequest(string query, string field, string indexName)
        {
            return new SearchDocumentRequest
            {
                Query = query,
                IndexName = indexName,
                Field = field,
                Fields = new List<string>
                {
                    field,
                    "id"
                },
                Count = 100
            };
        }

        /// <summary>
        /// Throws on a null request. Otherwise it gathers ids from the main query and from the
        /// optional department and organization searches, then loads at most 20 distinct contacts.
        /// </summary>
        public List<Contact> SearchContactData(SearchContactsServiceRequest request)
        {
            if (request == null)
            {
                throw new Exception("Unknown Request");
            }

            // Only the main query uses the index chosen by user type. Department and organization
            // searches pass "*" as the index name.
            var indexName = IndexSettings.GetIndexName(request.CurrentUserType);

            var documentRequest = GetDocumentRequest(request.Query, indexName);
            var records = GetIds(documentRequest);
            if (!string.IsNullOrWhiteSpace(request.Department))
            {
                // Department and organization text go through the same type detection as the main
                // query, so they usually become displayname prefix searches.
                var department = GetDocumentRequest(request.Department, "*");
                records.AddRange(GetIds(department));
            }

            if (!string.IsNullOrWhiteSpace(request.Organization))
            {
                var organization = GetDocumentRequest(request.Organization, "*");
                records.AddRange(GetIds(organization));
            }

            // Also covers the case where every search failed, since GetIds then returns an empty
            // list.
            if (!records.Any())
            {
                return new List<Contact>();
            }

            // Distinct keeps first occurrences, so main-query hits come before department hits,
            // and both before organization hits, when the cap of 20 cuts the list.
            records = records.Distinct().Take(20).ToList();

            // Avatars load on another task while the contact repository is queried. Result then
            // waits for the avatars before they are matched.
            var avatarTask = Task.Factory.StartNew(() =>
                _avatarManager.GetAvatarContacts(records));

            var contacts = _contactRepository.Get(records);

            var avatarsData = avatarTask.Result;
            if (!contacts.FastAny())
            {
                return contacts;
            }

            foreach (var contact in contacts)
            {
                // A contact with no avatar entry gets a null ImageBase64.
                contact.ImageBase64 = avatarsData.FirstOrDefault(x => x.Avatar.ContactId == contact.Id)?.Base64;
            }
            return contacts;
        }

        public List<ShortContact> Search(SearchContactsServiceRequest request)
        {
            var contacts = SearchContactData(request);
            // Maps every contact with the current CanAccessProfile setting.
            return contacts?.Select(x => UserExtensions.MapShortContact(x, _securitySettings.CanAccessProfile)).ToList();
        }

        /// <summary>
        /// Makes sure the services exist, then runs the search through RunFunc. Any exception
        /// during search or hit reading leaves only the ids collected before it, often none.
        /// </summary>
        private List<long> GetIds(SearchDocumentRequest docR)
        {
            IsReady();
            var ids = new List<long>();
            try
            {
                var result = _searchServices.RunFunc(searchService => searchService.Search(docR));

                foreach (var hit in result.Hits)
                {
                    // A hit id that does not parse as an int, including one beyond int range, is
                    // dropped without notice.
                    if (int.TryParse(hit.Id, out var id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch
            {
                // ignore
            }

            return ids;
        }

        /// <summary>
        /// Returns all relations of the user, in repository order, as short contacts with user and
        /// avatar data.
        /// </summary>
        public List<ShortContact> Get(long userId)
        {
            var relations = _chatUserRelationsRepository
                .Get(userId);

            return LoadAvatarsShortContacts(relations);
        }
        

        /// <summary>
        /// Same as the overload above, but only relations in the given state.
        /// </summary>
        public List<ShortContact> Get(long userId, ChatUserRelationState state)
        {
            var relations =
                _chatUserRelationsRepository.Get(
                    new List<long?> {userId},
                    new List<ChatUserRelationState> {state});
            return LoadAvatarsShortContacts(relations);
        }

        /// <summary>
        /// Returns an empty list for null input. Each relation is mapped with its matching user,
        /// which may be null when no user has that contact id.
        /// </summary>
        private List<ShortContact> LoadAvatarsShortContacts(List<ChatUserRelation> data)
        {
            var contacts = new List<ShortContact>();
            if (data == null)
            {
                return contacts;
            }

            // This stays a lazy sequence, so both the avatar manager and the user repository
            // enumerate it over the relation list.
            var contactsId = data.Select(x => x.ContactId);
            // Result is read at once, so the avatar lookup finishes before the user lookup starts.
            var avatarsData = Task.Factory.StartNew(() => _avatarManager.GetAvatarContacts(contactsId)).Result;
            var users = _userRepository.GetByContactId(contactsId).ToList();

            foreach (var contact in data)
            {
                var user = users.FirstOrDefault(x => x.ContactId == contact.ContactId);
                var chatUser = contact.MapUserRelation(user);
                var avatar = avatarsData.FirstOrDefault(x => x.Avatar.ContactId == contact.ContactId)?.Base64;
                // Only a found avatar overwrites the image, so whatever MapUserRelation set is
                // kept otherwise.
                if (avatar != null)
                {
                    chatUser.ImageBase64 = avatar;
                }

                contacts.Add(chatUser);
            }

            return contacts;
        }

        /// <summary>
        /// Pages recommendations for an owner. TotalCount always comes from the repository, even
        /// when Data ends up empty because the page was empty or the owner user was not found.
        /// </summary>
        public EnumerablePaging<ShortContactRecommended> GetRecommended(
            RecommendationRequest request)
        {
            var paging = new QueryPaging
            {
                Offset = request.Offset,
                PageSize = request.PageSize
            };

            var repositoryRequest = new GetPagingRecommendation
            {
                OwnerId = request.OwnerId,
                Paging = paging
            };

            var rec = _chatUserRecommendationRepository.Get(repositoryRequest);

            var result = new EnumerablePaging<ShortContactRecommended>
            {
                Data = new List<ShortContactRecommended>(),
                TotalCount = rec.TotalCount
            };

            if (!rec.Data.FastAny())
            {
                return result;
            }

            var user = _userRepository.Get(request.OwnerId);
            if (user == null)
            {
                return result;
            }

            // Drops the owner's own entry, loads avatars for the remaining contact ids, and maps
            // each recommendation to a short recommended contact.
            result.Data = GetDefaultUserRecommended(user, rec.Data);
            return result;
        }

        private List<ShortContactRecommended> GetDalsaNiaUserRecommended(User user,
            List<ChatUserRecommendation> recommendations)
        {
            var result = new List<ShortContactRecommended>(recommendations.Count);
            var ids = recommendations.Where(a => a.UserId != user.Id).Select(a => a.ContactId);
            var avatarsData = _avatarManager.GetAvatarContacts(ids);

            foreach (var recommendation in recommendations
                .Where(a => a.UserId == null || a.UserId != user.Id))
            {
                var contact = recommendation.MapDalsaNiaUserRecommendation();
                contact.ImageBase64 = avatarsData.FirstOrDefault(a => a.Avatar.ContactId == recommendation.ContactId)
                    ?.Base64;
                result.Add(contact);
            }

            return result;
        }

        /// <summary>
        /// A recommendation whose UserId is null is kept, and one equal to the owner's user id is
        /// skipped. The avatar id list uses the same filter.
        /// </summary>
        private List<ShortContactRecommended> GetDefaultUserRecommended(User user,
            List<ChatUserRecommendation> recommendations)
        {
            var result = new List<ShortContactRecommended>(recommendations.Count);
            var ids = recommendations.Where(a => a.UserId != user.Id).Select(a => a.ContactId);
            var avatarsData = _avatarManager.GetAvatarContacts(ids);

            foreach (var recommendation in recommendations
                .Where(a => a.UserId == null || a.UserId != user.Id))
            {
                var contact = recommendation.MapDefaultUserRecommendation();
                contact.ImageBase64 = avatarsData.FirstOrDefault(a => a.Avatar.ContactId == recommendation.ContactId)
                    ?.Base64;
                result.Add(contact);
            }

            return result;
        }

        /// <summary>
        /// The repository takes the owner first and the contact second, the reverse of this
        /// method's parameters.
        /// </summary>
        public void RemoveRecommended(long contactId, long ownerId)
        {
            _chatUserRecommendationRepository.SwitchOff(ownerId, contactId);
        }

        public List<ShortContact> FindRecommended(long contactId, string indexName)
        {
            var result = new List<ShortContact>();

            var contact = _contactRepository.Get(contactId);
            var ids = result.Select(x => x.Id).ToList();
            var avatarsData = Task
                .Factory.StartNew(() =>
                    _avatarManager.GetAvatarContacts(ids)
                ).Result;

            foreach (var contactF in result)
            {
                var avatar = avatarsData.FirstOrDefault(x => x.Avatar.ContactId == contactF.Id)?.Base64;
                if (avatar != null)
                {
                    contactF.ImageBase64 = avatar;
                }
            }

            return result.ToList();
        }

        private void Recommended(string position, string indexName, List<ShortContact> result)
        {
            if (string.IsNullOrWhiteSpace(position) || result.Count >= 100)
            {
                return;
            }

            var ids = GetIds(GetDocumentRequest(position, "*", indexName));

            if (!ids.Any())
            {
                return;
            }

            var contacts = _contactRepository.Get(ids.Distinct().ToList());
            var canAccessProfile = _securitySettings.CanAccessProfile;
            foreach (var contact in contacts)
            {
                var contactShort = UserExtensions.MapShortContact(contact, canAccessProfile);
                contactShort.IsRecommend = true;
                result.Add(contactShort);
            }
        }

        /// <summary>
        /// Returns null when the id is unknown. Otherwise it returns mapped details with the avatar
        /// filled in when one exists.
        /// </summary>
        public ContactDetails GetContact(long id)
        {
            var contact = _contactRepository.Get(id);

            if (contact == null)
            {
                return null;
            }

            var result = contact.MapContactDetails();
            LoadAvatar(result);

            return result;
        }

        public ContactDetails GetContactByEmailOrPhone(string text)
        {
            // The same text is tried as a phone first. The email lookup runs only when no contact
            // is found by phone.
            var contact = _contactRepository.GetByPhone(text) ?? _contactRepository.GetByEmail(text);
            if (contact == null)
            {
                return null;
            }

            var result = contact.MapContactDetails();

            LoadAvatar(result);

            return result;
        }

        /// <summary>
        /// Behaves the same as GetContact for the same id.
        /// </summary>
        public ContactDetails GetUser(long id)
        {
            var contact = _contactRepository.Get(id);

            if (contact == null)
            {
                return null;
            }

            var result = contact.MapContactDetails();
            LoadAvatar(result);

            return result;
        }

        /// <summary>
        /// Asks for a single id, so the first returned avatar is taken without checking its contact
        /// id.
        /// </summary>
        private void LoadAvatar(ContactDetails contact)
        {
            if (contact == null)
            {
                return;
            }

            var avatarData = _avatarManager
                .GetAvatarContacts(new[] {contact.Id})
                .FirstOrDefault();
            if (avatarData != null)
            {
                contact.ImageBase64 = avatarData.Base64;
            }
        }

        /// <summary>
        /// Looks up by jid. It returns null when no contact has it and otherwise adds the avatar as
        /// GetContact does.
        /// </summary>
        public ContactDetails GetUser(string jid)
        {
            var contact = _contactRepository.GetByJid(jid);
            if (contact == null)
            {
                return null;
            }

            var result = contact.MapContactDetails();

            LoadAvatar(result);

            return result;
        }
        
        /// <summary>
        /// Builds up to two relations and saves them in one call. The invitee entry is owned by the
        /// owner's user with state Invite, and the owner entry is owned by the invitee's user with
        /// state InviteConfirm.
        /// </summary>
        public bool InviteContact(InviteContactRequest request)
        {
            var chatUserRelations = new List<ChatUserRelation>();

            // The recommendation is switched off only when the owner has a user id, before any
            // relation is built.
            if (request.OwnerContact.UserId.HasValue)
            {
                //Если нашли пользователя в рекомендациях вычеркиваем его 
                _chatUserRecommendationRepository.SwitchOff(
                    request.OwnerContact.UserId.Value,
                    request.InviteContact.Id);
            }

            // Example: an owner with UserId 5 inviting a contact without a user id gives only the
            // Invite relation owned by 5, and the method returns true.
            AddRelation(
                request.InviteContact,
                request.OwnerContact.UserId,
                chatUserRelations,
                ChatUserRelationState.Invite);

            AddRelation(
                request.OwnerContact,
                request.InviteContact.UserId,
                chatUserRelations,
                ChatUserRelationState.InviteConfirm);

            // Neither side had a user id, so nothing is saved and the call reports false.
            if (!chatUserRelations.FastAny())
            {
                return false;
            }

            _chatUserRelationsRepository
                .Save(chatUserRelations);

            return true;
        }

        /// <summary>
        /// Adds nothing when ownerId or contact is null. The relation's UserId is copied from the
        /// contact and may itself be null.
        /// </summary>
        private void AddRelation(
            ShortContact contact,
            long? ownerId,
            List<ChatUserRelation> chatUserRelations,
            ChatUserRelationState state)
        {
            if (ownerId == null)
            {
                return;
            }

            var userRelation = new ChatUserRelation();

            if (contact == null)
            {
                return;
            }

            userRelation.UserId = contact.UserId;
            userRelation.State = state;
            userRelation.ContactId = contact.Id;
            userRelation.OwnerId = ownerId.Value;
            // New relations are always saved as enabled.
            userRelation.Enable = true;
            userRelation.Name = contact.Name;

            chatUserRelations.Add(userRelation);
        }
    }
}
