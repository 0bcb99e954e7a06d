/*
 * Imports a batch of LDAP users for one customer: Handle passes each uid, with the message's
 * settings and customer id, to the LDAP export service. It catches and logs the failure of each
 * uid separately, so one bad entry does not stop the rest. The private helpers each sync one part
 * of a user record against LDAP data: the position and manager, a linked mailbox, the manager link
 * of subordinates, the avatar, and role membership. Each helper reads the stored state first and
 * then inserts, updates or deletes according to the comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
   public class ImportSigleUserMessageHandler : IMessageHandler<ImportSigleUserMessage>
   {
      readonly IAvatarUploadService _avatarUploadService;

      readonly ILdapProviderAuthService _ldapProviderAuthService;

      readonly IRegistrationService _registrationService;

      readonly IRoleRepository _roleRepository;

      readonly IAvatarsRepository _avatarsRepository;

      readonly IUserRepository _userRepository;

      readonly ILogger _logger;

      readonly IUserPositionsRepository _userPositionsRepository;

      /// <summary>
      /// Keyed by subordinate values from LDAP; LoadSubordinates skips any value already present
      /// and only reads this cache, never writes it.
      /// </summary>
      readonly ICache<string, UserManagerContainer> _managerLoadedCache;

      readonly IExportUserOtherSystemService _exportUserOtherSystemService;

      readonly IEmailService _emailService;

      readonly IEmailServerIntegrationService _emailServerIntegrationService;

      readonly ILdapExportService _ldapExportService;

      public ImportSigleUserMessageHandler (
         ILdapProviderAuthService ldapProviderAuthService,
         ILoggerFactory loggerFactory,
         IRoleRepository roleRepository,
         IRegistrationService registrationService,
         IAvatarUploadService avatarUploadService,
         IAvatarsRepository avatarsRepository,
         IUserRepository userRepository,
         ICache<string, UserManagerContainer> managerLoadCache,
         IUserPositionsRepository userPositionsRepository,
         IEmailService emailService,
         IEmailServerIntegrationService emailServerIntegrationService,
         IExportUserOtherSystemService exportUserOtherSystemService, ILdapExportService ldapExportService)
      {

         _ldapProviderAuthService = ldapProviderAuthService;
         _logger = loggerFactory.CreateLogger<ImportSigleUserMessageHandler> ();
         _roleRepository = roleRepository;
         _registrationService = registrationService;
         _avatarUploadService = avatarUploadService;
         _avatarsRepository = avatarsRepository;
         _userRepository = userRepository;
         _managerLoadedCache = managerLoadCache;
         _userPositionsRepository = userPositionsRepository;
         _exportUserOtherSystemService = exportUserOtherSystemService;
         _emailService = emailService;
         _emailServerIntegrationService = emailServerIntegrationService;
         _ldapExportService = ldapExportService;
      }

      public void Handle (ImportSigleUserMessage message)
      {
         foreach (var uid in message.UIds)
         {
            // The exception is logged with customer id and uid and not rethrown, so the message is
            // handled as a success even if every uid fails.
            try
            {
               _ldapExportService.ExportUser (uid, message.Settings, message.CustomerId);
            }
            catch (Exception e)
            {
               _logger.LogError (e, $"CustomerId:{message.CustomerId};Save {uid} user error:{e.Message}");
            }
         }
      }

      /// <summary>
      /// If a position or a manager login is given, the stored position row is updated only when
      /// the position or parent changed, or inserted if none exists. If both are blank, an existing
      /// row is deleted. For example, Position null with ManagerLdapLogin "boss" stores an empty
      /// position whose parent is boss's user id.
      /// </summary>
      void UpdateUserPosition (AddAdminUserRequest request, long userId)
      {
         // Null is turned into an empty string so that the comparison with the stored Position is
         // a plain string check.
         var posName = request.Position ?? string.Empty;

         // Only the first stored position of the user is considered.
         var posInDb = _userPositionsRepository.GetByUser (userId).FirstOrDefault ();

         if (!string.IsNullOrWhiteSpace (posName) || !string.IsNullOrWhiteSpace (request.ManagerLdapLogin))
         {

            long? parentId = null;

            if (!string.IsNullOrWhiteSpace (request.ManagerLdapLogin))
            {
               // An unknown manager login yields null, and null is then saved as the parent, which
               // clears any parent stored earlier.
               parentId = _userRepository.GetByContactLogin (request.ManagerLdapLogin)?.Id;
            }

            if (posInDb != null && (posInDb.Position != posName || posInDb.ParentUserId != parentId))
            {
               posInDb.Position = posName;
               posInDb.ParentUserId = parentId;
               _userPositionsRepository.Update (posInDb);
            }

            if (posInDb == null)
            {
               _userPositionsRepository.Add (new[]
               {
                  new UserPositionItem { Position = posName, UserId = userId, ParentUserId = parentId }
               });

            }
         }
         else if (posInDb != null && string.IsNullOrWhiteSpace (posName) &&
                  string.IsNullOrWhiteSpace (request.ManagerLdapLogin))
         {
            // Reached only when both position and manager login are blank; the stored row is
            // removed by its id.
            _userPositionsRepository.Delete (new[] { posInDb.Id });
         }
      }

      /// <summary>
      /// Links the LDAP-supplied mailbox to the user only when its domain's mail server has SSH
      /// integration and the user has no linked email yet. Every failure, including a missing user,
      /// is logged inside the method and never rethrown.
      /// </summary>
      void LinkEmailToUser (AddAdminUserRequest dataUser, long userId)
      {
         try
         {
            if (string.IsNullOrWhiteSpace (dataUser.LinkEmail)) return;

            // First throws if the user id is not found; the catch below logs it.
            var userDb = _userRepository.GetByIds (new List<long> { userId }).First ();

            var email = dataUser.LinkEmail;

            var server = _emailService.FindServerByDomain (email, dataUser.CustomerId);

            if (server == null || !_emailServerIntegrationService.IsSshIntegrationSetup (server))
            {
               _logger.LogInformation (
                  $"Ldap  sync. Email " +
                  $"{email} not linked to {userDb.Contact.ExternalId} Not found server or has not ssh integration");
               return;
            }

            // Any email already linked to the user stops the method, even one with a different
            // address than LinkEmail.
            if (_emailService.GetUserEmails (userDb, false).Any ())
            {
               _logger.LogWarning ($"Already linked {userDb.Email} to {userDb.Contact.ExternalId}");
               return;
               // это не сбои, т.к. RabbitMq может перезапустить процесс импорта, а следствии чего повтоно попытаться выполнить отправку
            }

            var emailModel = new UserEmail ();

            // The password is the whole MD5 string of a new guid plus a fixed
            // 4-character suffix.
            var password = CommonStringExtensions.ComputeMd5String
                              (Guid.NewGuid ().ToString ()) + "Fa1@";

            emailModel.Password = password;

            emailModel.Email = email;
            emailModel.UserId = userDb.Id;
            emailModel.EmailServer = server;

            //проверим, может mail создан и связен?
            var chekEmailResult = _emailServerIntegrationService.CheckEmailExists (emailModel);

            // The server rejected the address, so nothing is saved.
            if (chekEmailResult == EmailExistsStatus.Invalid)
            {
               _logger.LogError ($"Invalid email by server {email}");
               return;
            }

            // The mailbox already exists on the server: its password is reset to the newly
            // generated one before the record is saved with SaveExists, so the stored password
            // matches the server.
            if (chekEmailResult == EmailExistsStatus.Exists)
            {
               _emailServerIntegrationService.ChangePassword (email, password, emailModel);
               _logger.LogWarning ($"Link already exists {email} to {userDb.Contact.ExternalId}");
               _emailService.SaveExists (emailModel, userDb);
               return;
            }

            // Only a mailbox that does not exist on the server yet reaches this full save.
            _emailService.Save (emailModel, userDb, true);

            _logger.LogInformation ($"Success linked email password user: {userDb.Contact.ExternalId}; {userDb.Email}");
         }
         catch (Exception e)
         {
            _logger.LogError (e, $"Link email {dataUser.LinkEmail} error, {e.Message}");
         }
      }

      /// <summary>
      /// Sets the given user as manager of the subordinates listed in LDAP. Values already in the
      /// manager cache are skipped, the remaining values are looked up as contact logins, and every
      /// user found gets the manager id. Values that match no user are ignored.
      /// </summary>
      void LoadSubordinates (ImportSigleUserMessage message, AddLdapUser data, ChatUserShort user)
      {
         if (data.SubordinatesDn.FastAny ())
         {
            var newSubordinates = data.SubordinatesDn.Where (x => !_managerLoadedCache.IsExists (x)).ToList ();

            if (newSubordinates.Any ())
            {
               var loadCommonManager = _userRepository.GetByContactLogins (newSubordinates);

               var subordinateIds = loadCommonManager.Select (x => x.Id).ToList ();

               if (subordinateIds.FastAny ())
               {
                  // The ids passed here are the same ones collected in subordinateIds.
                  _userPositionsRepository.UpdateManager (loadCommonManager.Select (x => x.Id), user.Id);
                  _logger.LogInformation ($"Write manager {user.Id} for users: {string.Join (',', subordinateIds.Select (x => x.ToString ()))}");
               }
            }

         }
      }

      /// <summary>
      /// Avatar rules: if an image is present and the stored avatar's file size differs, the old
      /// avatar is deleted and the image is uploaded; if no avatar is stored, the image is
      /// uploaded; if the sizes match, nothing changes. With no image, a stored avatar is deleted.
      /// Only byte length is compared, so with a stored size of 2048 and a new image of 2048 bytes
      /// the old avatar is kept even if the picture changed.
      /// </summary>
      void UploadAvatar (AddLdapUser data, ChatUserShort user)
      {

         try
         {
            var avatarDb = _avatarsRepository.GetByUser (user.Id);

            // The same image is attached to both the user's contact and the user; if ContactId has
            // no value, reading Value throws and the catch below logs it.
            var avatarEntities = new List<PersistAvatarEntity>
            {
               new PersistAvatarEntity { Id = user.ContactId!.Value, Type = AvatarType.Contact },
               new PersistAvatarEntity { Id = user.Id, Type = AvatarType.User }
            };

            // A null data or an empty byte array counts as no image.
            if (data?.Image != null && data.Image.Length != 0)
            {
               // The stream is used both to detect the content type and as the upload body.
               var memoryStream = new MemoryStream (data.Image);

               if (avatarDb != null && avatarDb.FileSize != data.Image.Length)
               {
                  _logger.LogInformation ($"Delete avatar for user {user.Id}  AvatarId {avatarDb.Id}");
                  _avatarUploadService.DeleteAvatar (avatarEntities);

                  var avatarId = _avatarUploadService.UploadAvatar (new AvatarUpdateData
                  {
                     OriginalFileStorageId = avatarEntities[0].ExtId,
                     Entities = avatarEntities,
                     FileName = avatarEntities[0].ExtId,
                     MimeType = memoryStream.GetContentType ().ToLowerInvariant () ?? "image/jpeg",
                     FileStream = memoryStream,
                     ContentLength = data.Image.Length
                  });

                  _logger.LogInformation ($"Upload avatar for user {user.Id}  AvatarId {avatarId}");

               }
               else if (avatarDb == null)
               {
                  var avatarId = _avatarUploadService.UploadAvatar (new AvatarUpdateData
                  {
                     OriginalFileStorageId = avatarEntities[0].ExtId,
                     Entities = avatarEntities,
                     FileName = avatarEntities[0].ExtId,
                     MimeType = memoryStream.GetContentType ().ToLowerInvariant () ?? "image/jpeg",
                     FileStream = memoryStream,
                     ContentLength = data.Image.Length
                  });

                  _logger.LogInformation ($"Upload avatar for user {user.Id}  AvatarId {avatarId}");
               }

            }
            else if (avatarDb != null)
            {
               _avatarUploadService.DeleteAvatar (avatarEntities);
               _logger.LogInformation ($"Delete avatar for user {user.Id}  AvatarId {avatarDb.Id}");
            }

         }
         catch (Exception e)
         {
            _logger.LogError (e, $"Upload Ldap avatar error for User {user.Id}, {e.Message}");
         }
      }


      /// <summary>
      /// Syncs the user's roles with the roles listed for them in LDAP. Only System roles that have
      /// an external id count as LDAP-managed, so other roles are never touched by the diff. For
      /// example, managed {10,11} and LDAP roles resolving to {11,12} delete role 10 and add role
      /// 12. LDAP roles with no stored match are only logged.
      /// </summary>
      private void UpdateRoles (ImportSigleUserMessage message, AddLdapUser data, ChatUserShort user)
      {
         var rolesDb = _roleRepository.GetByUserIds (new List<long> { user.Id }, message.CustomerId);

         var previewsRolesIds = rolesDb.Where (x => x.Type == RoleType.System &&
                                                    !string.IsNullOrWhiteSpace (x.ExternalId))
                                 .Select (x => x.Id).ToList ();


         var results = new List<long> ();

         // A null role list counts as empty, which removes every LDAP-managed System role from the
         // user.
         foreach (var item in data.Roles ?? new List<AdminAddRoleToUser> (0))
         {
            var role = _roleRepository.GetByExternalId (item.Uid);

            if (role != null)
            {
               _logger.LogInformation ($"Find role in db by externalId: {item.Uid} UserId:{user.Id}");
               results.Add (role.Id);
            }
            else
            {
               _logger.LogInformation ($"Not found role in db by externalId: {item.Uid} UserId:{user.Id}");
            }
         }


         var deletedRoles = previewsRolesIds.Except (results);
         var insertRolesIds = results.Except (previewsRolesIds);

         foreach (var rId in deletedRoles)
         {
            _logger.LogInformation ($"Delete role {rId} from user {user.Id}");
            _roleRepository.DeleteUserRole (user.Id, rId);
         }

         foreach (var rId in insertRolesIds)
         {
            _logger.LogInformation ($"Add role {rId} from user {user.Id}");
            _roleRepository.AddUserRole (user.Id, rId);
         }

         // Group roles that belong to another customer are always removed; Group roles of the
         // user's own customer are left as they are.
         foreach (var role in rolesDb.Where (x =>
                                              x.Type == RoleType.Group && x.CustomerId != user.Customer.Id))
         {
            _roleRepository.DeleteUserRole (user.Id, role.Id);
         }
      }
   }
}
