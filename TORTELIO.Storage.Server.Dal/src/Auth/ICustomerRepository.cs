/*
 * Customer data contract keyed mostly by int ids. It covers lookup by name, user, alias or id;
 * listing and paged search; create, update and delete; role and user counts per customer; and
 * child and parent management.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface ICustomerRepository
    {
        List<Customer> GetByName(string name, long? parentId);

        bool ChangeOwner(long id, long ownerId);

        Customer GetByUserId(long userId);

        Customer GetByAlias(string alias);

        IEnumerable<Customer> List();

        IEnumerable<Customer> All();

        IEnumerable<Customer> Search(string like);

        /// <summary>
        /// Pair this with Count(like) under the same filter, so that the page and its total match.
        /// </summary>
        IEnumerable<Customer> List(string like, int count, int offset);

        int Count(string like);

        Customer Get(int id);

        Customer Add(Customer customer);

        bool Update(Customer customer);

        bool UpdateAuthType(int customerId, CustomerAuthType? type);

        bool Delete(int id);

        /// <summary>
        /// id defaults to null, so callers may omit it.
        /// </summary>
        bool IsExists(string company, int? id = null);

        IEnumerable<CounterContainer<int>> RolesCount(IEnumerable<int> customerIds);

        IEnumerable<CounterContainer<int>> UsersCount(IEnumerable<int> customerIds);

        IEnumerable<Customer> GetChild(int customerId);

        IEnumerable<Customer> GetFullChild(int customerId);

        void SetParentSettings(int customerId, bool set);

        void ChangeParent(int? newParent, IEnumerable<int> ids);
        /// <summary>
        /// Unlike ChangeOwner(long, long), this overload takes an int id and a nullable owner. A
        /// call with an int id and a non-nullable long owner matches both overloads equally well,
        /// so it needs a cast to compile.
        /// </summary>
        void ChangeOwner(int customerId, long? ownerId);
    }
}
