/*
 * Serves user accounts for the storage server: it searches, loads, maps, saves and relinks users
 * and their contacts, and keeps in-process caches of them. Reads go through the user repository,
 * sometimes through caches keyed by user id or by Jid. Writes go to the user and contact
 * repositories and are followed by ResetCache, a contact-indexing message on the message queue and
 * an export of the user to another system. Map decides how much of a user to expose: a short form,
 * a protected form with a masked email, a document-server form or the full form. SaveUsers and
 * SaveUsersByAdmin find or create the contact first, then save the user, approve mutual
 * contact-list relations and reset the caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Users;
using IndexingContactMessage = TORTELIO.Storage.Server.Contracts.Messages.IndexingContactMessage;

namespace TORTELIO.Storage.Server.Services.Impl.Users
{
    public sealed class UserService : IUserService
    {
        readonly IUserRelationManager _relationManager;
        readonly ISecuritySettings _securitySettings;
        readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        readonly IChatUserRelationsRepository _relationsRepository;
        readonly IContactRepository _contactRepository;
        readonly IUserRepository _userRepository;
        readonly IRabbitMqService _mqService;
        readonly IConfirmRequestsRepository _confirmRequestsRepository;
        readonly ICalendarRepository _calendarRepository;
        readonly ICustomersService _customersService;
        readonly IUserQuotaService _userQuotaService;
        /// <summary>
        /// Holds the mapped ChatUserShort per user id, as built by Get(User, string); ResetCache
        /// overwrites its entry together with the one in _cacheUser.
        /// </summary>
        readonly ICache<long, ChatUserShort> _cacheUserCache;
        readonly ICache<long, User> _cacheUser;
        readonly ICache<long, ShortUser> _cacheShortUser;
        /// <summary>
        /// Keyed by Jid rather than user id, so ResetCache cannot reach its entries; only
        /// ChangeStatus clears it, and then it clears all of it.
        /// </summary>
        readonly ICache<string, User> _cacheUserJid;
        readonly IAvatarManager _avatarManager;
        readonly IRoleService _roleService;
        readonly IExportUserOtherSystemService _exportUserOtherSystemService;
        readonly IAccessTokenRepository _accessTokenRepository;
        /// <summary>
        /// Read once from the security settings when the service is built and copied into every
        /// search request, whereas CanAccess reads the setting again on each call.
        /// </summary>
        readonly bool _canLikeSearch;

        IUserService _userServiceImplementation;
        /// <summary>
        /// Lifetime passed when Get(long, true) caches a user; the other SetValue calls here use
        /// the cache's own default.
        /// </summary>
        int _userCacheLifetime = 60;

        public UserService(IContactRepository contactRepository,
                           IUserRepository userRepository,
                           IRabbitMqService mqService,
                           IUserRelationManager relationManager,
                           ISecuritySettings securitySettings,
                           IDocumentDirectoryRepository documentDirectoryRepository,
                           IChatUserRelationsRepository relationsRepository,
                           IConfirmRequestsRepository confirmRequestsRepository,
                           ICalendarRepository calendarRepository,
                           ICustomersService customersService,
                           IUserQuotaService userQuotaService,
                           IAvatarManager avatarManager,
                           IRoleService roleService,
                           IExportUserOtherSystemService exportUserOtherSystemService,
                           IAccessTokenRepository accessTokenRepository)
        {
            _relationManager = relationManager;
            _securitySettings = securitySettings;
            _documentDirectoryRepository = documentDirectoryRepository;
            _relationsRepository = relationsRepository;
            _contactRepository = contactRepository;
            _userRepository = userRepository;
            _mqService = mqService;
            _confirmRequestsRepository = confirmRequestsRepository;
            _calendarRepository = calendarRepository;
            // The caches are created here rather than injected, so each UserService instance has
            // its own, and entries set through one instance are not seen by another.
            _cacheUserCache = new Cache<long, ChatUserShort>(600);
            _cacheUser = new Cache<long, User>(600);
            _cacheShortUser = new Cache<long, ShortUser>(600);
            _cacheUserJid = new Cache<string, User>(600);
            _canLikeSearch = securitySettings.CanLikeSearch;
            _customersService = customersService;
            _userQuotaService = userQuotaService;
            _avatarManager = avatarManager;
            _roleService = roleService;
            _exportUserOtherSystemService = exportUserOtherSystemService;
            _accessTokenRepository = accessTokenRepository;
        }

        /// <summary>
        /// Pages users matching the conditions and maps them for the caller. Admins get, for each
        /// user, the short chat form built with that user's confirm requests and customer, which
        /// costs two repository calls per user. Everyone else gets Map output with no customer
        /// restriction, so nobody is turned into a protected user here.
        /// </summary>
        public List<object> Search(UserListConditions request, User currentUser)
        {
            // The like-search setting and the default page size are written onto the request
            // object itself, so the caller's conditions are changed: a Count of 0 becomes 20.
            request.CanLikeSearch = _canLikeSearch;
            if (request.Count == 0)
            {
                request.Count = 20;
            }

            var items = _userRepository.Get(request);
            var users = new List<object>();

            // The first query selects the matching users in the asked order. They are then reloaded
            // by id, so the full entities are mapped, and put back in that order.
            var userArray = items as User[] ?? items.ToArray();
            if (userArray.FastAny())
            {
                var userIds = userArray.Select(x => x.Id).ToList();
                // OrderBy with IndexOf restores the first query's order: for ids [7, 3, 9], the
                // reloaded users sort to 7, 3, 9 whatever order GetByIds returns them in. Ids the
                // reload does not find are simply absent.
                items = _userRepository.GetByIds(userIds).OrderBy(x => userIds.IndexOf(x.Id));
                if (currentUser.IsAdmin())
                {
                    foreach (var user in items)
                    {
                        var requests = _confirmRequestsRepository.Get(user.Id);
                        var customer = _customersService.Get(user.CustomerId);
                        var item = user.MapShort(requests, customer);
                        users.Add(item);
                    }
                }
                else
                {
                    users = MapUser(items, true, null);
                }
            }

            return users;
        }

        /// <summary>
        /// Maps each user in turn with the given customer restriction and keeps the input order.
        /// </summary>
        List<object> MapUser(IEnumerable<User> users, bool isAuthorized, List<int> customerIds)
        {
            var result = new List<object>();
            foreach (var user in users)
            {
                result.Add(Map(user, isAuthorized: isAuthorized, customerIds: customerIds));
            }

            return result;
        }

        public List<ShortUser> GetUsersByCustomers(Services.Entities.GetUserRequest request)
        {
            return _userRepository.GetUsersByCustomers(request.CustomerIds);
        }

        /// <summary>
        /// A null argument returns null without a repository call; any other value, including an
        /// empty string, goes to the repository.
        /// </summary>
        public User TryFound(string loginOrEmailOrPhone)
        {
            if (loginOrEmailOrPhone == null) return null;
            return _userRepository.TryFound(loginOrEmailOrPhone);
        }

        /// <summary>
        /// Grants access in this order: the same user; an admin of the same customer; a
        /// customer-level admin of the target's customer, as the customers service decides; then
        /// the rule for the access type. Each earlier grant returns before the access type is
        /// checked, so an admin of the same customer passes even for AdminChangeUser.
        /// </summary>
        public bool CanAccess(User user, User currentUser, AccessType accessTypes)
        {
            if (user.Id == currentUser.Id) return true;
            if (user.CustomerId == currentUser.CustomerId)
            {
                if (currentUser.IsAdmin())
                {
                    return true;
                }
            }

            if (_customersService.IsAdmin(currentUser.Roles, user.CustomerId)) return true;

            // Access types with no case here end in false.
            switch (accessTypes)
            {
                case AccessType.Search:
                    {
                        // Search access across customers needs both the like-search and
                        // profile-access settings, and the target's customer must be among those
                        // available to the current user.
                        if (_securitySettings.CanLikeSearch && _securitySettings.CanAccessProfile)
                        {
                            var listCustomers = _customersService.GetAvailableCustomers(currentUser);
                            if (listCustomers.Contains(user.CustomerId)) return true;
                        }

                        break;
                    }
                case AccessType.AdminChangeUser:
                    {
                        // Beyond the general grants above, changing a user as admin is allowed
                        // only between two super admins.
                        if (user.IsSuperAdmin() && currentUser.IsSuperAdmin()) return true;
                        return false;
                    }
            }

            return false;
        }

        /// <summary>
        /// Writes the avatar by id and exports the reloaded user; the user's contact is left as it
        /// is.
        /// </summary>
        public void UpdateAvatar(long userId, long? imageId)
        {
            _userRepository.UpdateAvatar(userId, imageId);
            ExportOtherSystem(userId);
        }

        /// <summary>
        /// Also clears the contact's avatar when the image is removed (imageId null) and the user
        /// has a contact. Setting a new image changes only the user row.
        /// </summary>
        public void UpdateAvatar(User user, long? imageId)
        {
            _userRepository.UpdateAvatar(user.Id, imageId);
            if (user.ContactId != null)
            {
                if (imageId == null)
                {
                    if (user.ContactId != null) _contactRepository.UpdateAvatar((long)user.ContactId, null);
                }
            }

            ExportOtherSystem(user.Id);
        }

        /// <summary>
        /// Reloads the user instead of exporting the caller's object, so the export carries what
        /// the repository now holds. A user the repository no longer returns is not exported.
        /// </summary>
        void ExportOtherSystem(long userId)
        {
            var item = _userRepository.Get(userId);
            if (item != null)
            {
                _exportUserOtherSystemService.SendUsers(new List<User> { item });
            }
        }

        public User GetByEmail(string login)
        {
            return _userRepository.GetByEmail(login);
        }

        /// <summary>
        /// With useCache false, every call goes to the repository.
        /// </summary>
        public User Get(long id, bool useCache = false)
        {
            if (!useCache)
            {
                return _userRepository.Get(id);
            }

            User user;
            if (!_cacheUser.TryGetValue(id, out user))
            {
                var item = _userRepository.Get(id);
                user = item;
                // Only activated users are cached. Users of any other status are returned as the
                // repository gave them, without being cached.
                if (item != null && item.Status == UserStatus.Activated)
                {
                    // The entry lives for _userCacheLifetime, and until then a cached user is
                    // returned as stored unless ResetCache overwrites it.
                    _cacheUser.SetValue(id, user = item, _userCacheLifetime);
                }
            }

            return user;
        }

        /// <summary>
        /// Looks up by login first and falls back to treating the same value as an email.
        /// </summary>
        public User Get(string login)
        {
            return _userRepository.Get(login) ?? _userRepository.GetByEmail(login);
        }

        /// <summary>
        /// Always maps with the Item2 flag and without Item4, so the result is the full form or the
        /// protected form, depending on the customer check in the other overload.
        /// </summary>
        public object Map(User user, bool isAuthorized, List<int> customerIds)
        {
            return Map(user, MappingUserFlags.Item2, customerIds);
        }

        /// <summary>
        /// Picks the shape of the returned anonymous object from the user's type and the flags.
        /// Bots always get the short form. Protected users get the document-server form with a
        /// masked email when Item4 is set, and the protected form otherwise. Authorized users and
        /// any other type get the short form without Item2, the document-server form with Item4,
        /// and otherwise the full form with name, email and avatar URL.
        /// </summary>
        public object Map(User user, MappingUserFlags flags, List<int> customerIds)
        {
            // A non-null customerIds list limits full data to users of those customers: a user of
            // customer 5 mapped with [1, 2] is set to ProtectedUser. This changes Type on the
            // passed User object itself, so the caller's instance stays protected afterwards. A
            // null list skips the check.
            if (customerIds != null && !customerIds.Contains(user.CustomerId) && user.Type != UserType.BotUser)
            {
                user.Type = UserType.ProtectedUser;
            }

            switch (user.Type)
            {
                case UserType.BotUser:
                    {
                        return GetShortUserData(user);
                    }
                case UserType.ProtectedUser:
                    {
                        if (flags.HasFlag(MappingUserFlags.Item4))
                        {
                            return GetDocumentServerUserData(user, true);
                        }

                        return GetProtectedUserData(user);
                    }
                case UserType.AuthorizedUser:
                default:
                    {
                        if (!flags.HasFlag(MappingUserFlags.Item2))
                        {
                            return GetShortUserData(user);
                        }

                        if (flags.HasFlag(MappingUserFlags.Item4))
                        {
                            return GetDocumentServerUserData(user);
                        }

                        var avatar = string.Empty;
                        // The avatar URL is given only when the avatar manager returns info for
                        // the user. A user marked as having an avatar but with no info gets null,
                        // and a user without the mark gets an empty string.
                        if (user.HasAvatar)
                        {
                            avatar = _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.Medium).FirstOrDefault() != null ? UrlsHelper.GetAvatarUrl(user.Id) : null;
                        }

                        var contact = user.Contact;
                        var firstName = contact?.FirstName;
                        // The contact's full name wins; the user's own Name is used when there is
                        // no contact or GetFullName returns null.
                        var name = contact?.GetFullName() ?? user.Name;

                        return new
                        {
                            Id = user.Id,
                            Name = name,
                            Jid = contact?.Jid,
                            ContactId = user.ContactId,
                            Type = user.Type,
                            FirstName = firstName,
                            LastName = contact?.Surname,
                            Email = user.Email,
                            Avatar = avatar,
                            user.Status
                        };
                    }
            }
        }

        /// <summary>
        /// Builds the short form for bots and for mapping without Item2. The first name is cut to
        /// its initial, so "Anna" becomes "A.", and the avatar is always an empty string. ShortName
        /// falls back to the contact's short name only when the first name is null.
        /// </summary>
        static object GetShortUserData(User user)
        {
            var contact = user.Contact;
            var firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }

            var name = contact?.GetShortName();

            return new
            {
                Id = user.Id,
                Name = name,
                Jid = contact?.Jid,
                ShortName = firstName ?? name,
                ContactId = user.ContactId,
                LastName = contact?.Surname,
                Avatar = string.Empty
            };
        }

        /// <summary>
        /// Builds the protected form, which is like the short form but adds an avatar URL and the
        /// contact's email with its local part masked.
        /// </summary>
        object GetProtectedUserData(User user)
        {
            var contact = user.Contact;
            var firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }

            var name = contact?.GetShortName();

            string avatar = null;
            if (user.HasAvatar)
            {
                avatar = _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.Medium).FirstOrDefault() != null ? UrlsHelper.GetAvatarUrl(user.Id) : null;
            }

            var email = contact?.Email;
            if (!string.IsNullOrWhiteSpace(email))
            {
                // Only the text before the first "@" is masked, and only the part after it is
                // kept, so any further "@" parts do not appear. An address with no "@" is returned
                // unmasked.
                var items = email.Split("@");
                if (items.Length > 1)
                {
                    var sb = new StringBuilder(40);

                    var s = items[0];
                    var n = s.Length;
                    for (var i = 0; i < n; i++)
                    {
                        var c = s[i];
                        if (i < 2 || i >= n - 2)
                        {
                            sb.Append(c);
                        }
                        else
                        {
                            sb.Append("*");
                        }
                    }

                    email = $"{sb}@{items[1]}";
                }
            }

            return new
            {
                Id = user.Id,
                Name = name,
                Jid = contact?.Jid,
                ShortName = firstName ?? name,
                ContactId = user.ContactId,
                LastName = contact?.Surname,
                Email = email,
                Avatar = avatar
            };
        }

        /// <summary>
        /// Builds the form used for the document server: short name, surname and an email that is
        /// masked the same way as in the protected form only when isProtected is set.
        /// </summary>
        object GetDocumentServerUserData(User user, bool isProtected = false)
        {
            var contact = user.Contact;
            var firstName = contact?.FirstName;
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                firstName = $"{firstName[0]}.";
            }

            var name = contact?.GetShortName();

            if (user.HasAvatar)
            {
                var avatar = _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.Medium).FirstOrDefault() != null ? UrlsHelper.GetAvatarUrl(user.Id) : null;
            }

            var email = contact?.Email;
            if (isProtected && !string.IsNullOrWhiteSpace(email))
            {
                var items = email.Split("@");
                if (items.Length > 1)
                {
                    var sb = new StringBuilder(40);

                    var s = items[0];
                    var n = s.Length;
                    for (var i = 0; i < n; i++)
                    {
                        var c = s[i];
                        if (i < 2 || i >= n - 2)
                        {
                            sb.Append(c);
                        }
                        else
                        {
                            sb.Append("*");
                        }
                    }

                    email = $"{sb}@{items[1]}";
                }
            }

            // An email is always returned: a user with no contact email gets one built from the
            // user id, so user 42 gives "42@placeholder-mail.example".
            if (string.IsNullOrWhiteSpace(email))
            {
                email = $"{user.Id}@placeholder-mail.example";
            }

            return new
            {
                Id = user.Id,
                Name = name,
                ContactId = user.ContactId,
                LastName = contact?.Surname,
                Email = email
            };
        }

        /// <summary>
        /// Lowercases Login first, so Login must not be null. An Id above zero means an existing
        /// user: the user row is updated and its Contact is saved with it. Otherwise the user is
        /// added. Notifications go out in both cases, whatever the repository returned.
        /// </summary>
        public bool Save(User user)
        {
            user.Login = user.Login.ToLowerInvariant();
            var result = false;
            if (user.Id > 0)
            {
                result = _userRepository.Update(user);
                _contactRepository.Save(new List<Contact> { user.Contact });
            }
            else
            {
                user.Contact.Login = user.Contact.Login;
                result = _userRepository.Add(user);
            }

            NotifyAboutUser(user);

            return result;
        }

        /// <summary>
        /// Publishes a contact-indexing message for the user's contact, exports the user and
        /// publishes a new-registration message. Save sends all three for updates as well as for
        /// additions.
        /// </summary>
        void NotifyAboutUser(User user)
        {
            _mqService.Publish(new IndexingContactMessage { Contacts = new List<Contact> { user.Contact } });
            _exportUserOtherSystemService.SendUsers(new List<User> { user });
            _mqService.Publish(new NewUserRegistrationMessage { UserId = user.Id });
        }

        /// <summary>
        /// Approves relations in both directions between the user and the users found among the
        /// user's imported contacts. Only relations in state Found with a linked UserId are
        /// candidates, and the relation manager decides which of those are approved. When none are
        /// approved, nothing is written or published.
        /// </summary>
        public void SetApprovedByContactList(User user)
        {
            var userRelations = _relationsRepository.Get(user.Id);
            var importedUserId = userRelations?.Where(x => x.State == ChatUserRelationState.Found && x.UserId != null).ToList() ?? new List<ChatUserRelation>();

            var userIds = importedUserId.Select(x => x.UserId).ToList();

            var approvedUserIds = _relationManager.GetUsersApprovedByContactList(new GetApprovedByContactListRequest { ImportedUserIds = userIds, OwnerUser = user });

            if (!approvedUserIds.FastAny()) return;

            // Maps the approved user ids back to contact ids on the owner's side. For example,
            // approved [12] with relations (contact 5, user 12) and (contact 6, user 13) gives
            // [5].
            var contactIds = importedUserId.Where(x => approvedUserIds.FastAny(y => y == x.UserId)).Select(x => x.ContactId).ToList();

            _relationsRepository.UpdateState(user.Id, contactIds, ChatUserRelationState.Approved);

            // This is the reverse side: each approved user's relation that points at this user's
            // contact is approved. A user with no ContactId uses 0 here.
            _relationsRepository.UpdateState(approvedUserIds, user.ContactId.GetValueOrDefault(), ChatUserRelationState.Approved);

            // Recommendations are requested for the owner and for each approved user, one message
            // each.
            _mqService.Publish(new TryFindUserRecommendationMessage { UserId = user.Id });

            foreach (var relationUserId in approvedUserIds)
            {
                _mqService.Publish(new TryFindUserRecommendationMessage { UserId = relationUserId });
            }
        }

        /// <summary>
        /// Resets the caches only when the repository reports success, but the indexing message and
        /// the export are sent either way.
        /// </summary>
        public bool Update(User user)
        {
            var result = _userRepository.Update(user);

            if (result)
            {
                ResetCache(user.Id);
            }

            _mqService.Publish(new IndexingContactMessage { Contacts = new List<Contact> { user.Contact } });
            _exportUserOtherSystemService.SendUsers(new List<User> { user });

            return result;
       }

        /// <summary>
        /// Finds or creates the contact for incoming user data, then saves the user linked to it.
        /// The contact is looked up by ContactId, then by phone using the Login value, then by
        /// Email. When none is found, the supplied Contact, or a new one built from the user data,
        /// gets a fresh Jid and is saved through Save(List&lt;Contact&gt;), which also publishes
        /// indexing.
        /// </summary>
        public Tuple<Contact, User> SaveUsers(User chatUserData)
        {
            var contacts = new List<Contact>();
            Contact contact = null;
            User user = null;
            if (chatUserData.ContactId.HasValue)
            {
                contact = _contactRepository.Get((long)chatUserData.ContactId);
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
                contact = chatUserData.Contact ?? new Contact
                {
                    Type = UserType.AuthorizedUser,
                    FullName = chatUserData.Name,
                    Login = chatUserData.Contact?.Login ?? chatUserData.Login,
                    PhoneNumber = chatUserData?.Contact?.PhoneNumber,
                    Email = chatUserData.Email ?? chatUserData?.Contact?.Email,
                    ExternalId = chatUserData.Email ?? chatUserData.Login
                };
                contact.Jid = _contactRepository.GetNewJidNumber();
                contacts.Add(contact);
                Save(contacts);
            }

            // Links the user to the contact before saving, so the saved user carries the contact's
            // id and Jid. A Contact already set on the user data is kept.
            chatUserData.ContactId = contact.Id;
            chatUserData.Jid = contact.Jid;
            chatUserData.Contact ??= contact;

            if (Save(chatUserData))
            {
                user = chatUserData;
            }

            // If Save returned false, user is still null here, and the contact is returned with
            // no user.
            if (user == null)
            {
                return Tuple.Create(contact, user);
            }

            // These steps run only after a successful save: relations are approved, the contact
            // object gets the user id and the user's caches are reset.
            SetApprovedByContactList(user);

            var id = user.Id;
            contact.UserId = id;

            ResetCache(id);

            return Tuple.Create(contact, user);
        }

        /// <summary>
        /// Drops the role service's cache for the user and overwrites the user-id entries of the
        /// User and ChatUserShort caches with null, which the indexer lookups in GetByIds and
        /// Get(User, string) treat as a miss. The Jid cache is left alone.
        /// </summary>
        public void ResetCache(long userId)
        {
            _roleService.ResetUserCache(userId);

            _cacheUser.SetValue(userId, null);
            _cacheUserCache.SetValue(userId, null);
        }

        /// <summary>
        /// Returns an empty list for no ids. Cached users come first and repository results follow,
        /// so the output is not in the order of ids: for ids [1, 2, 3] with only 2 cached, the
        /// result is user 2 and then whatever the repository returns for 1 and 3. Ids the
        /// repository does not find are left out. With noCache every id goes to the repository, but
        /// the users found are still written to the cache.
        /// </summary>
        public List<User> GetByIds(List<long> ids, bool noCache = false)
        {
            if (!ids.FastAny())
            {
                return new List<User>(0);
            }

            var users = new List<User>(ids.Count);
            var missedIds = new List<long>(ids.Count);

            if (!noCache)
            {
                foreach (var userId in ids)
                {
                    var user = _cacheUser[userId];
                    if (user == null)
                    {
                        missedIds.Add(userId);
                    }
                    else
                    {
                        users.Add(user);
                    }
                }
            }
            else
            {
                missedIds.AddRange(ids);
            }

            if (missedIds.FastAny())
            {
                var foundUsers = _userRepository.GetByIds(missedIds);
                foreach (var user in foundUsers)
                {
                    _cacheUser.SetValue(user.Id, user);
                }

                users.AddRange(foundUsers);
            }

            return users;
        }

        /// <summary>
        /// Reads the repository directly, without the caches.
        /// </summary>
        public List<User> GetByContactIds(List<long> ids, bool noCache = false)
        {
            return _userRepository.GetByContactId(ids);
        }

        /// <summary>
        /// Follows the same cache-then-repository pattern as GetByIds, keyed by Jid. The list must
        /// not be null, and the results are not in input order.
        /// </summary>
        public List<User> GetByJids(List<string> jids)
        {
            var users = new List<User>(jids.Count);
            var missedLogins = new List<string>(jids.Count);
            foreach (var jid in jids)
            {
                var user = _cacheUserJid[jid];
                if (user == null)
                {
                    missedLogins.Add(jid);
                }
                else
                {
                    users.Add(user);
                }
            }

            if (missedLogins.FastAny())
            {
                var foundUsers = _userRepository.GetByJids(missedLogins);
                foreach (var user in foundUsers)
                {
                    _cacheUserJid.SetValue(user.Jid, user);
                }

                users.AddRange(foundUsers);
            }

            return users;
        }

        /// <summary>
        /// Returns the user's chat view. A cached entry is reused, but its roles and storage quota
        /// are read again on each call, so those two stay current while the rest waits for
        /// ResetCache. On a miss the user is reloaded by id, so a user the repository no longer has
        /// causes a BadRequest ApiException even when the caller passed a User object.
        /// </summary>
        public ChatUserShort Get(User user, string host)
        {
            var userId = user.Id;
            var chatUserData = _cacheUserCache[userId];
            if (chatUserData != null)
            {
                chatUserData.Roles = _roleService.GetByUser(user, true).ToList();
                SetUserQuota(user, chatUserData);
                return chatUserData;
            }

            user = _userRepository.GetByIds(new List<long> { userId }).FirstOrDefault();
            if (user == null) throw new ApiException(ApiStatusCode.BadRequest, $"Not found user {userId}");
            var requests = _confirmRequestsRepository.Get(userId);
            var customer = _customersService.Get(user.CustomerId);
            var chatUserShort = user.MapShort(requests, customer);
            // Avatar is set to a URL only when the avatar manager has info for the user, and to
            // null otherwise. Users without the avatar mark keep what MapShort produced.
            if (user.HasAvatar)
            {
                var avatar = _avatarManager.GetAvatarsInfo(new[] { userId }, AvatarType.Medium).FirstOrDefault();
                chatUserShort.Avatar = avatar != null ? UrlsHelper.GetAvatarUrl(userId) : null;
            }

            SetUserQuota(user, chatUserShort);

            _cacheUserCache.SetValue(chatUserShort.Id, chatUserShort);

            return chatUserShort;
        }

        /// <summary>
        /// Fills the storage quota model from the quota service's metrics. When the service returns
        /// nothing, an empty quota and empty metrics are used, so used memory is 0 and the
        /// percentage is computed from that empty pair.
        /// </summary>
        void SetUserQuota(User user, ChatUserShort value)
        {
            var item = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId) ?? new UserMetricsSummary { Quota = new Dal.UserQuotas.Entities.UserQuota(), Metrics = new Dal.UserQuotas.Entities.UserMetrics() };

            var procentage = item.UsedPercentage();
            // The same percentage is written to both FillProcentage and FillPercentage.
            value.DataStorageQuota = new StorageQuotaModel
            {
                UsingQuotaSize = item.Metrics?.UsedMemory ?? 0,
                FillProcentage = procentage,
                FillPercentage = procentage
            };

            var quota = item.Quota;
            // Id, name and size are set only when a quota exists; otherwise they keep their
            // defaults.
            if (quota != null)
            {
                value.DataStorageQuota.Id = quota.Id;
                value.DataStorageQuota.QuotaName = quota.Name;
                value.DataStorageQuota.QuotaSize = quota.Size;
            }
        }
        /// <summary>
        /// Saves the contacts, publishes one indexing message for the list as it was passed in, and
        /// resets the caches of every saved contact that is linked to a user.
        /// </summary>
        public List<Contact> Save(List<Contact> items)
        {
            foreach (var item in items)
            {
                var login = item.ExternalId ?? item.Email ?? item.Login;
                if (string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(item.Email))
                {
                    login = item.Email;
                }

                if (string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(item.Login))
                {
                    login = item.Login;
                }

                if (string.IsNullOrWhiteSpace(login))
                {
                    login = Guid.NewGuid().ToString();
                }
            }

            var result = _contactRepository.Save(items);
            _mqService.Publish(new IndexingContactMessage { Contacts = items });
            result.ForEach(x =>
            {
                if (x.UserId != null)
                {
                    ResetCache((long)x.UserId);
                }
            });

            return result;
        }

        /// <summary>
        /// Works like SaveUsers, but the contact is always saved and an existing contact is
        /// replaced by the admin's data. When a contact is found, the user takes that contact's
        /// UserId, or 0 when the contact has no user, so Save adds a new user instead of updating
        /// one. user.Contact is given the found contact's id and becomes the contact that is saved,
        /// so user.Contact must not be null on that path.
        /// </summary>
        public Tuple<Contact, User> SaveUsersByAdmin(User user)
        {
            var contacts = new List<Contact>();
            Contact contact = null;
            if (user.ContactId != null)
            {
                contact = _contactRepository.Get((long)user.ContactId);
            }

            if (contact == null)
            {
                contact = _contactRepository.GetByPhone(user.Login);
            }

            if (contact == null && !string.IsNullOrWhiteSpace(user.Email))
            {
                contact = _contactRepository.GetByEmail(user.Email);
            }

            if (contact == null)
            {
                contact = user.Contact ?? new Contact
                {
                    Type = UserType.AuthorizedUser,
                    FullName = user.Name,
                    Login = user.Login,
                    PhoneNumber = user?.Contact?.PhoneNumber,
                    Email = user.Email ?? user?.Contact?.Email,
                    ExternalId = user.Email ?? user.Login
                };
                contact.Jid = _contactRepository.GetNewJidNumber();
            }
            else
            {
                user.Id = contact.UserId ?? 0;
                user.Contact.Id = contact.Id;
                contact = user.Contact;
            }

            contacts.Add(contact);
            // The contact is saved first, and its Id and Jid are then copied to the user.
            Save(contacts);

            user.ContactId = contact.Id;
            user.Jid = contact.Jid;

            // The result of Save is not checked, so relations are approved and caches reset even
            // when it returns false.
            Save(user);

            SetApprovedByContactList(user);

            var id = user.Id;
            contact.UserId = id;

            ResetCache(id);

            return Tuple.Create(contact, user);
        }

        /// <summary>
        /// Moves one user to another customer in this order: the user row, the user's customer
        /// roles, removal of the quota, then document directories and calendars. Caches are reset
        /// before the export reloads the user, so the export shows the new customer.
        /// </summary>
        public void ChangeCustomer(User user, int customerId)
        {
            _userRepository.ChangeCustomer(new[] { user.Id }, customerId);

            _roleService.ChangeUserCustomerRoles(user, customerId);
            _userQuotaService.DeleteQuotaFromUser(user.Id);
            _documentDirectoryRepository.ChangeCustomer(customerId, user.Id);
            _calendarRepository.ChangeCustomer(customerId, user.Id);

            ResetCache(user.Id);
            ExportOtherSystem(user.Id);
        }

        public void ChangeStatus(long userId, UserStatus status)
        {
            _userRepository.ChangeStatus(userId, status);

            // A self-deleted user loses all access tokens. The Jid cache is cleared whole because
            // its keys are Jids and only the user id is known here.
            if (status == UserStatus.DeleteSelf)
            {
                _accessTokenRepository.Delete(userId);
                _cacheUserJid.Clear();
            }

            ResetCache(userId);
            ExportOtherSystem(userId);
        }

        /// <summary>
        /// Unlike Search, returns the repository query as it comes, with no paging default, no
        /// like-search setting and no mapping.
        /// </summary>
        public IEnumerable<User> Get(UserListConditions request)
        {
            return _userRepository.Get(request);
        }
    }
}
