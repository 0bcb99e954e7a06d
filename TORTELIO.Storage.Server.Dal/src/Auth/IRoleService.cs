/*
 * Role service contract above the repository. It adds and updates roles singly or as lists,
 * deletes them, reads them by customer, type, user or parent, and counts them by customer and by
 * role type.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IRoleService
    {
        List<long> GetUserIds(long roleId);

        IEnumerable<Role> Get(int customerId, RoleType type);

        void Delete(long id);

        void DeleteByCustomer(int customerId);

        void Update(Role role);

        void Update(IEnumerable<Role> role);

        Role Add(Role role);

        IEnumerable<Role> Add(IEnumerable<Role> role);

        Role GetRole(long roleId);

        /// <summary>
        /// Returns one page of roles with user counts and sets count through the out parameter.
        /// GetCount takes customers, query and role types as separate arguments.
        /// </summary>
        IEnumerable<CounterContainer<Role>> GetPagedWithUsersCount(GetRolesRequest request, out int count);

        int GetCount(IEnumerable<int> customerIds, string query, IEnumerable<RoleType> roleTypes);

        IEnumerable<CounterContainer<RoleType>> GetRoleTypes(IEnumerable<int> customerIds);

        /// <summary>
        /// noCache defaults to false.
        /// </summary>
        IEnumerable<Role> GetByUser(User user, bool noCache = false);

        IEnumerable<Role> GetByCustomer(List<int> customerIds, string like = null);

        IEnumerable<Role> UpdateRoles(IEnumerable<long> roles, User user, User executer);

        IEnumerable<CounterContainer<int>> GetCountByCustomers(IEnumerable<int> customerIds);

        IEnumerable<CounterContainer<RoleType>> GetCountByRoleType(IEnumerable<int> customerIds);

        IEnumerable<Role> GetChildren(long id);

        void ChangeUserCustomerRoles(User user, int customerId);

        void ResetUserCache(long userId);
    }
}
