/*
 * Manages storage quotas and works out which quota applies to a user. A customer's default quota
 * is the one marked IsDefault for that customer, found by scanning all quotas. GetUserMetrics
 * returns the user's own quota when his metrics name one, and that default otherwise. Listing and
 * counting share Find, which filters by customer and by name. Delete first moves a quota's users
 * to the default, and SetQuotaByRole gives a quota to a role's users, using GetUserMetrics to
 * compare sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserQuotas
{
    /// <summary>
    /// Quotas of "UserQuotas" and the space of each user in "UserMetrics". A customer's quota is
    /// its default quota, the one its users without a quota of their own fall under.
    /// </summary>
    public class UserQuotaService : IUserQuotaService
    {
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly IRoleService _roleService;

        public UserQuotaService(IUserQuotasRepository userQuotasRepository, IRoleService roleService)
        {
            _userQuotasRepository = userQuotasRepository;
            _roleService = roleService;
        }

        public UserQuota Get(long id)
        {
            return _userQuotasRepository.Get(id);
        }

        public UserQuota Add(UserQuota quota)
        {
            return _userQuotasRepository.Add(quota);
        }

        public UserQuota Update(UserQuota quota)
        {
            return _userQuotasRepository.Update(quota);
        }

        /// <summary>
        /// The users of the quota move to their customer's default quota.
        /// </summary>
        public void Delete(long id)
        {
            var quota = _userQuotasRepository.Get(id);
            // Users are moved only when the quota belongs to a customer. A quota without
            // CustomerId, or an id that finds nothing, still reaches Delete without anyone being
            // moved.
            if (quota?.CustomerId != null)
                _userQuotasRepository.SetByDefaultQuotaByCustomer(id, quota.CustomerId.Value);
            _userQuotasRepository.Delete(id);
        }

        public int Count(IEnumerable<int> customerIds, string query)
        {
            // Uses the same Find filter as List, so a count agrees with the lists it pages.
            return Find(customerIds, query).Count();
        }

        public IEnumerable<CounterContainer<UserQuota>> List(IEnumerable<int> customerIds, int count, int offset, string query, bool loadUseCount)
        {
            // Sorted by name before paging, so pages follow the name order: offset 20 and count 10
            // give the 21st to 30th quota by name.
            var quotas = Find(customerIds, query).OrderBy(x => x.Name).Skip(offset).Take(count).ToList();
            // User counts are fetched in one call for only this page's quotas, and only when asked
            // for. Without them, every Count is 0.
            var counts = loadUseCount
                ? _userQuotasRepository.GetUsersCount(quotas.Select(x => x.Id), customerIds).ToList()
                : new List<CounterContainer<long>>();

            // A quota that is absent from the counts gets 0.
            return quotas.Select(x => new CounterContainer<UserQuota>
            {
                Entity = x,
                Count = counts.FirstOrDefault(c => c.Entity == x.Id)?.Count ?? 0
            }).ToList();
        }

        public CustomerQuotaInfo GetCustomerQuota(Customer customer)
        {
            // A customer without a default quota reports a size of 0.
            return new CustomerQuotaInfo { CustomerId = customer.Id, QuotaSize = GetDefault(customer.Id)?.Size ?? 0 };
        }

        public void SetCustomerQuota(Customer customer, long quotaSize)
        {
            // The first call creates the default quota, named after the customer; later calls only
            // change its size.
            var quota = GetDefault(customer.Id);
            if (quota == null)
            {
                _userQuotasRepository.Add(new UserQuota { Name = customer.Title, Size = quotaSize, CustomerId = customer.Id, IsDefault = true });
                return;
            }

            quota.Size = quotaSize;
            _userQuotasRepository.Update(quota);
        }

        /// <summary>
        /// Every user of the role gets the quota; unless isQuotaDown, a user keeps a larger quota.
        /// </summary>
        public void SetQuotaByRole(Role role, UserQuota quota, bool isQuotaDown)
        {
            // Customer used for the default quota fallback: the role's customer, else the quota's,
            // else 0.
            var customerId = role.CustomerId ?? quota.CustomerId ?? 0;
            foreach (var userId in _roleService.GetUserIds(role.Id))
            {
                var current = GetUserMetrics(userId, customerId).Quota;
                // Without isQuotaDown and a quota of size 10, a user whose current quota is 20
                // keeps it, while a user at 5 or with no quota is switched. Equal sizes are not
                // switched. With isQuotaDown every user of the role gets the quota.
                if (isQuotaDown || current == null || current.Size < quota.Size)
                    _userQuotasRepository.SetUserQuota(quota.Id, userId);
            }
        }

        /// <summary>
        /// A user without metrics gets empty ones; without a quota of his own, his customer's
        /// default quota.
        /// </summary>
        public UserMetricsSummary GetUserMetrics(long userId, int customerId)
        {
            // For a user with no metrics, empty ones are built in memory only; nothing is stored.
            var metrics = _userQuotasRepository.GetMetricsByUser(userId) ?? new UserMetrics { UserId = userId };
            // The default applies only when the metrics name no quota.
            var quota = metrics.QuotaId.HasValue ? _userQuotasRepository.Get(metrics.QuotaId.Value) : GetDefault(customerId);
            return new UserMetricsSummary { Metrics = metrics, Quota = quota };
        }

        public void DeleteQuotaFromUser(long userId)
        {
            _userQuotasRepository.DeleteQuotaFromUser(userId);
        }

        private UserQuota GetDefault(int customerId)
        {
            // Loads every quota and filters in memory. If a customer has several defaults, the
            // first one returned wins.
            return _userQuotasRepository.GetAll().FirstOrDefault(x => x.IsDefault && x.CustomerId == customerId);
        }

        private IEnumerable<UserQuota> Find(IEnumerable<int> customerIds, string query)
        {
            // When FastAny reports no ids, every quota passes the customer filter; otherwise a
            // quota must have a CustomerId in the list. The name filter is a case-insensitive
            // substring match, treats a null name as empty, and accepts everything for a null or
            // empty query.
            var ids = customerIds?.ToList();
            return _userQuotasRepository.GetAll()
                .Where(x => !ids.FastAny() || x.CustomerId.HasValue && ids.Contains(x.CustomerId.Value))
                .Where(x => string.IsNullOrEmpty(query) || (x.Name ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase));
        }
    }
}
