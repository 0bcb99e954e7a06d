using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Customers.Entities;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Customers
{
    /// <summary>
    /// Customers api
    /// </summary>
    public interface ICustomersService
    {
        /// <summary>
        /// Gets all customers.
        /// </summary>
        /// <returns>Unsorted all customers.</returns>
        List<Customer> GetAll();

        /// <summary>
        /// isPack defaults to true, as in Add.
        /// </summary>
        CustomerInfoModel AddNew(CustomerInfoModel customer, User currentUser, bool isPack = true);

        List<EmailServer> GetServer(int customerId);

        /// <summary>
        /// Returns the ids of customers the user may work with.
        /// </summary>
        List<int> GetAvailableCustomers(User user);

        List<Role> GetAvailableRoles(User user, string like);

        /// <summary>
        /// Lists customers by available customer identifiers.
        /// </summary>
        /// <param name="customerIds">Available customer identifiers.</param>
        /// <param name="count">Count result.</param>
        /// <param name="offset">Pagination offset.</param>
        /// <param name="query">Search query.</param>
        /// <param name="forceCustomerId">If set, return only the from the customer.</param>
        /// <returns>List of customers by available customer identifiers.</returns>
        IEnumerable<Customer> List(IEnumerable<int> customerIds, int count, int offset, string query,
            int? forceCustomerId = null);

        /// <summary>
        /// Lists customers by available customer identifiers.
        /// </summary>
        /// <param name="request">Request object.</param>
        /// <param name="count">Count result.</param>
        /// <returns>List of customers by available customer identifiers.</returns>
        IEnumerable<Customer> List(GetCustomerListRequest request, out int count);

        /// <summary>
        /// Counts customers by available customer identifiers.
        /// </summary>
        /// <param name="customerIds">Available customer identifiers.</param>
        /// <param name="query">Search query.</param>
        /// <returns>Count result of filtering by customer by available customer identifiers.</returns>
        int Count(IEnumerable<int> customerIds, string query);

        /// <summary>
        /// Gets all customer by id.
        /// </summary>
        /// <param name="id">Customer id.</param>
        /// <returns>Returns search object customer.</returns>
        Customer Get(int id);

        /// <summary>
        /// Check. Alias on existing in bd.
        /// </summary>
        /// <param name="alias">Unique customer alias.</param>
        /// <returns>If exists alias - return customer object, if else - return null.</returns>
        Customer GetByAlias(string alias);

        /// <summary>
        /// Gets all customers by name.
        /// </summary>
        /// <param name="name">Customer name.</param>
        /// <param name="parentId">Parent customer id.</param>
        /// <returns>List of customer.</returns>
        List<Customer> GetByName(string name, long? parentId);

        /// <summary>
        /// Get all children customers from id.
        /// </summary>
        /// <param name="id">Customer id.</param>
        /// <returns>List of customers.</returns>
        List<Customer> GetAllChildren(int id);

        /// <summary>
        /// Returns whether the customer was deleted.
        /// </summary>
        bool Delete(Customer customer);

        /// <summary>
        /// Add new customers.
        /// </summary>
        /// <param name="customer">Customer object.</param>
        /// <param name="isPack">Customer pack and anti-virus enable.</param>
        /// <returns>Added customer.</returns>
        Customer Add(Customer customer, bool isPack = true);

        /// <summary>
        /// Checks whether the user may act on the user with toUserId.
        /// </summary>
        bool HasAccess(User user, long toUserId);

        bool HasAccessUserGet(User user);

        bool HasAccessUserDelete(User user, long userId);

        /// <summary>
        /// Returns whether the update was stored.
        /// </summary>
        bool Update(Customer customer);

        /// <summary>
        /// Checks by company name, separate from GetByAlias.
        /// </summary>
        bool IsExists(string company);

        /// <summary>
        /// Search for all customers id in case of reading all users.
        /// </summary>
        /// <param name="roles">User roles.</param>
        /// <returns>Return all customers id.</returns>
        IEnumerable<int> SuccessCustomers(List<Role> roles);

        /// <summary>
        /// Counts users for one customer.
        /// </summary>
        CounterContainer UserCountByCustomer(int customerId);

        /// <summary>
        /// Check user role by customer.
        /// </summary>
        /// <param name="roles">User roles.</param>
        /// <param name="customerId">Customer id.</param>
        bool IsAdmin(IEnumerable<Role> roles, int customerId);

        /// <summary>
        /// Check user role by customer.
        /// </summary>
        bool IsAdmin(IEnumerable<Role> roles, int? customerId);

        /// <summary>
        /// Also returns the customer ids the user administers.
        /// </summary>
        bool IsAdmin(User current, out IEnumerable<int> customers);

        /// <summary>
        /// Default settings applied to a customer created with isPack.
        /// </summary>
        CustomerSettingDataModel GetDefaultPackSettings();

        /// <summary>
        /// Customers as a tree, filtered by query and limited to those the user can see.
        /// </summary>
        IEnumerable<CustomerModel> TreeList(User user, string query);

        /// <summary>
        /// Walks up from the given customer to its root customer.
        /// </summary>
        Customer GetRootCustomer(int customerId);

        /// <summary>
        /// Returns whether the user has any accessible customers, and their ids.
        /// </summary>
        bool HasSuccessCustomers(User user, out List<int> customerIds);

        /// <summary>
        /// A null ownerId leaves the customer with no owner.
        /// </summary>
        void ChangeOwner(int customerId, long? ownerId);
    }
}
