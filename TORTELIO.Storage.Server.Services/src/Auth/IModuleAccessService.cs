/*
 * Declares module access for users and roles: listing holders per module, granting and revoking by
 * id lists, and reading the modules a user holds. The customerId filter on the lists is nullable.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Auth
{
    public interface IModuleAccessService
    {
        IEnumerable<User> GetUsers(Modules module, int? customerId);

        IEnumerable<Role> GetRoles(Modules module, int? customerId);

        IEnumerable<User> AddUsersAccess(Modules module, IEnumerable<long> ids, User user);

        IEnumerable<Role> AddRolesAccess(Modules module, IEnumerable<long> ids, User user);

        /// <summary>
        /// Overload that grants several modules to the same role ids in one call.
        /// </summary>
        IEnumerable<Role> AddRolesAccess(IEnumerable<Modules> module, IEnumerable<long> ids, User user);

        void DeleteUsersAccess(Modules module, IEnumerable<long> ids);

        void DeleteRolesAccess(Modules module, IEnumerable<long> ids);

        IEnumerable<Modules> GetUserAccess(long userId);
        /// <summary>
        /// Checks rights by a string application key instead of a Modules value.
        /// </summary>
        bool HasRightsByApp(long userId, string appKey);
    }
}
