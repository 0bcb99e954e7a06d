/*
 * Reconciles one stored role's user list with the members of an LDAP group. Handle reads the group
 * by DN, finds the role by its external id, and turns each member login into a user id. Logins
 * with no matching user are stored in a shared cache keyed by customer and login. The role's
 * current user ids are then compared with the resolved ids: missing users are added and extra
 * users are removed. If either lookup returns null, the handler logs an error and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
   public sealed class ImportGroupMembersMessageHandler : IMessageHandler<ImportGroupMembersMessage>
   {
      private readonly ILdapProviderAuthService _ldapProviderAuthService;

      private readonly IRoleService _roleService;

      private readonly ILogger _logger;

      private readonly IRoleRepository _roleRepository;

      private readonly IUserRepository _userRepository;

      /// <summary>
      /// Maps "customerId_login" to the roles whose group listed that login when no user could be
      /// found for it; every miss writes the entry back with an expiry value of 600.
      /// </summary>
      private readonly ICache<string, List<Role>> _skipedRoleMembers;

      public ImportGroupMembersMessageHandler (
         ILdapProviderAuthService ldapProviderAuthService,
         IRoleService roleService, ILoggerFactory loggerFactory,
         IRoleRepository roleRepository,
         IUserRepository userRepository,
         ICache<string, List<Role>> skipedRoleMembers)
      {
         _ldapProviderAuthService = ldapProviderAuthService;
         _roleService = roleService;
         _logger = loggerFactory.CreateLogger<ImportGroupMembersMessageHandler> ();
         _roleRepository = roleRepository;
         _userRepository = userRepository;
         _skipedRoleMembers = skipedRoleMembers;
      }

      public void Handle (ImportGroupMembersMessage message)
      {
         var ldapData = _ldapProviderAuthService.GetRoleMembers (message.Settings, message.Role.Dn);

         if (ldapData == null)
         {
            _logger.LogError ("Not found group by DN: " + message.Role.Dn);
            return;
         }

         var roleDb = _roleRepository.GetByExternalId (message.Role.Uid);

         if (roleDb == null)
         {
            _logger.LogError ("Not found role by externalId " + message.Role.Uid);
            return;
         }

         // Pre-sized to the group's member count, but only resolved users are added, so it can end
         // up shorter.
         var newRoleUserChatId = new List<long> (ldapData.Members.Count);

         foreach (string login in ldapData.Members)
         {
            // The contact login is tried first and the plain login lookup is used only as a
            // fallback; a login that matches neither is treated as unresolved.
            var user = _userRepository.GetByContactLogin (login);
            if (user == null)
            {
               user = _userRepository.Get (login);
            }

            if (user != null)
            {
               newRoleUserChatId.Add (user.Id);
            }
            else
            {
               // For example, customer 7 and login "jdoe" give the key "7_jdoe".
               var cacheKey = $"{roleDb.CustomerId}_{login}";
               var list = _skipedRoleMembers[cacheKey];
               if (list != null)
               {
                  // The role is appended without a duplicate check, so the same role can appear
                  // twice if this group is processed again before the entry expires; writing the
                  // list back also renews its expiry.
                  list.Add (roleDb);
                  _skipedRoleMembers.SetValue (cacheKey, list, 600);
               }
               else
               {
                  _skipedRoleMembers.SetValue (cacheKey, new List<Role> { roleDb }, 600);
               }
               _logger.LogWarning ("Not found user by contact login: " + login + ". Add to cache.");
            }
         }

         var oldRoleUsers = _roleRepository.GetUserIds (roleDb.Id);

         _logger.LogInformation (
             $"Role {roleDb.Id} DN: {message.Role.Dn}  Old members count: {oldRoleUsers.Count} New members count: {newRoleUserChatId.Count}");

         // Except is a lazy set difference that also drops duplicates. With new {1,2,3} and old
         // {2,4}, users 1 and 3 are added and user 4 is deleted.
         var except = newRoleUserChatId.Except (oldRoleUsers);

         var exceptTwo = oldRoleUsers.Except (newRoleUserChatId);

         foreach (var item in except)
         {
            _roleRepository.AddUserRole (item, roleDb.Id);
            _logger.LogInformation ($"Add role {roleDb.Id} DN: {message.Role.Dn} to user {item} ");
         }

         // A group member whose login could not be resolved is absent from the new list, so if
         // they already held the role, they lose it here.
         foreach (var user in exceptTwo)
         {
            _roleRepository.DeleteUserRole (user, roleDb.Id);
            _logger.LogInformation ($"Delete role {roleDb.Id} DN: {message.Role.Dn} to user {user} ");
         }
      }
   }
}
