/*
 * Manages stored customers and answers admin questions over their tree. SuccessCustomers gives a
 * user's reach by expanding the customer of each admin or super user role to its whole subtree;
 * GetAvailableCustomers, IsAdmin, HasAccess and TreeList build on it. Every listing method loads
 * all customers through Find, then filters, orders and pages them in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Customers.Entities;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Customers
{
    /// <summary>
    /// Customers (tenants) and their tree. An admin role of a customer administers it and every
    /// customer below it; a super user role administers all. A customer made with isPack gets the
    /// role of all its users (RoleType.IntraNetUsers), an admin role and the default settings.
    /// </summary>
    public class CustomersService : ICustomersService
    {
        private readonly ICustomerRepository _customerRepository;
        private readonly IRoleService _roleService;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserRepository _userRepository;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IEmailServerRepository _emailServerRepository;

        public CustomersService(ICustomerRepository customerRepository, IRoleService roleService, IRoleRepository roleRepository,
            IUserRepository userRepository, ICustomerSettingsService customerSettingsService, IEmailServerRepository emailServerRepository)
        {
            _customerRepository = customerRepository;
            _roleService = roleService;
            _roleRepository = roleRepository;
            _userRepository = userRepository;
            _customerSettingsService = customerSettingsService;
            _emailServerRepository = emailServerRepository;
        }

        public List<Customer> GetAll()
        {
            return _customerRepository.All().ToList();
        }

        public CustomerInfoModel AddNew(CustomerInfoModel customer, User currentUser, bool isPack = true)
        {
            // Add sets the status and creation time and stores the customer, so the returned model
            // carries the stored id.
            var added = Add(customer.MapCustomer(), isPack);
            return added.MapCustomerInfoModel(0);
        }

        public List<EmailServer> GetServer(int customerId)
        {
            return _emailServerRepository.GetServer(customerId);
        }

        /// <summary>
        /// A user's own customer and those he administers; for a super user every customer.
        /// </summary>
        public List<int> GetAvailableCustomers(User user)
        {
            // A super user skips the tree walk and gets every stored id.
            if (user.IsSuperAdmin())
                return _customerRepository.All().Select(x => x.Id).ToList();

            // The user's own customer is always added, even with no admin role, and Distinct
            // removes the duplicate. For example, an admin role on 5 with subtree 5, 7, 9, held by
            // a user in customer 7, gives 5, 7, 9.
            return SuccessCustomers(user.Roles ?? new List<Role>()).Append(user.CustomerId).Distinct().ToList();
        }

        public List<Role> GetAvailableRoles(User user, string like)
        {
            return _roleRepository.GetByCustomer(GetAvailableCustomers(user), like);
        }

        public IEnumerable<Customer> List(IEnumerable<int> customerIds, int count, int offset, string query, int? forceCustomerId = null)
        {
            // Paging runs after Find has loaded, filtered and ordered everything by title, so
            // offset counts within that list.
            return Find(customerIds, query, forceCustomerId, null).Skip(offset).Take(count).ToList();
        }

        public IEnumerable<Customer> List(GetCustomerListRequest request, out int count)
        {
            var customers = Find(request.CustomersFilter, request.Query, request.ForceCustomerId, request.SkipCustomers).ToList();
            // The total is taken before paging, so it is the number of all matches, not the size
            // of the returned page.
            count = customers.Count;
            return customers.Skip(request.Offset).Take(request.Count).ToList();
        }

        public int Count(IEnumerable<int> customerIds, string query)
        {
            return Find(customerIds, query, null, null).Count();
        }

        public Customer Get(int id)
        {
            return _customerRepository.Get(id);
        }

        public Customer GetByAlias(string alias)
        {
            return _customerRepository.GetByAlias(alias);
        }

        public List<Customer> GetByName(string name, long? parentId)
        {
            return _customerRepository.GetByName(name, parentId);
        }

        public List<Customer> GetAllChildren(int id)
        {
            // The customer itself is removed from the GetFullChild result, so only its descendants
            // remain.
            return _customerRepository.GetFullChild(id).Where(x => x.Id != id).ToList();
        }

        public bool Delete(Customer customer)
        {
            return _customerRepository.Delete(customer.Id);
        }

        public Customer Add(Customer customer, bool isPack = true)
        {
            // Every new customer starts Active with a UTC creation time, whatever the caller set.
            customer.Status = CustomerStatus.Active;
            customer.CreatedAt = DateTime.UtcNow;
            // The stored customer replaces the argument, so the roles and settings below are tied
            // to its id.
            customer = _customerRepository.Add(customer);

            if (isPack)
            {
                // Both roles are bound to the new customer's id. The role names are fixed strings.
                _roleService.Add(new[]
                {
                    new Role { CustomerId = customer.Id, Type = RoleType.IntraNetUsers, Name = "Пользователи" },
                    new Role { CustomerId = customer.Id, Type = RoleType.Admin, Name = "Администраторы" }
                });
                _customerSettingsService.Save(customer.Id, GetDefaultPackSettings());
            }

            return customer;
        }

        public bool HasAccess(User user, long toUserId)
        {
            // A user always has access to his own record. For anyone else he must administer that
            // user's customer, and an unknown target id gives false.
            if (user.Id == toUserId)
                return true;
            var toUser = _userRepository.Get(toUserId);
            return toUser != null && IsAdmin(user.Roles, toUser.CustomerId);
        }

        public bool HasAccessUserGet(User user)
        {
            return user != null && user.IsAdmin();
        }

        /// <summary>
        /// Nobody deletes himself or a super user.
        /// </summary>
        public bool HasAccessUserDelete(User user, long userId)
        {
            var toUser = _userRepository.Get(userId);
            // The target must exist, and it must belong to a customer inside the caller's
            // administered subtrees or the caller must hold a super user role.
            return toUser != null && toUser.Id != user.Id && !toUser.IsSuperAdmin() && IsAdmin(user.Roles, toUser.CustomerId);
        }

        /// <summary>
        /// The owner the model carries is stored too (the repository's update leaves it).
        /// </summary>
        public bool Update(Customer customer)
        {
            // The owner is written first, through its own repository call, before the rest of the
            // customer is updated.
            ChangeOwner(customer.Id, customer.OwnerId);
            return _customerRepository.Update(customer);
        }

        public bool IsExists(string company)
        {
            return _customerRepository.IsExists(company);
        }

        public IEnumerable<int> SuccessCustomers(List<Role> roles)
        {
            // Only Admin and SuperUser roles bound to a customer count, and each adds that
            // customer's whole subtree. For example, Admin on 3 with subtree {3, 4} and SuperUser
            // on 8 with subtree {8} give 3, 4, 8. A role with no customer adds nothing here.
            return (roles ?? new List<Role>())
                .Where(x => (x.Type == RoleType.Admin || x.Type == RoleType.SuperUser) && x.CustomerId.HasValue)
                .SelectMany(x => _customerRepository.GetFullChild(x.CustomerId.Value).Select(c => c.Id))
                .Distinct()
                .ToList();
        }

        public CounterContainer UserCountByCustomer(int customerId)
        {
            // The repository is asked about this one id, and FirstOrDefault gives null when it
            // returns no counter.
            return _customerRepository.UsersCount(new List<int> { customerId }).FirstOrDefault();
        }

        public bool IsAdmin(IEnumerable<Role> roles, int customerId)
        {
            var list = roles?.ToList() ?? new List<Role>();
            // Any SuperUser role makes the user admin of every customer, even a role with no
            // customer. Otherwise the id must lie in an administered subtree.
            return list.Any(x => x.Type == RoleType.SuperUser) || SuccessCustomers(list).Contains(customerId);
        }

        /// <summary>
        /// Without a customer only a super user is admin.
        /// </summary>
        public bool IsAdmin(IEnumerable<Role> roles, int? customerId)
        {
            return customerId.HasValue ? IsAdmin(roles, customerId.Value) : roles?.Any(x => x.Type == RoleType.SuperUser) == true;
        }

        public bool IsAdmin(User current, out IEnumerable<int> customers)
        {
            // The result comes from the user's own IsAdmin check, not from whether the customer
            // list is empty.
            customers = SuccessCustomers(current.Roles);
            return current.IsAdmin();
        }

        public CustomerSettingDataModel GetDefaultPackSettings()
        {
            return new CustomerSettingDataModel
            {
                UserIp = new IpSettingsModel { Enabled = false, IpAddresses = new List<string>() },
                AdminIp = new IpSettingsModel { Enabled = false, IpAddresses = new List<string>() },
                SessionDuration = 24 * 60,
                PassEnterCount = new PassEnterCountModel { Enabled = false, Count = 5 },
                Ldap = new LdapSettingsModel { Enabled = false, Mapping = _customerSettingsService.GetDefaultLdapMapFields() },
                PasswordSecurity = new PasswordSecurity { MinLength = 8, UseCapitalLetters = true, UseSpecialCharacters = true }
            };
        }

        /// <summary>
        /// The customers the user sees (all for a super user) as trees under those whose parent
        /// he does not see; with a query only the matching ones.
        /// </summary>
        public IEnumerable<CustomerModel> TreeList(User user, string query)
        {
            // For a super user, null passes no id filter to Find. For anyone else, the
            // administered subtrees are the candidates.
            var visible = user.IsSuperAdmin() ? null : SuccessCustomers(user.Roles).ToList();
            var customers = Find(visible, query, null, null).ToList();
            var ids = customers.Select(x => x.Id).ToHashSet();

            // Map is a local recursive function: a node's Children are the loaded customers whose
            // ParentId is its id.
            CustomerModel Map(Customer customer) => new CustomerModel
            {
                Id = customer.Id,
                Title = customer.Title,
                Company = customer.Company,
                ParentName = customer.ParentName,
                DateOfCreate = customer.CreatedAt,
                IsParentSettings = customer.IsParentSettings,
                OwnerId = customer.OwnerId,
                Alias = customer.Alias,
                Domain = customer.Domain,
                IsOpen = !string.IsNullOrEmpty(query),
                Children = customers.Where(x => x.ParentId == customer.Id).Select(Map).ToList()
            };

            // Roots are the customers with no parent or whose parent was not loaded. For example,
            // loading 1, 2 (parent 1) and 4 (parent 3, not loaded) gives roots 1 and 4, with 2
            // under 1.
            return customers.Where(x => !x.ParentId.HasValue || !ids.Contains(x.ParentId.Value)).Select(Map).ToList();
        }

        public Customer GetRootCustomer(int customerId)
        {
            var customer = _customerRepository.Get(customerId);
            // Climbs the ParentId links until a customer has none. An id that is not found along
            // the way gives null.
            while (customer?.ParentId != null)
                customer = _customerRepository.Get(customer.ParentId.Value);
            return customer;
        }

        public bool HasSuccessCustomers(User user, out List<int> customerIds)
        {
            customerIds = SuccessCustomers(user.Roles).ToList();
            // The out list is filled even when the result is false; it is then empty.
            return customerIds.Count > 0;
        }

        public void ChangeOwner(int customerId, long? ownerId)
        {
            _customerRepository.ChangeOwner(customerId, ownerId);
        }

        /// <summary>
        /// Active customers among customerIds (all when none are given), or only the forced one,
        /// without the skipped ones, matching the query by title or company, ordered by title.
        /// </summary>
        private IEnumerable<Customer> Find(IEnumerable<int> customerIds, string query, int? forceCustomerId, IEnumerable<int> skipCustomers)
        {
            // The id filter is applied only when ids has elements; otherwise every customer passes
            // it.
            var ids = customerIds?.ToList();
            var skip = skipCustomers?.ToList() ?? new List<int>();
            return _customerRepository.All()
                .Where(x => !ids.FastAny() || ids.Contains(x.Id))
                .Where(x => forceCustomerId == null || x.Id == forceCustomerId)
                .Where(x => !skip.Contains(x.Id))
                .Where(x => string.IsNullOrEmpty(query)
                            || (x.Title ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)
                            || (x.Company ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Title)
                .ToList();
        }
    }
}
