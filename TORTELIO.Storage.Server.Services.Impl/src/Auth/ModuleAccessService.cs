/*
 * Grants, revokes and queries access to application modules for users and roles. Each module is
 * stored as an Application row found by key, and the service stores access rights against that
 * row's Id. The first read through ModuleApplication or ApplicationModuleMaping calls Init, which
 * loads the module-to-application map and its reverse once under a lock. After that, every method
 * resolves its module through TryGetApplication. Modules with no matching Application are skipped
 * with a warning rather than failing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using Microsoft.Extensions.Logging;
using System;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public sealed class ModuleAccessService : IModuleAccessService
    {

        readonly IApplicationRepository _applicationRepository;

        readonly IUserAccessRightsRepository _userAccessRightsRepository;

        readonly IRoleAccessRightsRepository _roleAccessRightsRepository;

        readonly IRoleService _roleService;

        readonly IUserRepository _userRepository;

        readonly ILogger _logger;

        /// <summary>
        /// Built once by Init and never rebuilt. Modules without an Application row are absent from
        /// it.
        /// </summary>
        Dictionary<Modules, Application> _moduleApplication;

        /// <summary>
        /// Reverse of _moduleApplication, keyed by Application.Id. It holds the same entries, so
        /// any Id taken from _moduleApplication resolves here.
        /// </summary>
        Dictionary<int, Modules> _applicationModuleMaping;

        Dictionary<Modules, Application> ModuleApplication
        {
            get
            {
                Init();
                return _moduleApplication;
            }
        }

        Dictionary<int, Modules> ApplicationModuleMaping
        {
            get
            {
                Init();
                return _applicationModuleMaping;
            }
        }

        readonly object _sync = new object();

        public ModuleAccessService(IApplicationRepository applicationRepository,
            IUserAccessRightsRepository userAccessRightsRepository,
            IRoleAccessRightsRepository roleAccessRightsRepository,
            IRoleService roleService,
            IUserRepository userRepository,
            ILoggerFactory loggerFactory)
        {
            _applicationRepository = applicationRepository;
            _userAccessRightsRepository = userAccessRightsRepository;
            _roleAccessRightsRepository = roleAccessRightsRepository;
            _roleService = roleService;
            _userRepository = userRepository;
            _logger = loggerFactory.CreateLogger<ModuleAccessService>();
        }

        /// <summary>
        /// Double-checked lazy load: the outer null check avoids the lock after the first build,
        /// and the inner check stops a second thread from rebuilding. If no keys are found, the map
        /// stays empty but non-null, so the repository is not queried again.
        /// </summary>
        void Init()
        {
            if (_moduleApplication == null)
            {
                lock (_sync)
                {
                    if (_moduleApplication == null)
                    {
                        var moduleApplication = new Dictionary<Modules, Application>();
                        var applicationCalendar = _applicationRepository.Find(ModuleKeys.Calendar);
                        if (applicationCalendar != null)
                        {
                            moduleApplication.Add(Modules.Calendar, applicationCalendar);
                        }
                        var applicationMail = _applicationRepository.Find(ModuleKeys.Mail);
                        if (applicationMail != null)
                        {
                            moduleApplication.Add(Modules.Mail, applicationMail);
                        }
                        var applicationPayments = _applicationRepository.Find(ModuleKeys.Payments);
                        if (applicationPayments != null)
                        {
                            moduleApplication.Add(Modules.Payments, applicationPayments);
                        }
                        var applicationDraw = _applicationRepository.Find(ModuleKeys.Draw);
                        if (applicationDraw != null)
                        {
                            moduleApplication.Add(Modules.Draw, applicationDraw);
                        }
                        var applicationContacts = _applicationRepository.Find(ModuleKeys.Contacts);
                        if (applicationContacts != null)
                        {
                            moduleApplication.Add(Modules.Contacts, applicationContacts);
                        }
                        var applicationProjects = _applicationRepository.Find(ModuleKeys.Projects);
                        if (applicationProjects != null)
                        {
                            moduleApplication.Add(Modules.Projects, applicationProjects);
                        }
                        // If two module keys resolve to Applications with the same Id, Add here
                        // throws and neither field is set.
                        var applicationModuleMaping = new Dictionary<int, Modules>(moduleApplication.Count);
                        foreach (var item in moduleApplication)
                        {
                            applicationModuleMaping.Add(item.Value.Id, item.Key);
                        }
                        // The reverse map is assigned before _moduleApplication, because a
                        // non-null _moduleApplication is the only signal other callers check.
                        _applicationModuleMaping = applicationModuleMaping;
                        _moduleApplication = moduleApplication;
                    }
                }
            }
        }

        /// <summary>
        /// Saves one UserAccessRight per id against the module's application and returns those
        /// users. It returns an empty array when FastAny reports no ids or the module has no
        /// application.
        /// </summary>
        public IEnumerable<User> AddUsersAccess(Modules module, IEnumerable<long> ids, User user)
        {
            if (ids.FastAny() && TryGetApplication(module, out var app))
            {
                _userAccessRightsRepository.Save(ids.Select(x => new UserAccessRight
                {
                    EntityId = app.Id,
                    Type = AccessType.Value4,
                    EntityType = (int)EntityTypes.Application,
                    PrincipalId = x,
                    OwnerId = user?.Id ?? 0
                }).ToList());
                // ids is enumerated again here, after FastAny and the Select above, so the
                // sequence must yield the same values each time.
                return _userRepository.GetByIds(ids.ToList());
            }
            return Array.Empty<User>();
        }

        public IEnumerable<Role> AddRolesAccess(Modules module, IEnumerable<long> ids, User user)
        {
            if (ids.FastAny() && TryGetApplication(module, out var app))
            {
                _roleAccessRightsRepository.Save(ids.Select(x => new RoleAccessRight
                {
                    EntityId = app.Id,
                    Type = AccessType.Value4,
                    EntityType = (int)EntityTypes.Application,
                    PrincipalId = x,
                    OwnerId = user?.Id ?? 0
                }).ToList());
                // The result is lazy: GetRole runs for each id on every enumeration, and unlike
                // the multi-module overload, null roles are not filtered out.
                return ids.Select(x => _roleService.GetRole(x));
            }
            return Array.Empty<Role>();
        }

        /// <summary>
        /// Builds role rights for every pair of resolvable module and role id, then saves them in
        /// one call. For example, 2 found modules and 3 ids give 6 rights; unknown modules add
        /// none.
        /// </summary>
        public IEnumerable<Role> AddRolesAccess(IEnumerable<Modules> module, IEnumerable<long> ids, User user)
        {
            if (!ids.FastAny())
            {
                return Array.Empty<Role>();
            }
            List<RoleAccessRight> roleAccessRights = new List<RoleAccessRight>();
            foreach (var modul in module)
            {
                if (TryGetApplication(modul, out var app))
                {
                    roleAccessRights.AddRange(ids.Select(roleId => new RoleAccessRight
                    {
                        EntityId = app.Id,
                        Type = AccessType.Value4,
                        EntityType = (int)EntityTypes.Application,
                        PrincipalId = roleId,
                        OwnerId = user?.Id ?? 0
                    }));
                }
            }
            // Skips the save when no module resolved, but the roles are still returned below.
            if (roleAccessRights.FastAny())
            {
                _roleAccessRightsRepository.Save(roleAccessRights);
            }
            // The result is lazy: GetRole runs on each enumeration, and ids it cannot resolve are
            // dropped.
            return ids.Select(x => _roleService.GetRole(x)).Where(x => x != null);
        }

        /// <summary>
        /// Finds principals holding rights on the module's application and loads them as users.
        /// When customerId is given, it keeps only users whose CustomerId equals it.
        /// </summary>
        public IEnumerable<User> GetUsers(Modules module, int? customerId)
        {
            if (!TryGetApplication(module, out var app))
            {
                return Array.Empty<User>();
            }
            var userIds = _userAccessRightsRepository.Get(EntityTypes.Application, app.Id).Select(x => x.PrincipalId).ToList();
            if (!userIds.FastAny())
            {
                return Array.Empty<User>();
            }
            var users = _userRepository.GetByIds(userIds);
            if (!customerId.HasValue)
            {
                return users;
            }
            // This filter is deferred and is applied each time the result is enumerated.
            return users.Where(x => x.CustomerId == customerId.Value);
        }

        /// <summary>
        /// Same flow as GetUsers, but for roles. Roles without a CustomerId are excluded whenever a
        /// customerId filter is supplied.
        /// </summary>
        public IEnumerable<Role> GetRoles(Modules module, int? customerId)
        {
            if (!TryGetApplication(module, out var app))
            {
                return Array.Empty<Role>();
            }
            var roleIds = _roleAccessRightsRepository.Get(EntityTypes.Application, app.Id).Select(x => x.PrincipalId).ToList();
            if (!roleIds.FastAny())
            {
                return Array.Empty<Role>();
            }
            // This is deferred, so GetRole calls happen when the caller enumerates, not here.
            var roles = roleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null);
            if (!customerId.HasValue)
            {
                return roles;
            }
            return roles.Where(x => x.CustomerId.HasValue && x.CustomerId.Value == customerId.Value);
        }

        /// <summary>
        /// Sole lookup path into the cached map, and the point that triggers Init. A missing module
        /// logs a warning on every call, not only the first.
        /// </summary>
        bool TryGetApplication(Modules module, out Application app)
        {
            if (!ModuleApplication.ContainsKey(module))
            {
                _logger.LogWarning($"Set module {module} in database");
                app = null;
                return false;
            }
            app = ModuleApplication[module];
            return true;
        }

        /// <summary>
        /// Removes the user rights that ids hold on the module's application. It does nothing for
        /// empty ids or an unknown module.
        /// </summary>
        public void DeleteUsersAccess(Modules module, IEnumerable<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }
            if (TryGetApplication(module, out var app))
            {
                _userAccessRightsRepository.Delete(EntityTypes.Application, app.Id, ids);
            }
        }

        /// <summary>
        /// Role counterpart of DeleteUsersAccess, with the same empty-input and unknown-module
        /// behavior.
        /// </summary>
        public void DeleteRolesAccess(Modules module, IEnumerable<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }
            if (TryGetApplication(module, out var app))
            {
                _roleAccessRightsRepository.Delete(EntityTypes.Application, app.Id, ids);
            }
        }

        /// <summary>
        /// Returns the modules a user may open. InfoPanel and CalendarMeetings are always included,
        /// even when the user is not found.
        /// </summary>
        public IEnumerable<Modules> GetUserAccess(long userId)
        {
            var modulesFromAllusers = new List<Modules>();
            modulesFromAllusers.Add(Modules.InfoPanel);
            modulesFromAllusers.Add(Modules.CalendarMeetings);

            // Collects the Applications of the six modules that are granted through rights,
            // skipping those not configured.
            List<Application> applications = new List<Application>();
            if (TryGetApplication(Modules.Payments, out var appPayments))
            {
                applications.Add(appPayments);
            }
            if (TryGetApplication(Modules.Mail, out var appMail))
            {
                applications.Add(appMail);
            }
            if (TryGetApplication(Modules.Calendar, out var appCalendar))
            {
                applications.Add(appCalendar);
            }
            if (TryGetApplication(Modules.Draw, out var appDraw))
            {
                applications.Add(appDraw);
            }
            if (TryGetApplication(Modules.Contacts, out var appContacts))
            {
                applications.Add(appContacts);
            }
            if (TryGetApplication(Modules.Projects, out var appProjects))
            {
                applications.Add(appProjects);
            }
            var ids = new List<long>{ userId };
            var user = _userRepository.GetByIds(ids).FirstOrDefault();
            if (user == null)
            {
                _logger.LogWarning($"Can't find user {userId} for get rights");
                return modulesFromAllusers;
            }
            // A user with a null Roles collection is treated as having no roles, so role rights
            // are queried with an empty list.
            var roleIds = user.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
            var userRights = _userAccessRightsRepository.GetByUser(ids, EntityTypes.Application);
            var roleRights = _roleAccessRightsRepository.GetByRole(roleIds, EntityTypes.Application);
            // The second label reads "UserRights" but lists the role rights.
            _logger.LogInformation($"UserId: {userId} \nUserRights: {string.Join(" ,", userRights.Select(x=> $"{x.PrincipalId} {x.EntityId} {x.EntityType}"))}\nUserRights: {string.Join(" ,", roleRights.Select(x=> $"{x.PrincipalId} {x.EntityId} {x.EntityType}"))}");
            // The user check and the role check run independently. A module granted both directly
            // and through a role is added twice, in payments, mail, calendar, draw, contacts,
            // projects order.
            foreach(var application in applications)
            {
                if (userRights.Any(x => x.EntityId == application.Id))
                {
                    _logger.LogInformation($"UserId: {userId} has rigths {application.Id} {application.Key} by user");
                    // The lookup always succeeds because each application came from
                    // ModuleApplication, which has the same entries as this map.
                    modulesFromAllusers.Add(ApplicationModuleMaping[application.Id]);
                }
                if (roleRights.Any(x => x.EntityId == application.Id))
                {
                    _logger.LogInformation($"UserId: {userId} has rigths {application.Id} {application.Key} by role");
                    modulesFromAllusers.Add(ApplicationModuleMaping[application.Id]);
                }
            }
            return modulesFromAllusers;
        }

        /// <summary>
        /// Looks up the application by raw key straight from the repository, bypassing the cached
        /// module map. Only direct user rights are checked; rights held through roles are not
        /// considered here.
        /// </summary>
        public bool HasRightsByApp(long userId, string appKey)
        {
            var application = _applicationRepository.Find(appKey);
            if (application == null)
            {
                return false;
            }
            var userRights = _userAccessRightsRepository.GetByUser(new List<long> { userId }, EntityTypes.Application);
            return userRights.Any(x => x.EntityId == application.Id);
        }
    }
}
