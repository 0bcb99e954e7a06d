/*
 * Syncs one customer's roles and users from LDAP. First, LDAP groups are added or renamed as
 * roles, matched by external id. Then user uids are read from LDAP, and one import message per uid
 * is published on the bus. The run's start time is saved as the customer's last sync date, and
 * import messages for group members may be published. Finally, invited document users of the
 * customer whose external id is no longer in LDAP are marked Deleted. A failure while reading
 * roles is logged and the user steps still run. Any other failure is logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Dal.Import.Entities;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
    public class GetUserByLdapMessageHandler : IMessageHandler<GetUserByLdapMessage>
    {
        private readonly ILdapProviderAuthService _ldapProviderAuthService;
        private readonly ILogger _logger;
        private readonly IBusManager _bus;
        private readonly IRoleRepository _roleRepository;
        private readonly IRoleService _roleService;
        private readonly ILdapSyncScheduleRepository _ldapSyncScheduleRepository;
        private readonly IUserService _userService;

        public GetUserByLdapMessageHandler(ILoggerFactory loggerFactory, ISingleRmqBus bus, IRoleRepository roleRepository,
                                           IRoleService roleService, ILdapProviderAuthService ldapProviderAuthService, 
                                           ILdapSyncScheduleRepository ldapSyncScheduleRepository, IUserService userService)
        {
            _logger = loggerFactory.CreateLogger<GetUserByLdapMessageHandler>();
            _bus = bus;
            _roleRepository = roleRepository;
            _roleService = roleService;
            _ldapProviderAuthService = ldapProviderAuthService;
            _ldapSyncScheduleRepository = ldapSyncScheduleRepository;
            _userService = userService;
        }

        public void Handle(GetUserByLdapMessage message)
        {
            List<string> totalUsers;
            _logger.LogInformation($"Start export ldap roles customerId:{message.Customer.Id}");
            // Checks for at least one invited document user, using a page of size 1, before
            // anything is imported. In a full sync with no ChangeDate, users are marked Deleted
            // only if this check found one.
            var hasUsers = _userService.Get(new UserListConditions
            {
                Type = UserType.DocumentUser,
                Offset = 0,
                Count = 1,
                CustomerIds = new List<int>() { message.Customer.Id },
                Statuses = new List<UserStatus> { UserStatus.Invited }
            }).FastAny();
            try
            {
                // groups stays null if GetAllRoles throws, and a null groups means no group-member
                // messages are published later. Roles already saved before the failure keep their
                // changes.
                List<AdminAddRoleToUser> groups = null;
                try
                {
                    groups = _ldapProviderAuthService.GetAllRoles(message.Settings, false, message.Customer.Id, message.ChangeDate);

                    for (var i = 0; i < groups.Count; i++)
                    {
                        var item = groups[i];
                        var role = _roleRepository.GetByExternalId(item.Uid);
                        // An unknown external id creates a role of type Role for the customer. A
                        // known one is updated only when its name differs, and is otherwise left
                        // as it is.
                        if (role == null)
                        {
                            role = new Role()
                            {
                                CustomerId = message.Customer.Id,
                                ExternalId = item.Uid,
                                Name = item.Name,
                                Type = RoleType.Role
                            };
                            _roleService.Add(role);
                            _logger.LogInformation($"Add Role uid:{item.Uid};{item.Name}");
                        } else if (role.Name != item.Name)
                        {
                            role.Name = item.Name;
                            _roleService.Update(role);
                            _logger.LogInformation($"Update Role uid:{item.Uid};{item.Name}");
                        }
                        _logger.LogInformation($"Role export uid:{item.Uid};{item.Name}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Get groups by Ldap error for Server:{message.Settings.Server}. {ex.Message}");
                }

                // The time is taken before the uids are read, and it is what gets stored as
                // LastDate.
                var scriptStart = DateTime.UtcNow;
                totalUsers = new List<string>();
                _logger.LogInformation($"Start export ldap customerId:{message.Customer.Id}");
                // The callback runs once per batch, with 50 and the ChangeDate passed to the
                // service. Each uid gets its own ImportSigleUserMessage, and all uids are
                // collected in totalUsers for the deletion step.
                _ldapProviderAuthService.GetAllUIds(message.Settings, users =>
                {
                    _logger.LogInformation($"Send message to save exported ldap customerId:{message.Customer.Id}; count: {users.Count}");
                    if (users.FastAny())
                    {
                        foreach (var uid in users)
                        {
                            _bus.Publish(new ImportSigleUserMessage()
                            {
                                UIds = new List<string> { uid},
                                Settings = message.Settings,
                                CustomerId =  message.Customer.Id
                            });
                        }
                        totalUsers.AddRange(users);
                    }
                }, 50, message.ChangeDate);
                _logger.LogInformation($"Ldap sync CustommerId: {message.Customer.Id} DN: {message.Settings.DN} Filter: {message.Settings.UserFilter} Get users from AD: {totalUsers.Count}");
                if (message?.Customer?.Id != null)
                {
                    _ldapSyncScheduleRepository.SetLastDate(new LdapSyncSchedule()
                    {
                        CustomerId = message.Customer.Id,
                        LastDate = scriptStart
                    });
                }
                // Group-member messages are published only when groups were loaded and either a
                // ChangeDate is set or the login mapping is "uid", compared without case.
                if ((message.ChangeDate.HasValue && (groups != null))
                    || (message.Settings.Mapping.Login.ToLower() == "uid" && (groups != null)))
                {
                    foreach (var role in groups)
                    {
                        _bus.Publish(new ImportGroupMembersMessage
                        {
                            Role = role,
                            Settings = message.Settings

                        });
                    }
                }

                // The two conditions reduce to: a ChangeDate is set, or users existed before this
                // run.
                if ((message.ChangeDate.HasValue) 
                    || (!message.ChangeDate.HasValue &&  hasUsers))
                {
                    BanNotSyncedUsers(message, totalUsers);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Get user by Ldap error for Server:{message.Settings.Server}. {ex.Message}");
            }
        }

        private void BanNotSyncedUsers(GetUserByLdapMessage message, List<string> totalUsers)
        {
            // When a ChangeDate is set, totalUsers holds only the uids read with that date. The
            // full uid list is read again without a date so the comparison below runs against
            // every LDAP user.
            if (message.ChangeDate.HasValue)
            {
                totalUsers = new List<string>();
                _ldapProviderAuthService.GetAllUIds(message.Settings, users =>
                {
                    _logger.LogInformation($"Get ldap users for find old.  CustomerId :{message.Customer.Id}; count: {users.Count}");
                    if (users.FastAny())
                    {
                        totalUsers.AddRange(users);
                    }
                }, 50, null);
            }

            // Invited users are read 1000 at a time. Each page is reloaded by id, and reading
            // stops at the first page shorter than 1000. Example: 2500 users give pages of 1000,
            // 1000 and 500. Exactly 2000 users need a third query that comes back empty.
            var i = 0;
            var count = 1000;

            var dbUsersTotal = new List<User>();
            var dbUsers = new List<User>();

            do
            {
                dbUsers = _userService.Get(new UserListConditions
                {
                    Type = UserType.DocumentUser,
                    Offset = i,
                    Count = count,
                    CustomerIds = new List<int>() { message.Customer.Id },
                    Statuses = new List<UserStatus> { UserStatus.Invited }
                }).ToList();
                dbUsers = _userService.GetByIds(dbUsers.Select(x=>x.Id).ToList(),false).ToList();
                dbUsersTotal.AddRange(dbUsers);
                i += count;
            }
            while (dbUsers.Count == count);

            _logger.LogInformation($"BanNotSyncedUsers process. CustoerId: {message.Customer.Id} Total users from AD: {totalUsers.Count}  Total users from DB: {dbUsersTotal.Count}");
            // Except compares external ids with the default ordinal, case-sensitive string
            // comparison. The join then maps each missing id back to every database user carrying
            // it. Example: database ids {a, b, c} and LDAP {a} mark the users with b and c as
            // Deleted.
            foreach (var userToDisable in dbUsersTotal.Select(x => x.Contact.ExternalId).Except(totalUsers).Distinct().ToList()
                .Join(dbUsersTotal,
                x => x,
                y => y.Contact.ExternalId,
                (x, y) => y))
            {
                _userService.ChangeStatus(userToDisable.Id, UserStatus.Deleted);
            }
        }
    }
}
