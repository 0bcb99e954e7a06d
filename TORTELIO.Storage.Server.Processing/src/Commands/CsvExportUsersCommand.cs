/*
 * Imports roles and users for one customer from two semicolon-separated CSV files and publishes
 * the users on the bus. Execute first reads the roles file (setting "roles", default roles.csv)
 * and creates any role or parent role missing from the customer's current roles. It then reads the
 * users file (setting "usercsv", default users2.csv), links each user to a role by name, creating
 * that role if needed, and publishes all users in one UserExportDataMessage. The role list is
 * fetched once and grows as roles are saved, so a name created early is reused later in the same
 * run. Each CSV file is renamed after it is read, so the next run skips it unless a new file is
 * put in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Processing.Handlers;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Users;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Services.ExportUsers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    public sealed class CsvExportUsersCommand: ICommand, IDisposable
    {
        private readonly ISettings _settings;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly ILogger _logger;

        private readonly string _userCsv;
        private readonly string _roleCsv;
        private int _customerId;

        public CsvExportUsersCommand(ISettings settings, ILoggerFactory loggerFactory, IDocumentDirectoryRepository documentDirectoryRepository,
            IRoleRepository roleRepository, ISingleRmqBus singleRmqBus, IDirectoryService directoryService)
        {
            _settings = settings;
            _documentDirectoryRepository = documentDirectoryRepository;
            _roleRepository = roleRepository;
            _singleRmqBus = singleRmqBus;
            _directoryService = directoryService;
            _logger = loggerFactory.CreateLogger<CsvExportUsersCommand>();
            // The customer id comes from the "customer" setting, with 1 as default; every lookup
            // and every created role uses it.
            _customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
            _userCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "usercsv", "users2.csv");
            _roleCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "roles", "roles.csv");
        }
        public void Dispose()
        {

        }

        public void Execute()
        {
           
            var roles = new List<RoleExport>();
            var users = new List<UserExportData>();
            LoadData(_roleCsv, roles, MapRole);
            // Only roles of the configured customer are in this list, so a role with the same name
            // under another customer is not matched.
            var r = _roleRepository.GetByCustomer(new List<int>() { _customerId }, null); 
            foreach (var  roleExport in roles)
            {
                // The parent is resolved first so that its id can be set on the child. For the
                // line "Editors;Staff", Staff is found or created with no parent, then Editors is
                // created with ParentId = Staff.Id. An empty parent gives null, and the child gets
                // no parent.
                var parent = GetOrAddRole(roleExport.Parent, r, null);
                // If the child already exists it is returned as is, and its stored parent stays
                // unchanged even when the file names a different one.
                GetOrAddRole(roleExport.Name, r, parent);
            }

            LoadData(_userCsv, users, MapUsers);
            
            foreach (var user in users)
            {
                // Users with no value in the role column keep Role unset but are still published.
                if (string.IsNullOrEmpty(user.RoleName))
                {
                    continue;
                }

                // A role named only in the users file is created without a parent.
                user.Role = GetOrAddRole(user.RoleName, r, null);

            }
            // All users go into a single message, and the list is empty when the users file is
            // missing.
            _singleRmqBus.Publish(  new UserExportDataMessage()
            {
                Items = users
            });
            
             
        }


        /// <summary>
        /// Looks a role up by name and saves a new User-type role for the customer when none is
        /// found. For an empty name it returns null without touching the repository.
        /// </summary>
        private Role GetOrAddRole(string roleExportParent, List<Role> r, Role parent)
        {
            Role parentRole = null;
            if (!string.IsNullOrEmpty(roleExportParent))
            {
                parentRole = GetRoleByName(r, roleExportParent);
                // Если такая роль не найдена, то добавить
                if (parentRole == null)
                {
                    parentRole = _roleRepository.Save(new Role
                    {
                        CustomerId = _customerId,
                        Name = roleExportParent,
                        Type = TORTELIO.Storage.Server.Contracts.Models.RoleType.User,
                        ParentId = parent?.Id
                    });
                    // The saved role is added to the cached list, so a second mention in either
                    // file finds it instead of saving a duplicate.
                    r.Add(parentRole);
                }
            }

            return parentRole;
        }

        private static Role GetRoleByName(List<Role> r, string name)
        {
            // The comparison is exact and case-sensitive, so "staff" and "Staff" are different
            // roles; if names repeat, the first match wins.
            return r.FirstOrDefault(x => x.Name == name);
        }


        private void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func) where TValue : class, new()
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            var data = File.ReadAllLines(fileName);

            var fileInfo = new FileInfo(fileName);

            var newName = fileInfo.Directory.FullName + Path.DirectorySeparatorChar + "_" + fileInfo.Name;
            // The file is renamed with a leading underscore in the same directory, overwriting any
            // older copy.
            fileInfo.MoveTo(newName, true);
            var dict = new Dictionary<int, string>();

            for (var i = 0; i < data.Length; i++)
            {
                var line = data[i];

                // Only semicolons separate values here. A comma stays inside its value, and quotes
                // are not handled, so a value cannot hold a semicolon.
                var split = line.Split(';');
                if (i == 0)
                {
                    FillHeaders(split, dict);
                    continue;
                }

                var obj = new TValue();
                for (var j = 0; j < split.Length; j++)
                {
                    var s = split[j];
                    // Empty values, NULL in any case and columns with no header are skipped. Every
                    // data line still yields an object, even a blank one.
                    if (string.IsNullOrEmpty(s) || s.ToUpperInvariant() == "NULL" || !dict.ContainsKey(j))
                    {
                        continue;
                    }



                    var field = dict[j];
                    func.Invoke(field, obj, s);
                }

                users.Add(obj);
            }
        }

        private static void FillHeaders(string[] items, Dictionary<int, string> dict)
        {
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i].ToLowerInvariant();
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                dict[i] = item;


            }
        }

        private static void MapUsers(string field, UserExportData obj, string item)
        {
            // Header names are matched after lowercasing. Both externalid and esia_id fill
            // ExternalId, and unknown columns are ignored.
            switch (field.ToLowerInvariant())
            {
                case "login":
                case "username":
                    obj.Login = item;
                    break;
                case "externalid":
                case "esia_id":
                    obj.ExternalId = item;
                    break;
                case "firstname":
                    obj.Firstname = item;
                    break;
                case "lastname":
                    obj.Lastname = item;
                    break;
                case "email":
                    obj.Email = item;
                    break;
                case "password":
                    obj.Password = item;
                    break;
                case "phone":
                    obj.Phone = item;
                    break;
                case "role":
                    obj.RoleName = item;
                    break;
            }
        }


        private static void MapRole(string field, RoleExport obj, string item)
        {
            switch (field.ToLowerInvariant())
            {
                case "name":
                    obj.Name = item;
                    break;
                case "parent":
                    obj.Parent = item;
                    break;

            }
        }


    }
}
