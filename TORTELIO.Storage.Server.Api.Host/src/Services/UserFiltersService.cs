/*
 * Builds the option lists and totals for the user-list filter panels (customers, email status,
 * gender, positions, quotas, roles, supervisors, user status and user type), each option being a
 * CatalogValue of id, label and count. Paged list methods pass count, offset and search text
 * straight to the domain services or repositories and map the rows. Each matching *Count method
 * builds a string key from a prefix, the customer ids joined by "_" and the search text, and
 * returns the count held under that key in the shared counter cache. Only when the key is absent
 * does it query and store the count.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Profile;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;
using Chat = TORTELIO.Storage.Server.Contracts.Chat;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public class UserFiltersService : IUserFiltersService
    {
        private readonly IRoleService _roleService;
        private readonly IProfileFiltersRepository _profileFiltersRepository;
        private readonly ICustomersService _customersService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IUserPositionsService _userPositionsService;
        /// <summary>
        /// Shared by every count path in this class; keys differ only by prefix, so each filter
        /// kind keeps its own entries.
        /// </summary>
        private readonly ICache<string, CounterContainer> _counterCache;
        private readonly IUserRepository _userRepository;

        public UserFiltersService(IRoleService roleService, IProfileFiltersRepository profileFiltersRepository, ICustomersService customersService,
            IUserQuotaService userQuotaService, ICache<string, CounterContainer> counterCache, IUserPositionsService userPositionsService,
            IUserRepository userRepository)
        {
            _roleService = roleService;
            _profileFiltersRepository = profileFiltersRepository;
            _customersService = customersService;
            _userQuotaService = userQuotaService;
            _counterCache = counterCache;
            _userPositionsService = userPositionsService;
            _userRepository = userRepository;
        }

        public IEnumerable<CatalogValue> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            // A null or empty result from the service ends here with an empty array, before any
            // per-customer counting.
            var customers = _customersService.List(customerIds, count, offset, like);
            if (customers.FastAny() == false) return new CatalogValue[0];

            var result = new List<CatalogValue>();

            foreach (var customer in customers)
            {
                // One extra count query per customer on the page; a null result from
                // UserCountByCustomer becomes 0.
                result.Add(new CatalogValue {Id = customer.Id, Name = customer.Title, Count =  _customersService.UserCountByCustomer(customer.Id)?.Count ?? 0});
            }

            return result;
        }

        public int GetCustomerFilterCount(IEnumerable<int> customerIds, string like)
        {
            // Null ids join like an empty list, and a null like-text concatenates as empty. For
            // example, ids [3, 7] with "ab" give "customers_3_7_ab", and null ids with null text
            // give "customers__".
            var cacheKey = "customers_" + string.Join("_", customerIds ?? new int[0])+"_"+like;

            // While the key is cached, the count is returned without calling the customers
            // service.
            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            var value = new CounterContainer
            {
                Count = _customersService.Count(customerIds, like)
            };

            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetEmailStatusFilter(IEnumerable<int> customerIds)
        {
            var containers = _profileFiltersRepository.GetEmailActivationFilter(customerIds);

            // Always returns exactly two options, ids 0 and 1. The repository containers are
            // matched by casting Entity to int, and a status missing from them gets count 0.
            var result = new List<CatalogValue>(2);

            result.Add(new CatalogValue { Name = "Неподтвержден", Id = 0, Count =  containers.FirstOrDefault(x=> (int)x.Entity==0)?.Count ?? 0});
            result.Add(new CatalogValue { Name = "Подтвержден", Id = 1, Count = containers.FirstOrDefault(x => (int)x.Entity == 1)?.Count ?? 0 });

            return result;
        }

        public IEnumerable<CatalogValue> GetGenderFilter(IEnumerable<int> customerIds)
        {
            // Always three options, one per gender value, each counted separately through
            // FillGenderCount so every gender has its own cache entry.
            var result = new List<CatalogValue>(3);

            result.Add(new CatalogValue { Name = "Не задан", Count = FillGenderCount(customerIds, Chat.V2.Contacts.Gender.Undefined), Id = (int)Chat.V2.Contacts.Gender.Undefined });
            result.Add(new CatalogValue { Name = "Мужской", Count = FillGenderCount(customerIds, Chat.V2.Contacts.Gender.Male), Id = (int)Chat.V2.Contacts.Gender.Male });
            result.Add(new CatalogValue { Name = "Женский", Count = FillGenderCount(customerIds, Chat.V2.Contacts.Gender.Female), Id = (int)Chat.V2.Contacts.Gender.Female });

            return result;
        }

        private int FillGenderCount(IEnumerable<int> customerIds, Chat.V2.Contacts.Gender gender)
        {
            // The gender's integer value is the last key segment. For example, ids [5] give
            // "user_gender_5_" followed by that number.
            var cacheKey = $"user_gender_{string.Join("_", customerIds ?? new int[0])}_{(int)gender}";

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            // The condition takes a list of genders, so the single gender is wrapped in a one-item
            // list.
            var value = new List<Chat.V2.Contacts.Gender>{gender};

            // Only active and blocked users are counted. As with the cache key, null ids are
            // accepted and passed on as null.
            var count = _userRepository.Count(new UserListConditions
            {
                CustomerIds = customerIds?.ToList(),
                Genders = value,
                Statuses = new List<UserStatus> {UserStatus.Active, UserStatus.Blocked}
            });

            _counterCache.SetValue(cacheKey, new CounterContainer {Count = count});

            return count;
        }

        public IEnumerable<CatalogValue> GetPositionFilter(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            var positions = _userPositionsService.List(customerIds, count, offset, like);

            // Every position row gets a fixed count of 1 rather than a queried number.
            return positions.Select(x => new CatalogValue { Id = x.Id, Name = x.Position, Count = 1});
        }

        public int GetPositionFilterCount(IEnumerable<int> customerIds, string like)
        {
            // Same key scheme as the customer count, under the "positions_" prefix.
            var cacheKey = "positions_" + string.Join("_", customerIds ?? new int[0]) + "_" + like;

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            var value = new CounterContainer
            {
                Count = _userPositionsService.Count(customerIds, like)
            };

            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetQuotaFilter(IEnumerable<int> customerIds, int count, int offset, string query)
        {
            // The quota service returns containers that pair each quota entity with its count,
            // mapped here to id, name and count.
            var quotasContainers = _userQuotaService.List(customerIds, count, offset, query, true);
            return quotasContainers.Select(x => new CatalogValue {Id = x.Entity.Id, Name = x.Entity.Name, Count = x.Count});
        }

        public int GetQuotaFilterCount(string query, IEnumerable<int> customers)
        {
            // The parameter order here is (query, customers), unlike the other count methods. The
            // key still follows the prefix_ids_query form.
            var cacheKey = "quotas_" + string.Join("_", customers ?? new int[0]) + "_" + query;

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            var value = new CounterContainer
            {
                Count = _userQuotaService.Count(customers, query)
            };
            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetRolesFilter(IEnumerable<int> customerIds, int count, int offset, string query)
        {
            // The total that GetPagedWithUsersCount writes to its out parameter is discarded;
            // totals come from GetRolesFilterCount instead.
            var rolesContainers = _roleService.GetPagedWithUsersCount(new GetRolesRequest{CustomerIds = customerIds, Count = count, Offset = offset, Query = query}, out _);

            return rolesContainers.Select(x => new CatalogValue {Id = x.Entity.Id, Name = x.Entity.Name, Count = x.Count});
        }

        public int GetRolesFilterCount(IEnumerable<int> customerIds, string query)
        {
            var cacheKey = "roles_" + string.Join("_", customerIds ?? new int[0]) + "_" + query;

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            var value = new CounterContainer
            {
                Count = _roleService.GetCount(customerIds, query, null)
            };
            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetSupervisorFilter(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            var supervizors = _userPositionsService.SupervizorList(customerIds, count, offset, like);

            // Supervisor rows already carry their own count, which is copied as is.
            return supervizors.Select(x => new CatalogValue { Id = x.Id, Name = x.Name, Count = x.Count });
        }

        public int GetSupervisorFilterCount(IEnumerable<int> customerIds, string like)
        {
            // Cached under the "supervizor_" prefix, spelled as used here.
            var cacheKey = "supervizor_" + string.Join("_", customerIds ?? new int[0]) + "_" + like;

            if (_counterCache.IsExists(cacheKey))
            {
                return _counterCache[cacheKey].Count;
            }

            var value = new CounterContainer
            {
                Count = _userPositionsService.SupervizorListCount(customerIds, like)
            };

            _counterCache.SetValue(cacheKey, value);

            return value.Count;
        }

        public IEnumerable<CatalogValue> GetUserStatusFilter(IEnumerable<int> customerIds)
        {
            var containers = _profileFiltersRepository.GetUserStatusFilter(customerIds);

            // Only two options are added despite the capacity of 3: id 1 and id -2. Each takes the
            // matching container's count, or 0 when none matches.
            var result = new List<CatalogValue>(3);

            result.Add(new CatalogValue { Name = "Активный", Id = 1, Count = containers.FirstOrDefault(x => (int)x.Entity == 1)?.Count ?? 0 });
            result.Add(new CatalogValue { Name = "Заблокированный", Id = -2, Count = containers.FirstOrDefault(x => (int)x.Entity == -2)?.Count ?? 0 });

            return result;
        }

        public IEnumerable<CatalogValue> GetUserTypeFilter(IEnumerable<int> customerIds)
        {
            var result = new List<CatalogValue>();

            // Two fixed options, Local and Ldap, each read through the cache by
            // FillByUsetTypeCount.
            result.Add(FillByUsetTypeCount(Chat.V2.Users.UserType.Local, "Локальная", customerIds));
            result.Add(FillByUsetTypeCount(Chat.V2.Users.UserType.Ldap, "Ldap", customerIds));

            return result;
        }

        private CatalogValue FillByUsetTypeCount(Chat.V2.Users.UserType type, string name, IEnumerable<int> customerIds)
        {
            CatalogValue value = null;

            // The key starts with the enum member's name, not a fixed prefix. For example, Ldap
            // with ids [2, 4] gives "Ldap_2_4", and null ids give "Ldap_".
            var cacheKey = $"{type}_{string.Join("_", customerIds ?? new int[0])}";

            if (_counterCache.IsExists(cacheKey))
            {
                // On a cache hit only the count comes from the cache; the name and id are taken
                // from the arguments.
                value = new CatalogValue{Name = name, Count = _counterCache[cacheKey].Count, Id = (int)type};
            }
            else
            {
                // On a miss the count is fetched and stored, and that same count goes into the
                // returned option.
                var count = _profileFiltersRepository.GetUserTypeFilter(type, customerIds);
                _counterCache.SetValue(cacheKey, new CounterContainer {Count = count});
                value = new CatalogValue { Name = name, Count = count, Id = (int)type };
            }

            return value;
        }
    }
}
