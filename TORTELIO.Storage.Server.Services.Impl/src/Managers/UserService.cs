/*
 * Manages user and contact records: it looks users up, maps them to client-facing shapes, creates
 * or updates them together with their contacts, and keeps three in-memory caches in step. Writes
 * go to the user and contact repositories and then publish indexing, registration or
 * recommendation messages through the message queue service. SaveUsers and SaveUsersByAdmin
 * resolve an existing contact by id, then by phone (taken from Login), then by email, and create
 * one if none matches. They then save the user, run SetApprovedByContactList and call ResetCache,
 * so the id-keyed caches reload on the next read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Impl.Searcher;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;

// ReSharper disable once CheckNamespace
namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Search criteria for contact lookups; of these fields, the Search(GetUserRequest) overload
    /// here reads only Query.
    /// </summary>
    public sealed class GetUserRequest
    {
        public string Query { get; set; }

        public string[] Names { get; set; }

        public List<long> Ids { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }

        public UserSortField? SortOrderField { get; set; }

        public int? SortOrder { get; set; }

        public User User { get; set; }
    }

    public sealed class UserService : IUserService
    {
        private readonly IUserRelationManager _relationManager;
        /// <summary>
        /// _quotaService supplies usage metrics in Get(User, host), while _userQuotaService, of the
        /// same interface, supplies default quotas and assigns them in ChangeCustomer.
        /// </summary>
        private readonly IUserQuotaService _quotaService;
        private readonly IContactsIndexingService _contactsIndexingService;
        private readonly IChatUserRelationsRepository _relationsRepository;
        private readonly IContactRepository _contactRepository;
        private readonly IUserRepository _userRepository;
        private readonly IRabbitMqService _mqService;
        private readonly IConfirmRequestsRepository _confirmRequestsRepository;
        private readonly ICustomersService _customersService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Three caches built with the same argument: short chat views and full users keyed by id,
        /// and users keyed by Jid. ResetCache clears only the two id-keyed caches; the Jid cache is
        /// written only by GetByJids.
        /// </summary>
        private readonly ICache<long, ChatUserShort> _cacheUserCache = new Cache<long, ChatUserShort>(600);
        private readonly ICache<long, User> _cacheUser = new Cache<long, User>(600);
        private readonly ICache<string, User> _cacheUserJid = new Cache<string, User>(600);
        /// <summary>
        /// Read once at construction. Both Search overloads pass it to the repositories, and when
        /// it is true it also starts the parallel index search for contacts.
        /// </summary>
        private readonly bool _canLikeSearch;

        public UserService(IContactRepository contactRepository, IUserRepository userRepository,
            IRabbitMqService mqService, IUserRelationManager relationManager,
            IUserQuotaService quotaService,
            IContactsIndexingService contactsIndexingService,
            ISecuritySettings securitySettings,
            IChatUserRelationsRepository relationsRepository,
            IConfirmRequestsRepository confirmRequestsRepository,
            IMessageSettingsService messageSettingsService,
            ICustomersService customersService,
            IUserQuotaService userQuotaService
        )
        {
            _relationManager = relationManager;
            _quotaService = quotaService;
            _contactsIndexingService = contactsIndexingService;
            _relationsRepository = relationsRepository;
            _contactRepository = contactRepository;
            _userRepository = userRepository;
            _mqService = mqService;
            _confirmRequestsRepository = confirmRequestsRepository;
            _messageSettingsService = messageSettingsService;
            _canLikeSearch = securitySettings.CanLikeSearch;
            _customersService = customersService;
            _userQuotaService = userQuotaService;
        }

        /// <summary>
        /// Finds users by the conditions, then loads them again by id. When currentUser.IsAdmin()
        /// is true, each user becomes a short model with confirmation and customer data, at the
        /// cost of one lookup of each per user. Other callers get the full shape from Map with
        /// isAuthorized true. No match yields an empty list.
        /// </summary>
        public List<object> Search(UserListConditions request, User currentUser)
        {
            // Overwrites the caller's flag with the service setting, so the request object is
            // changed in place.
            request.CanLikeSearch = _canLikeSearch;

            var items = _userRepository.Get(request);

            var result = new List<object>();

            var users = items as User[] ?? items.ToArray();
            if (users.FastAny())
            {
                var userIds = users.Select(x => x.Id).ToList();

                items = _userRepository.GetByIds(userIds);

                if (currentUser.IsAdmin())
                {
                    foreach (var user in items)
                    {
                        var notApproved = _confirmRequestsRepository.Get(user.Id);

                        var customerItem = _customersService.Get(user.CustomerId);

                        var shortUserModel = UserExtensions.MapShort(user, notApproved, customerItem);

                        result.Add(shortUserModel);
                    }
                }
                else
                {
                    result = MapUser(items, true);
                }
            }

            return result;
        }

        private List<object> MapUser(IEnumerable<User> users, bool isAuthorized)
        {
            var result = new List<object>();

            foreach (var user in users)
            {
                result.Add(Map(user, isAuthorized));
            }

            return result;
        }


        /// <summary>
        /// Treats the argument as a login first, and only when that finds nothing as an email.
        /// </summary>
        public User Get(string login)
        {
            return _userRepository.Get(login) ?? _userRepository.GetByEmail(login);
        }

        /// <summary>
        /// When pattern search is allowed, the contact index search runs on a background task while
        /// the repository search runs on this thread; the index hits are then loaded by id and
        /// appended. The two result sets are concatenated as they are, so a contact returned by
        /// both appears twice.
        /// </summary>
        public List<Contact> Search(GetUserRequest request)
        {
            Task<List<long>> taskSearchIds = null;

            if (_canLikeSearch)
            {
                taskSearchIds = Task.Factory.StartNew(
                    () => _contactsIndexingService.Search(request.Query)
                );
            }

            var contacts = _contactRepository.Search(request.Query, _canLikeSearch);

            if (taskSearchIds != null)
            {
                // Result blocks until the index search finishes; an exception thrown there
                // surfaces here wrapped in an AggregateException.
                contacts.AddRange(_contactRepository.Get(taskSearchIds.Result));
            }

            return contacts;
        }

        /// <summary>
        /// Converts user to anonymous object
        /// </summary>
        public object Map(User user, bool isAuthorized)
        {
            // Groups and unauthorised callers both get the reduced shape from GetShortUserData;
            // only authorised views of non-group users include email, full name and avatar URL.
            if (user.Type == UserType.Group)
            {
                return GetShortUserData(user);
            }

            if (!isAuthorized)
            {
                return GetShortUserData(user);
            }

            var contact = user.Contact;

            var firstName = contact?.FirstName;

            // The full name comes from the contact, and falls back to user.Name when there is no
            // contact or GetFullName returns null.
            var fullName = contact?.GetFullName() ?? user.Name;

            return new
            {
                user.Id,
                Name = fullName,
                contact?.Jid,
                user.ContactId,
                Type = user.Type,
                FirstName = firstName,
                contact?.Surname,
                user.Email,
                Avatar = UrlsHelper.GetAvatarUrl(user.Id)
            };
        }

        /// <summary>
        /// Builds the reduced shape, with the first name cut to an initial and Email always empty.
        /// For example, first name "Maria" gives FirstName "M.", and a null first name gives
        /// FirstName equal to the short name. A whitespace-only first name is kept as it is, since
        /// ?? replaces only null. Without a contact, all name fields are null.
        /// </summary>
        private static object GetShortUserData(User user)
        {
            var contact = user.Contact;

            var firstName = contact?.FirstName;

            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }

            var shortName = contact?.GetShortName();

            return new
            {
                user.Id,
                Name = shortName,
                contact?.Jid,
                FirstName = firstName ?? shortName,
                user.ContactId,
                contact?.Surname,
                Email = string.Empty
            };
        }

        /// <summary>
        /// Lower-cases both logins, then either updates an existing user (Id &gt; 0) and saves its
        /// contact, or adds a new user; the contact is saved only on the update path. Both messages
        /// are published whatever the repository returned, and the registration message is sent for
        /// updates too. Login, Contact and Contact.Login must be non-null. Caches are not reset
        /// here.
        /// </summary>
        public bool Save(User user)
        {
            user.Login = user.Login.ToLowerInvariant();
            user.Contact.Login = user.Contact.Login.ToLowerInvariant();

            var result = false;

            if (user.Id > 0)
            {
                result = _userRepository.Update(user);

                _contactRepository.Save(new List<Contact> { user.Contact });
            }
            else
            {
                result = _userRepository.Add(user);
            }

            _mqService.Publish(new IndexingContactMessage
            {
                Contacts = new List<Contact> { user.Contact }
            });

            _mqService.Publish(new NewUserRegistrationMessage { UserId = user.Id });

            return result;
        }

        /// <summary>
        /// Marks as approved, in both directions, the relations between this user and the
        /// registered users from the user's imported contacts that the relation manager reports as
        /// approved.
        /// </summary>
        public void SetApprovedByContactList(User user)
        {
            var items = _relationsRepository.Get(user.Id);

            // Keeps only relations still in the Default state that point at a registered user; a
            // null repository result becomes an empty list.
            var users = items?
                .Where(x => x.State == ChatUserRelationState.Default && x.UserId.HasValue)
                .ToList() ?? new List<ChatUserRelation>();

            var importedUserIds = users?.Select(x => x.UserId).ToList();

            var approvedUserIds = _relationManager.GetUsersApprovedByContactList(
                new GetApprovedByContactListRequest
                {
                    ImportedUserIds = importedUserIds,
                    OwnerUser = user
                }
            );

            if (!approvedUserIds.FastAny())
            {
                return;
            }

            // Maps approved user ids back to the owner's contact ids. For example, relations {user
            // 5 → contact 50, user 6 → contact 60} with approved [6] give [60].
            var approvedContactIds = users
                .Where(x => approvedUserIds.FastAny(y => y == x.UserId))
                .Select(x => x.ContactId)
                .ToList();

            _relationsRepository.UpdateState(user.Id, approvedContactIds,
                ChatUserRelationState.Approved);

            // This is the reverse direction: each approved user's relation to this user's contact.
            // A user without a contact id is passed as contact 0.
            _relationsRepository.UpdateState(approvedUserIds, user.ContactId ?? 0,
                ChatUserRelationState.Approved);

            _mqService.Publish(new TryFindUserRecommendationMessage { UserId = user.Id });

            foreach (var id in approvedUserIds)
            {
                _mqService.Publish(new TryFindUserRecommendationMessage { UserId = id });
            }
        }

        /// <summary>
        /// Cache entries are cleared only when the repository reports success.
        /// </summary>
        public bool Update(User user)
        {
            var result = _userRepository.Update(user);

            if (result)
            {
                ResetCache(user.Id);
            }

            return result;
        }

        /// <summary>
        /// Resolves or creates the contact, then saves the user. Only when that save succeeds does
        /// it approve contact-list relations and clear the caches; on failure it returns the
        /// contact with a null user.
        /// </summary>
        public Tuple<Contact, User> SaveUsers(User chatUserData)
        {
            var contacts = new List<Contact>();

            Contact contact = null;

            User user = null;

            if (chatUserData.ContactId.HasValue)
            {
                contact = _contactRepository.Get(chatUserData.ContactId.Value);
            }

            // Lookup order is the stored contact id, then a phone match on Login, then email when
            // one is given; the first hit wins.
            if (contact == null)
            {
                contact = _contactRepository.GetByPhone(chatUserData.Login);
            }

            if (contact == null && !string.IsNullOrWhiteSpace(chatUserData.Email))
            {
                contact = _contactRepository.GetByEmail(chatUserData.Email);
            }

            if (contact == null)
            {
                // The caller's Contact is preferred. Otherwise one is built, with ExternalId taken
                // from Email, or from Login when Email is null (Email null, Login "alice" →
                // "alice").
                contact = chatUserData.Contact
                          ?? new Contact
                          {
                              Type = UserType.User,
                              FullName = chatUserData.Name,
                              Login = chatUserData.Login,
                              PhoneNumber = chatUserData?.Contact?.PhoneNumber,
                              Email = chatUserData.Email ?? chatUserData?.Contact?.Email,
                              ExternalId = chatUserData.Email ?? chatUserData.Login
                          };

                // Each newly created contact gets a fresh Jid before it is saved;
                // Save(List<Contact>) also publishes it for indexing.
                contact.Jid = _contactRepository.GetNewJidNumber();

                contacts.Add(contact);

                Save(contacts);

                chatUserData.Contact = contact;
            }

            // When an existing contact was found, chatUserData.Contact stays as the caller passed
            // it, and Save(User) lower-cases its Login, so it must not be null.
            chatUserData.ContactId = contact.Id;

            chatUserData.Jid = contact.Jid;

            if (Save(chatUserData))
            {
                user = chatUserData;
            }
            else
            {
                return Tuple.Create(contact, user);
            }

            // Save succeeded here, so user is set.
            SetApprovedByContactList(user);

            var userId = user.Id;

            contact.UserId = userId;

            ResetCache(userId);

            return Tuple.Create(contact, user);
        }

        /// <summary>
        /// Writing null marks the entry as absent, and GetByIds and Get(User, host) treat null as a
        /// miss and reload.
        /// </summary>
        public void ResetCache(long userId)
        {
            _cacheUser.SetValue(userId, null);
            _cacheUserCache.SetValue(userId, null);
        }

        /// <summary>
        /// Returns cached users first, then those loaded in one repository batch for the rest, so
        /// the order can differ from ids. For example, ids [1, 2, 3] with only 2 cached give 2,
        /// followed by whatever the repository returns for 1 and 3. Ids the repository doesn't
        /// return are left out. With noCache the cache is not read, but it is still refilled.
        /// </summary>
        public List<User> GetByIds(List<long> ids, bool noCache = false)
        {
            if (!ids.FastAny())
            {
                return new List<User>(0);
            }

            var users = new List<User>(ids.Count);

            var notFoundCacheUserId = new List<long>(ids.Count);

            if (!noCache)
            {
                foreach (var id in ids)
                {
                    var user = _cacheUser[id];
                    if (user == null)
                    {
                        notFoundCacheUserId.Add(id);
                    }
                    else
                    {
                        users.Add(user);
                    }
                }
            }
            else
            {
                notFoundCacheUserId.AddRange(ids);
            }

            if (notFoundCacheUserId.FastAny())
            {
                var notFoundCacheUserIdItems = _userRepository.GetByIds(notFoundCacheUserId);

                foreach (var item in notFoundCacheUserIdItems)
                {
                    _cacheUser.SetValue(item.Id, item);
                }

                users.AddRange(notFoundCacheUserIdItems);
            }

            return users;
        }

        /// <summary>
        /// Uses the same scheme as GetByIds over the Jid cache, with no empty-input shortcut and no
        /// bypass; jids must not be null because its Count is read first.
        /// </summary>
        public List<User> GetByJids(List<string> jids)
        {
            var users = new List<User>(jids.Count);

            var notFoundjidIds = new List<string>(jids.Count);

            foreach (var jid in jids)
            {
                var user = _cacheUserJid[jid];

                if (user == null)
                {
                    notFoundjidIds.Add(jid);
                }
                else
                {
                    users.Add(user);
                }
            }

            if (notFoundjidIds.FastAny())
            {
                var notFoundCacheUserIdItems = _userRepository.GetByJids(notFoundjidIds);

                foreach (var item in notFoundCacheUserIdItems)
                {
                    _cacheUserJid.SetValue(item.Jid, item);
                }

                users.AddRange(notFoundCacheUserIdItems);
            }

            return users;
        }

        public ChatUserShort Get(User user, string host)
        {
            var shortUser = _cacheUserCache[user.Id];

            // On a hit, only Roles is refreshed from the passed user, on the cached object itself;
            // the avatar keeps the host from when the entry was built.
            if (shortUser != null)
            {
                shortUser.Roles = user.Roles;

                return shortUser;
            }

            var notApproved = _confirmRequestsRepository.Get(user.Id);

            var customerItem = _customersService.Get(user.CustomerId);

            shortUser = UserExtensions.MapShort(user, notApproved, customerItem);

            shortUser.Avatar =
                UrlsHelper.GetAvatarUrl(user.Id, _messageSettingsService.GetDefault(MessageKeys.SiteUrl, host));

            // Missing metrics are replaced by an empty summary, so the quota model below can still
            // be built.
            var metrics = _quotaService.GetUserMetrics(user.Id) ?? new UserMetricsSummary
            {
                Quota = new UserQuota(),
                Metrics = new UserMetrics()
            };

            var fillPercentage = metrics.UsedPercentage();

            if (metrics.Quota != null)
            {
                // FillProcentage and FillPercentage carry the same value, and used memory defaults
                // to 0 when metrics are absent.
                shortUser.DataStorageQuota = new StorageQuotaModel
                {
                    Id = metrics.Quota.Id,
                    QuotaName = metrics.Quota.Name,
                    QuotaSize = metrics.Quota.Size,
                    UsingQuotaSize = metrics.Metrics?.UsedMemory ?? 0,
                    FillProcentage = fillPercentage,
                    FillPercentage = fillPercentage
                };
            }

            _cacheUserCache.SetValue(shortUser.Id, shortUser);

            return shortUser;
        }

        /// <summary>
        /// Saves the contacts and publishes the items passed in, not the returned list, for
        /// indexing. It then clears the cache for each returned contact that is linked to a user.
        /// </summary>
        public List<Contact> Save(List<Contact> items)
        {
            var result = _contactRepository.Save(items);

            _mqService.Publish(new IndexingContactMessage { Contacts = items });

            result.ForEach(x =>
            {
                if (x.UserId.HasValue)
                {
                    ResetCache(x.UserId.Value);
                }
            });

            return result;
        }

        /// <summary>
        /// Works like SaveUsers, but it handles an existing contact in two ways and checks no save
        /// result, so SetApprovedByContactList and ResetCache run in every case.
        /// </summary>
        public Tuple<Contact, User> SaveUsersByAdmin(User chatUserData)
        {
            var contacts = new List<Contact>();

            Contact contact = null;

            if (chatUserData.ContactId.HasValue)
            {
                contact = _contactRepository.Get(chatUserData.ContactId.Value);
            }

            if (contact == null)
            {
                contact = _contactRepository.GetByPhone(chatUserData.Login);
            }

            if (contact == null && !string.IsNullOrWhiteSpace(chatUserData.Email))
            {
                contact = _contactRepository.GetByEmail(chatUserData.Email);
            }

            if (contact == null)
            {
                contact = chatUserData.Contact
                          ?? new Contact
                          {
                              Type = UserType.User,
                              FullName = chatUserData.Name,
                              Login = chatUserData.Login,
                              PhoneNumber = chatUserData?.Contact?.PhoneNumber,
                              Email = chatUserData.Email ?? chatUserData?.Contact?.Email,
                              ExternalId = chatUserData.Email ?? chatUserData.Login
                          };

                contact.Jid = _contactRepository.GetNewJidNumber();

                contacts.Add(contact);

                Save(contacts);

                chatUserData.ContactId = contact.Id;
                chatUserData.Jid = contact.Jid;

                Save(chatUserData);
            }
            else
            {
                // The contact is already linked to a user, so that user is set to Activated and
                // its id is adopted. No fields from chatUserData are written, and Jid is not set.
                if (contact.UserId != null)
                {
                    _userRepository.ChangeStatus(contact.UserId.Value, UserStatus.Activated);

                    chatUserData.Id = contact.UserId.Value;
                    chatUserData.ContactId = contact.Id;
                }
                else
                {
                    // The contact has no user yet, so the caller's Contact takes the found id, and
                    // saving it writes the caller's contact data over the stored one.
                    // chatUserData.Contact must not be null here.
                    chatUserData.Contact.Id = contact.Id;
                    contact = chatUserData.Contact;
                    contacts.Add(contact);

                    Save(contacts);

                    chatUserData.ContactId = contact.Id;
                    chatUserData.Jid = contact.Jid;

                    Save(chatUserData);
                }
            }

            SetApprovedByContactList(chatUserData);

            var userId = chatUserData.Id;

            contact.UserId = userId;

            ResetCache(userId);

            return Tuple.Create(contact, chatUserData);
        }

        /// <summary>
        /// Looks up the customer's default quota first and throws BadRequest before changing
        /// anything if there is none. Only then does it move the user and assign that quota.
        /// </summary>
        public void ChangeCustomer(long userId, int customerId)
        {
            var defaultQuota = _userQuotaService.GetDefault(customerId);

            if (defaultQuota == null)
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest, $"Not found default quota for customer {customerId}"
                );
            }

            _userRepository.ChangeCustomer(new [] { userId }, customerId);

            _userQuotaService.SetUserQuota(userId, defaultQuota.Id);

            ResetCache(userId);
        }

        public void ChangeStatus(long userId, UserStatus status)
        {
            _userRepository.ChangeStatus(userId, status);

            ResetCache(userId);
        }
    }
}
