/*
 * Imports one directory user into local storage. It reads the entry through the LDAP auth service
 * and registers it, then syncs its avatar, roles, subordinates, position and linked mailbox, and
 * finally pushes the stored user to other systems. ExportUser drives the sequence, and each
 * private helper takes the lookup result and the newly created ChatUserShort. Two caches carry
 * state between exports. Manager logins recorded here decide which subordinate DNs
 * LoadSubordinates skips. Role memberships stored under a customer and ExternalId key are merged
 * into the user's roles and then cleared.
 */
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace TORTELIO.Storage.Server.Services.Impl.LDap
{
    public sealed class LdapExportService : ILdapExportService
    {
        private readonly IAvatarUploadService _avatarUploadService;
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        private readonly IRegistrationService _registrationService;
        private readonly IRoleRepository _roleRepository;
        private readonly IAvatarsRepository _avatarsRepository;
        private readonly IUserRepository _userRepository;
        private readonly ILogger _logger;
        private readonly IUserPositionsRepository _userPositionsRepository;
        /// <summary>
        /// Keyed by manager login. ExportUser writes an entry when that manager already exists
        /// locally, and LoadSubordinates treats any subordinate DN found here as already handled.
        /// </summary>
        private readonly ICache<string, UserManagerContainer> _managerLoadedCache;
        private readonly IExportUserOtherSystemService _exportUserOtherSystemService;
        /// <summary>
        /// Role lists pending for a user, keyed as customerId_ExternalId. UpdateRoles adds them to
        /// the user's roles and then sets the entry to null, so each list is applied once.
        /// </summary>
        private readonly ICache<string, List<Role>> _skipedRoleMembers;
        private readonly IEmailService _emailService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;

        public LdapExportService(
            ILdapProviderAuthService ldapProviderAuthService,
            IAvatarUploadService avatarUploadService,
            IRegistrationService registrationService,
            IRoleRepository roleRepository,
            IAvatarsRepository avatarsRepository,
            IUserRepository userRepository,
            ILoggerFactory loggerFactory,
            IUserPositionsRepository userPositionsRepository,
            ICache<string, UserManagerContainer> managerLoadedCache,
            IExportUserOtherSystemService exportUserOtherSystemService,
            IEmailService emailService,
            IEmailServerIntegrationService emailServerIntegrationService,
            ICache<string, List<Role>> skipedRoleMembers)
        {
            _avatarUploadService = avatarUploadService;
            _registrationService = registrationService;
            _roleRepository = roleRepository;
            _avatarsRepository = avatarsRepository;
            _userRepository = userRepository;
            _logger = loggerFactory.CreateLogger<LdapExportService>();
            _userPositionsRepository = userPositionsRepository;
            _managerLoadedCache = managerLoadedCache;
            _exportUserOtherSystemService = exportUserOtherSystemService;
            _emailService = emailService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _skipedRoleMembers = skipedRoleMembers;
            _ldapProviderAuthService = ldapProviderAuthService;
        }

        /// <summary>
        /// Returns the reloaded stored user, or null when the directory entry lacks an ExternalId
        /// or registration reports a conflict. A user that is already registered is therefore not
        /// re-synced by this method.
        /// </summary>
        public User ExportUser(string sid, LdapSettingsModel settings, int customerId)
        {
            var data = _ldapProviderAuthService.GetUser(settings, customerId, sid);

            // The manager is recorded before the ExternalId check, so this happens even when the
            // export later returns null. The entry is stored with 7200 as its lifetime argument.
            if (!string.IsNullOrWhiteSpace(data?.User?.ManagerLdapLogin) && _userRepository.GetByContactLogin(data.User.ManagerLdapLogin) != null)
            {
                _managerLoadedCache.SetValue(data.User.ManagerLdapLogin, new UserManagerContainer { Dn = data.User.ManagerLdapLogin }, 7200);
            }

            // Returns null when the lookup gave no data, no user record or no ExternalId.
            if (string.IsNullOrWhiteSpace(data?.User?.ExternalId))
                return null;

            ChatUserShort user;

            try
            {
                // Registration runs first because every later step needs the new user's Id or
                // ContactId.
                user = _registrationService.AddUserByAdmin(data.User);
            }
            catch (ApiException ex)
            {
                // Only an HTTP 409 Conflict is treated as an existing user; an ApiException with
                // any other status propagates unchanged.
                if ((int)ex.Code != (int)HttpStatusCode.Conflict)
                    throw;

                _logger.LogInformation("User " + data.User.Login + " is exists");
                return null;
            }
            catch (Exception ex)
            {
                // Other failures are logged with the login and rethrown, so none of the sync steps
                // below run.
                _logger.LogError(ex, "User " + data.User.Login + "; " + ex.Message);
                throw;
            }

            // The avatar and email steps catch and log their own exceptions. Failures in roles,
            // subordinates or position propagate to the caller, and the user is then not sent to
            // other systems.
            UploadAvatar(data, user);
            UpdateRoles(customerId, data, user);
            LoadSubordinates(data, user);
            UpdateUserPosition(data.User, user.Id);
            LinkEmailToUser(data.User, user.Id);

            // The user is reloaded after all updates, so the object sent to other systems and
            // returned reflects the roles, position and email written above.
            var users = _userRepository.GetByIds(new List<long> { user.Id });
            _exportUserOtherSystemService.SendUsers(users);

            return users.FirstOrDefault();
        }

        /// <summary>
        /// Creates a mailbox link only when the request carries a LinkEmail, a server for that
        /// domain has SSH integration, and the user has no emails yet. Every exception is logged
        /// and swallowed.
        /// </summary>
        private void LinkEmailToUser(AddAdminUserRequest dataUser, long userId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dataUser?.LinkEmail))
                    return;

                var user = _userRepository.GetByIds(new List<long> { userId }).First();
                var email = dataUser.LinkEmail;
                // The server is looked up by the email's domain within the request's customer.
                var server = _emailService.FindServerByDomain(email, dataUser.CustomerId);

                if (server == null || !_emailServerIntegrationService.IsSshIntegrationSetup(server))
                {
                    _logger.LogInformation("Ldap  sync. Email " + email + " not linked to " + user.Contact.ExternalId + " Not found server or has not ssh integration");
                    return;
                }

                // A user that already has linked emails keeps them; nothing is created or changed.
                if (_emailService.GetUserEmails(user, false).Any())
                {
                    _logger.LogWarning("Already linked " + user.Email + " to " + user.Contact.ExternalId);
                    return;
                }

                // The password is generated before asking the server because both the Exists
                // branch and the new-email branch use it.
                var password = GeneratePassword();
                var userEmail = new UserEmail
                {
                    Password = password,
                    Email = email,
                    UserId = user.Id,
                    EmailServer = server
                };

                var status = _emailServerIntegrationService.CheckEmailExists(userEmail);

                if (status == EmailExistsStatus.Invalid)
                {
                    _logger.LogError("Invalid email by server " + email);
                    return;
                }

                // When the mailbox already exists on the server, its password is reset to the
                // generated one so the stored credentials match, and the existing link is then
                // saved.
                if (status == EmailExistsStatus.Exists)
                {
                    _emailServerIntegrationService.ChangePassword(email, password, userEmail);
                    _logger.LogWarning("Link already exists " + email + " to " + user.Contact.ExternalId);
                    _emailService.SaveExists(userEmail, user);
                    return;
                }

                // Reached for any status other than Invalid or Exists.
                _emailService.Save(userEmail, user, true);
                _logger.LogInformation("Success linked email password user: " + user.Contact.ExternalId + "; " + user.Email);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Link email " + dataUser.LinkEmail + " error, " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a 20-character password. Eight random bytes from the cryptographic RNG become 16
        /// lowercase hex characters, followed by the fixed suffix Fa1@, so the result always
        /// contains an uppercase letter, a lowercase letter, a digit and a symbol.
        /// </summary>
        private static string GeneratePassword()
        {
            var bytes = new byte[8];
            RandomNumberGenerator.Fill(bytes);

            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant() + "Fa1@";
        }

        /// <summary>
        /// Keeps one position row per user in step with the directory. The first row from GetByUser
        /// is compared and updated, a row is added when none exists, or the row is deleted when the
        /// directory gives neither a position nor a manager.
        /// </summary>
        private void UpdateUserPosition(AddAdminUserRequest request, long userId)
        {
            // A missing position is stored as an empty string, so a row with only a manager has an
            // empty Position rather than null.
            var position = request.Position ?? string.Empty;
            var current = _userPositionsRepository.GetByUser(userId).FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(position) || !string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
            {
                long? managerId = null;

                if (!string.IsNullOrWhiteSpace(request.ManagerLdapLogin))
                    managerId = _userRepository.GetByContactLogin(request.ManagerLdapLogin)?.Id;

                // With no existing row a new one is added. Otherwise the row is rewritten only
                // when something differs: stored ("Engineer", 5) against incoming ("Engineer", 7)
                // changes only ParentUserId, to 7.
                if (current == null)
                {
                    _userPositionsRepository.Add(new[]
                    {
                        new UserPositionItem { Position = position, UserId = userId, ParentUserId = managerId }
                    });
                }
                else if (current.Position != position || current.ParentUserId != managerId)
                {
                    current.Position = position;
                    current.ParentUserId = managerId;
                    _userPositionsRepository.Update(current);
                }
            }
            else if (current != null)
            {
                // Neither a position nor a manager was given, so the stale row is removed.
                _userPositionsRepository.Delete(new[] { current.Id });
            }
        }

        /// <summary>
        /// Makes this user the manager of subordinates that already exist locally, skipping DNs
        /// present in the manager cache.
        /// </summary>
        private void LoadSubordinates(AddLdapUser data, ChatUserShort user)
        {
            if (!data.SubordinatesDn.FastAny())
                return;

            // Subordinate DNs are checked against the same cache that ExportUser fills with
            // manager logins; a DN found there is not relinked.
            var notLoaded = data.SubordinatesDn.Where(x => !_managerLoadedCache.IsExists(x)).ToList();

            if (!notLoaded.Any())
                return;

            // Subordinates not yet stored locally are absent from this result and get no manager
            // here.
            var subordinates = _userRepository.GetByContactLogins(notLoaded);
            var userIds = subordinates.Select(x => x.Id).ToList();

            if (userIds.FastAny())
            {
                _userPositionsRepository.UpdateManager(subordinates.Select(x => x.Id), user.Id);
                _logger.LogInformation($"Write manager {user.Id} for users: {string.Join(',', userIds)}");
            }
        }

        /// <summary>
        /// Syncs the directory photo to both the contact avatar and the user avatar. A photo whose
        /// byte length differs from the stored file replaces it, and a same-length photo is kept.
        /// No photo deletes any stored avatar. Any exception, including a null ContactId, is logged
        /// without rethrowing.
        /// </summary>
        private void UploadAvatar(AddLdapUser data, ChatUserShort user)
        {
            try
            {
                var avatar = _avatarsRepository.GetByUser(user.Id);
                var entities = new List<PersistAvatarEntity>
                {
                    new PersistAvatarEntity { Id = user.ContactId.Value, Type = AvatarType.Contact },
                    new PersistAvatarEntity { Id = user.Id, Type = AvatarType.User }
                };

                if (data?.Image != null && data.Image.Length != 0)
                {
                    var stream = new MemoryStream(data.Image);

                    // Only the byte count is compared, so a new photo of exactly the stored size
                    // is not uploaded.
                    if (avatar != null && avatar.FileSize != data.Image.Length)
                    {
                        _logger.LogInformation($"Delete avatar for user {user.Id}  AvatarId {avatar.Id}");
                        _avatarUploadService.DeleteAvatar(entities);

                        var avatarId = UploadAvatarFile(entities, stream, data.Image.Length);
                        _logger.LogInformation($"Upload avatar for user {user.Id}  AvatarId {avatarId}");
                    }
                    else if (avatar == null)
                    {
                        var avatarId = UploadAvatarFile(entities, stream, data.Image.Length);
                        _logger.LogInformation($"Upload avatar for user {user.Id}  AvatarId {avatarId}");
                    }
                }
                else if (avatar != null)
                {
                    _avatarUploadService.DeleteAvatar(entities);
                    _logger.LogInformation($"Delete avatar for user {user.Id}  AvatarId {avatar.Id}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Upload Ldap avatar error for User {user.Id}, {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads under the first entity, the contact, using its ExtId as both storage id and file
        /// name. The MIME type is detected from the stream content and falls back to image/jpeg
        /// when detection returns null.
        /// </summary>
        private long UploadAvatarFile(List<PersistAvatarEntity> entities, MemoryStream stream, int length)
        {
            return _avatarUploadService.UploadAvatar(new AvatarUpdateData
            {
                OriginalFileStorageId = entities[0].ExtId,
                Entities = entities,
                FileName = entities[0].ExtId,
                MimeType = FileMimeType.GetContentType(stream)?.ToLowerInvariant() ?? "image/jpeg",
                FileStream = stream,
                ContentLength = length
            });
        }

        /// <summary>
        /// Reconciles the user's directory-managed roles. Only Custom roles with an ExternalId
        /// count as current, so the diff below never removes any other role.
        /// </summary>
        private void UpdateRoles(int customerId, AddLdapUser data, ChatUserShort user)
        {
            var userRoles = _roleRepository.GetByUserIds(new List<long> { user.Id }, customerId);
            var currentRoleIds = userRoles
                .Where(x => x.Type == RoleType.Custom && !string.IsNullOrWhiteSpace(x.ExternalId))
                .Select(x => x.Id)
                .ToList();
            var newRoleIds = new List<long>();

            // Roles are matched by their directory Uid against ExternalId. Unknown Uids are logged
            // and ignored, and null Roles is treated as empty.
            foreach (var item in data.Roles ?? new List<AdminAddRoleToUser>(0))
            {
                var role = _roleRepository.GetByExternalId(item.Uid);

                if (role != null)
                {
                    _logger.LogInformation($"Find role in db by externalId: {item.Uid} UserId:{user.Id}");
                    newRoleIds.Add(role.Id);
                }
                else
                {
                    _logger.LogInformation($"Not found role in db by externalId: {item.Uid} UserId:{user.Id}");
                }
            }

            var skipedKey = $"{customerId}_{data.User.ExternalId}";
            // Pending memberships for this customer and ExternalId are merged once, then cleared
            // by storing null.
            var skipedRoles = _skipedRoleMembers[skipedKey];

            if (skipedRoles.FastAny())
            {
                newRoleIds.AddRange(skipedRoles.Select(x => x.Id));
                _skipedRoleMembers.SetValue(skipedKey, null);
            }

            // Except is a set difference that also drops duplicates. For example, current {1, 2}
            // and new {2, 3, 3} delete role 1 and add role 3 once.
            var toDelete = currentRoleIds.Except(newRoleIds);
            var toAdd = newRoleIds.Except(currentRoleIds);

            foreach (var roleId in toDelete)
            {
                _logger.LogInformation($"Delete role {roleId} from user {user.Id}");
                _roleRepository.DeleteUserRole(user.Id, roleId);
            }

            foreach (var roleId in toAdd)
            {
                _logger.LogInformation($"Add role {roleId} from user {user.Id}");
                _roleRepository.AddUserRole(user.Id, roleId);
            }

            // Finally, CustomerAdmin roles belonging to a customer other than the user's own are
            // removed, whatever the directory data says.
            foreach (var role in userRoles.Where(x => x.Type == RoleType.CustomerAdmin && x.CustomerId != user.Customer.Id))
            {
                _roleRepository.DeleteUserRole(user.Id, role.Id);
            }
        }
    }
}
