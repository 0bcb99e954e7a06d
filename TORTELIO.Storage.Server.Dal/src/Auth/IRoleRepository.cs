/*
 * Role data contract. Roles are fetched by id, external id, user, user ids within a customer, or
 * customer with an optional like filter. They are saved, updated and deleted. User-role links are
 * added or removed singly or in bulk. Role lists, info and user counts are read under shared
 * options.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IRoleRepository
    {
        List<Role> GetAll();

        List<Role> Get(List<long> ids);

        Role GetByExternalId(string id);

        List<Role> GetByUser(User user);

        List<Role> GetByUserIds(List<long> userIds, int customerId);

        List<Role> GetByCustomer(List<int> customerIds, string like = null);

        Role Save(Role role);

        void AddUserRole(long userId, long roleId);

        void AddUserRole(long userId, IEnumerable<long> roleIds);

        List<long> GetUserIds(long roleId);

        List<long> GetUserIds(List<long> roleIds);

        void DeleteUserRole(long userId, long roleId);

        void DeleteUserRole(long userId, IEnumerable<long> ids);

        /// <summary>
        /// List and ListCount take the same options, as do GetRoleInfo and GetRoleInfoCount, so
        /// each page and its total come from one filter.
        /// </summary>
        IEnumerable<Role> List(RoleListOptionsExtended options);

        int ListCount(RoleListOptionsExtended options);

        IEnumerable<RoleInfo> GetRoleInfo(RoleListOptionsExtended request);

        int GetRoleInfoCount(RoleListOptionsExtended request);

        void Delete(IEnumerable<long> ids);

        void DeleteByCustomer(int customerId);

        void Update(Role role);

        IEnumerable<CounterContainer<RoleType>> RoleTypesWithUsersCount(IEnumerable<int> customerIds);

        IEnumerable<CounterContainer<long>> UsersCountByRole(IEnumerable<long> ids, IEnumerable<int> customerIds);

        IEnumerable<RoleWithCounter> RolesWithUsersCount(int? customerId, IEnumerable<long> ids, string like = null);
    }
}
