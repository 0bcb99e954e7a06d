/*
 * Reads and maintains users' positions and the supervisors they report to. GetPositions groups
 * positions by user, and UpdatePositions replaces a user's set by deleting those not given and
 * then adding the given items. The paged lists and their counts share private queries over all
 * positions, filtered by customer in OfCustomers and by case-insensitive substring in Matches, so
 * each List and Count pair agrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Server.Services.Impl.Users
{
    /// <summary>
    /// Positions of "UserPositions" (a user may hold several), each with the user it reports to.
    /// Lists are limited to the users of the given customers (all when none are given).
    /// </summary>
    public class UserPositionsService : IUserPositionsService
    {
        private readonly IUserPositionsRepository _userPositionsRepository;

        public UserPositionsService(IUserPositionsRepository userPositionsRepository)
        {
            _userPositionsRepository = userPositionsRepository;
        }

        public Dictionary<long, List<UserPositionItem>> GetPositions(IEnumerable<long> userIds)
        {
            // A user without positions has no key in the result, rather than an empty list.
            return _userPositionsRepository.GetByUser(userIds.ToList())
                .GroupBy(x => x.UserId)
                .ToDictionary(x => x.Key, x => x.ToList());
        }

        /// <summary>
        /// Positions of the user that are not among the given ones are removed.
        /// </summary>
        public void UpdatePositions(IEnumerable<UserPositionItem> positions, long userId)
        {
            var items = positions.ToList();
            // Every item is assigned to this user, whatever UserId it came with.
            items.ForEach(x => x.UserId = userId);

            // The ids of the given items decide which stored positions survive, so an empty
            // positions list deletes all of the user's positions.
            var keep = items.Select(x => x.Id).ToHashSet();
            _userPositionsRepository.Delete(_userPositionsRepository.GetByUser(userId).Where(x => !keep.Contains(x.Id)).Select(x => x.Id).ToList());
            // All given items, kept or new, are passed to Add after the deletions.
            _userPositionsRepository.Add(items);
        }

        public IEnumerable<UserPositionItem> List(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            return Positions(customerIds, like).Skip(offset).Take(count).ToList();
        }

        public int Count(IEnumerable<int> customerIds, string like)
        {
            return Positions(customerIds, like).Count();
        }

        /// <summary>
        /// The users others report to, with the number of positions under each.
        /// </summary>
        public IEnumerable<CatalogValue> SupervizorList(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            return Supervisors(customerIds, like).Skip(offset).Take(count).ToList();
        }

        public int SupervizorListCount(IEnumerable<int> customerIds, string like)
        {
            return Supervisors(customerIds, like).Count();
        }

        private IEnumerable<UserPositionItem> Positions(IEnumerable<int> customerIds, string like)
        {
            // Positions with blank text are never listed. The rest are sorted by position text
            // before paging.
            return OfCustomers(customerIds)
                .Where(x => !string.IsNullOrWhiteSpace(x.Position) && Matches(x.Position, like))
                .OrderBy(x => x.Position);
        }

        private IEnumerable<CatalogValue> Supervisors(IEnumerable<int> customerIds, string like)
        {
            // The filter applies to the supervisor's name, not to the position. Positions with the
            // same ParentUserId collapse into one entry whose Count is their number: three
            // positions reporting to user 5 give one value with Id 5 and Count 3. The name comes
            // from the first position in the group.
            return OfCustomers(customerIds)
                .Where(x => x.ParentUserId.HasValue && Matches(x.ParentUserIdName, like))
                .GroupBy(x => x.ParentUserId.Value)
                .Select(x => new CatalogValue { Id = x.Key, Name = x.First().ParentUserIdName, Count = x.Count() })
                .OrderBy(x => x.Name);
        }

        private IEnumerable<UserPositionItem> OfCustomers(IEnumerable<int> customerIds)
        {
            // A null or empty customer list means all positions; otherwise, positions without a
            // CustomerId are dropped.
            var ids = customerIds?.ToList() ?? new List<int>();
            return _userPositionsRepository.AllPositions().Where(x => ids.Count == 0 || x.CustomerId.HasValue && ids.Contains(x.CustomerId.Value));
        }

        private static bool Matches(string value, string like)
        {
            // A null value counts as empty text, so it matches only an empty or null filter.
            return string.IsNullOrEmpty(like) || (value ?? string.Empty).Contains(like, StringComparison.OrdinalIgnoreCase);
        }
    }
}
