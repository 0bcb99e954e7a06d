/*
 * Statistics contract. It reads overall and per-user statistics for an optional date range, and
 * paged user space and activity lists with their totals under the same customer filter. It also
 * reads one day's activity for a customer and updates it.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Core.Entites;

namespace TORTELIO.Storage.Server.Dal.Core
{
    public interface IStatisticRepository
    {
        StatisticResponse Get(DateTime? startDate, DateTime? endDate);

        List<UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId);

        /// <summary>
        /// count and offset page the rows; sortOrder is a plain int alongside the sort field.
        /// </summary>
        IEnumerable<UserSpaceStatistics> GetUsersSpace(IEnumerable<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder);

        UserSpaceStatistics GetUsersSpaceTotal(IEnumerable<int> customers);
        IEnumerable<UserActivity> GetUserActivity(IEnumerable<int> customers, int count, int offset, DateTime? from, DateTime? to, int sortOrder, UserActivitySort sortField);
        UserActivity GetUserActivityTotal(IEnumerable<int> customers, DateTime? from, DateTime? to);
        UserActivity GetUserActivity(DateTime date, int customerId);
        void UpdateUserActivity(UserActivity activity);
    }

    /// <summary>
    /// Activity sort columns; None = 0 is the default value.
    /// </summary>
    public enum UserActivitySort
    {
        None = 0,

        Date,

        Visitors,

        Auth,

        Documents,

        Files
    }
}
